using System;
using System.IO;
using System.Linq;
using SnapDb;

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

using (var table = new SnapDbTableConnection<string, int>(options))
{
    Console.WriteLine($"{table.Count} rows, Lima = {table["Lima"]}");
    foreach (var row in table.StartAt("C").EndAt("M"))
    {
        Console.WriteLine($"  {row.Key}: {row.Value}");
    }
}

Directory.Delete(folder, true);
