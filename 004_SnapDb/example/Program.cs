using System;
using System.IO;
using System.Linq;
using SnapDb;

// A unique folder per run, so runs never share files; it is deleted at the end.
var folder = Path.Combine(Path.GetTempPath(), "snapdb-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
var options = new SnapDbOptions { Path = Path.Combine(folder, "cities.table") };

using (var table = new SnapDbTableConnection<string, int>(options))
{
    table["Oslo"] = 709000;
    table["Lima"] = 10000000;
    table["Bern"] = 134000;
    table["Kyiv"] = 2950000;
    table.Commit();
}

// A second connection sees only what the first one committed.
using (var table = new SnapDbTableConnection<string, int>(options))
{
    Console.WriteLine($"{table.Count} rows, Lima = {table["Lima"]}");
    // Keys in byte order between "C" and "M": Kyiv and Lima are printed, Bern and Oslo are not.
    foreach (var row in table.StartAt("C").EndAt("M"))
    {
        Console.WriteLine($"  {row.Key}: {row.Value}");
    }
}

var connection = new SnapDbConnection(new SnapDbOptions { Path = Path.Combine(folder, "db") });
using (var transaction = connection.BeginTransaction())
{
    var stock = transaction.OpenTable<string, int>("stock");
    stock["pen"] = 12;
    // Reads the value written earlier in the same transaction: 12 / 4 = 3.
    stock["ink"] = stock["pen"] / 4;
    transaction.Commit();
}

using (var transaction = connection.BeginTransaction())
{
    var stock = transaction.OpenTable<string, int>("stock");
    Console.WriteLine($"tables: {string.Join(", ", connection.Schema.GetTables())}; stock: "
        + string.Join(", ", stock.Select(x => $"{x.Key}={x.Value}")));
}

Directory.Delete(folder, true);
