using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SnapDb.Tests;

public class ConnectionTests
{
    private static SnapDbConnection Connect(string folder) => new(new SnapDbOptions { Path = folder });

    [Fact]
    public void TransactionCommitsTablesByNameAndDropsUncommitted()
    {
        var folder = TableConnectionTests.TempPath();
        var connection = Connect(folder);
        using (var transaction = connection.BeginTransaction())
        {
            transaction.OpenTable<int, string>("orders")[1] = "first";
            transaction.OpenTable<string, int>("stock")["pen"] = 3;
            transaction.Commit();
        }

        using (var transaction = connection.BeginTransaction())
        {
            transaction.OpenTable<int, string>("orders")[2] = "rolled back";
            transaction.Rollback();
            transaction.OpenTable<int, string>("orders")[3] = "disposed";
        }

        using var reader = Connect(folder).BeginTransaction();
        Assert.Equal(new[] { 1 }, reader.OpenTable<int, string>("orders").Select(x => x.Key));
        Assert.Equal(3, reader.OpenTable<string, int>("stock")["pen"]);
    }

    [Fact]
    public void TransactionsAreIsolated()
    {
        var connection = Connect(TableConnectionTests.TempPath());
        using (var setup = connection.BeginTransaction())
        {
            setup.OpenTable<int, int>("t")[1] = 1;
            setup.Commit();
        }

        using var reader = connection.BeginTransaction();
        var readTable = reader.OpenTable<int, int>("t");
        Assert.Equal(1, readTable[1]);
        using (var writer = connection.BeginTransaction())
        {
            var writeTable = writer.OpenTable<int, int>("t");
            writeTable[1] = 10;
            writeTable[2] = 20;
            Assert.Equal(1, readTable[1]);
            writer.Commit();
        }

        Assert.Equal(1, readTable[1]);
        Assert.Equal(1, readTable.Count);
        reader.Commit();
        Assert.Equal(10, readTable[1]);
        Assert.Equal(2, readTable.Count);
    }

    [Fact]
    public void WriteLocksWaitTimeOutAndAreReserved()
    {
        var connection = Connect(TableConnectionTests.TempPath());
        var first = connection.BeginTransaction();
        first.ReserveTables("a", "b");
        using (var second = connection.BeginTransaction())
        {
            Assert.Throws<SnapDbException>(() => second.OpenTable<int, int>("b")[1] = 2);
        }

        var third = Task.Run(() =>
        {
            using var transaction = connection.BeginTransaction();
            transaction.OpenTable<int, int>("a")[1] = 3;
            transaction.Commit();
        });
        Thread.Sleep(300);
        Assert.False(third.IsCompleted);
        first.OpenTable<int, int>("a")[1] = 1;
        first.Commit();
        third.Wait();
        first.Dispose();
        using var check = connection.BeginTransaction();
        Assert.Equal(3, check.OpenTable<int, int>("a")[1]);
    }

    [Fact]
    public void CrossedWritersGetDeadlockException()
    {
        var connection = Connect(TableConnectionTests.TempPath());
        using var first = connection.BeginTransaction();
        using var second = connection.BeginTransaction();
        first.OpenTable<int, int>("a")[1] = 1;
        second.OpenTable<int, int>("b")[1] = 2;
        var waiting = Task.Run(() => first.OpenTable<int, int>("b")[2] = 1);
        Thread.Sleep(300);
        Assert.Throws<SnapDbDeadlockException>(() => second.OpenTable<int, int>("a")[2] = 2);
        second.Dispose();
        waiting.Wait();
        first.Commit();
    }

    [Fact]
    public void SchemaListsFindsAndDeletesTables()
    {
        var connection = Connect(TableConnectionTests.TempPath());
        using (var transaction = connection.BeginTransaction())
        {
            foreach (var name in new[] { "log.2024", "log.2025", "users", "roles" })
            {
                transaction.OpenTable<int, int>(name)[1] = 1;
            }

            transaction.Commit();
        }

        var schema = connection.Schema;
        Assert.Equal(new[] { "log.2024", "log.2025", "roles", "users" }, schema.GetTables());
        Assert.Equal(new[] { "log.2024", "log.2025" }, schema.GetTables("log."));
        Assert.True(schema.TableExists("users"));
        schema.DeleteTables("users");
        schema.DeleteTables(new[] { "log.2024", "roles" });
        Assert.False(schema.TableExists("users"));
        Assert.Equal(new[] { "log.2025" }, Connect(connection.Options.Path).Schema.GetTables());
    }

    [Fact]
    public void BulkLoadAndBatchedWriterByTableName()
    {
        var connection = Connect(TableConnectionTests.TempPath());
        using (var load = connection.BeginBulkLoad<int, string>("loaded"))
        {
            load.Add(1, "one");
            load.Add(2, "two");
            load.Commit();
        }

        var writer = connection.CreateBatchedWriter("counters").GetTypedWriter<string, int>();
        writer.Put("hits", 1);
        writer.Put("hits", table => table["hits"] + 1);
        using var transaction = connection.BeginTransaction();
        Assert.Equal(new[] { "one", "two" }, transaction.OpenTable<int, string>("loaded").Select(x => x.Value));
        Assert.Equal(2, transaction.OpenTable<string, int>("counters")["hits"]);
    }

    [Fact]
    public void MemoryStorageWorksForConnection()
    {
        var connection = new SnapDbConnection(new SnapDbOptions { StorageType = StorageType.Memory });
        using (var transaction = connection.BeginTransaction())
        {
            transaction.OpenTable<int, string>("m")[1] = "one";
            transaction.Commit();
        }

        using var reader = connection.BeginTransaction();
        Assert.Equal("one", reader.OpenTable<int, string>("m")[1]);
        Assert.Equal(new[] { "m" }, connection.Schema.GetTables());
        Assert.Empty(new SnapDbConnection(new SnapDbOptions { StorageType = StorageType.Memory }).Schema.GetTables());
    }
}
