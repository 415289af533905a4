using System;
using System.IO;
using System.Linq;
using System.Text;
using SnapDb.Model;
using SnapDb.Model.Pages;

namespace SnapDb.Tests;

public class TableConnectionTests
{
    internal static string TempPath() => Path.Combine(Path.GetTempPath(), "snapdb-" + Guid.NewGuid().ToString("N"));

    private static SnapDbTableConnection<TKey, TValue> Open<TKey, TValue>(string path) =>
        new(new SnapDbOptions { Path = path });

    [Fact]
    public void PutGetTryGetRemoveCountAndIndexer()
    {
        using var names = Open<string, int>(TempPath());
        names.Put("one", 1);
        names["two"] = 2;
        names["one"] = 11;
        Assert.Equal(2, names.Count);
        Assert.Equal(11, names.Get("one"));
        Assert.Equal(2, names["two"]);
        Assert.True(names.TryGet("two", out var two) && two == 2);
        Assert.False(names.TryGet("three", out var three));
        Assert.Equal(0, three);
        Assert.True(names.Remove("one"));
        Assert.False(names.Remove("one"));
        Assert.Equal(1, names.Count);

        using var ids = Open<Guid, DateTime>(TempPath());
        var id = Guid.NewGuid();
        ids[id] = new DateTime(2020, 1, 2);
        Assert.Equal(new DateTime(2020, 1, 2), ids[id]);
        using var bytes = Open<long, byte[]>(TempPath());
        bytes[5L] = new byte[] { 1, 2 };
        Assert.Equal(new byte[] { 1, 2 }, bytes[5L]);
    }

    [Fact]
    public void CommitWritesToFileAndRollbackDiscards()
    {
        var path = TempPath();
        using (var table = Open<int, string>(path))
        {
            table[1] = "a";
            table.Commit();
            table[2] = "b";
            table.Remove(1);
            table.Rollback();
            Assert.Equal("a", table[1]);
            Assert.False(table.TryGet(2, out _));
            table[3] = "c";
        }

        using var reopened = Open<int, string>(path);
        Assert.Equal(new[] { 1 }, reopened.Select(x => x.Key));
        Assert.Equal("a", reopened[1]);
    }

    [Fact]
    public void EnumeratesInKeyOrderReverseAndRanges()
    {
        using var table = Open<int, string>(TempPath());
        foreach (var i in new[] { 5, 1, 4, 2, 3 })
        {
            table[i] = "v" + i;
        }

        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, table.Select(x => x.Key));
        Assert.Equal("v3", table.ElementAt(2).Value);
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, table.Reverse().Select(x => x.Key));
        Assert.Equal(new[] { 2, 3 }, table.StartAt(2).EndAt(4).Select(x => x.Key));
        Assert.Equal(new[] { 3, 4 }, table.StartAt(2, false).EndAt(4, true).Select(x => x.Key));
        Assert.Equal(new[] { 4, 3 }, table.StartAt(3).EndAt(4, true).Reverse().Select(x => x.Key));
    }

    [Fact]
    public void BulkLoadWritesKeysInAscendingOrder()
    {
        var path = TempPath();
        using (var table = Open<int, string>(path))
        using (var load = table.BeginBulkLoad())
        {
            for (var i = 0; i < 3000; i++)
            {
                load.Add(i, "value " + i);
            }

            load.Commit();
            Assert.Equal(3000, table.Count);
            Assert.Equal("value 7", table[7]);
        }

        using var reopened = Open<int, string>(path);
        Assert.Equal(3000, reopened.Count);
        Assert.Equal(Enumerable.Range(0, 3000), reopened.Select(x => x.Key));
        Assert.Equal("value 2999", reopened[2999]);
    }

    [Fact]
    public void BulkLoadRefusesDisorderNonEmptyTableAndAddAfterCommit()
    {
        using var table = Open<int, int>(TempPath());
        using (var load = table.BeginBulkLoad())
        {
            load.Add(2, 2);
            Assert.Throws<SnapDbException>(() => load.Add(1, 1));
            Assert.Throws<SnapDbException>(() => load.Add(2, 2));
            load.Commit();
            Assert.Throws<SnapDbException>(() => load.Add(3, 3));
        }

        Assert.Throws<SnapDbException>(() => table.BeginBulkLoad());
        // The refused load holds no write lock.
        table[3] = 3;
        table.Commit();
    }

    [Fact]
    public void BulkLoadedLongKeysCanBeRemoved()
    {
        var path = TempPath();
        var keys = Enumerable.Range(0, 400).Select(i => new string('k', 600) + i.ToString("D3")).ToList();
        using (var table = Open<string, int>(path))
        {
            using (var load = table.BeginBulkLoad())
            {
                keys.ForEach(k => load.Add(k, 1));
                load.Commit();
            }

            keys.Where((_, i) => i % 2 == 0).ToList().ForEach(k => table.Remove(k));
            table.Commit();
        }

        using var reopened = Open<string, int>(path);
        Assert.Equal(keys.Where((_, i) => i % 2 == 1), reopened.Select(x => x.Key));
    }

    [Fact]
    public void BatchedWriterPutsAndFactorySeesRows()
    {
        using var table = Open<string, int>(TempPath());
        var writer = table.CreateBatchedWriter();
        writer.Put("a", 1);
        Assert.Equal(2, writer.Put("b", t => t["a"] + t.Count));
        table.Commit();
        Assert.Equal(new[] { 1, 2 }, table.Select(x => x.Value));
    }

    [Fact]
    public void MemoryStorageWorksAndStartsEmpty()
    {
        var options = new SnapDbOptions { StorageType = StorageType.Memory };
        using (var table = new SnapDbTableConnection<int, string>(options))
        {
            table[2] = "b";
            table[1] = "a";
            table.Commit();
            table[3] = "c";
            table.Rollback();
            Assert.Equal(new[] { "a", "b" }, table.Select(x => x.Value));
        }

        using var other = new SnapDbTableConnection<int, string>(options);
        Assert.Equal(0, other.Count);
        Assert.Empty(other);
    }

    [Fact]
    public void CustomSerializerIsUsedForKeysAndValues()
    {
        var options = new SnapDbOptions
        {
            Path = TempPath(),
            CustomSerializer = o => Encoding.UTF8.GetBytes("x" + o),
            CustomDeserializer = (b, t) => Convert.ChangeType(Encoding.UTF8.GetString(b).Substring(1), t)
        };
        using var table = new SnapDbTableConnection<int, string>(options);
        table[7] = "seven";
        table.Commit();
        Assert.Equal("seven", table[7]);
        options.CustomSerializer = null;
        options.CustomDeserializer = null;
        Assert.Equal("seven", table[7]);
        Assert.Equal(Encoding.UTF8.GetBytes("x7"), table.Table.GetAll(default).Single().Key);
        Assert.Equal(Encoding.UTF8.GetBytes("xseven"), table.Table.Get(Encoding.UTF8.GetBytes("x7"))!.Value);
    }

    [Fact]
    public void ValueLargerThanPageRoundTrips()
    {
        var path = TempPath();
        var big = Enumerable.Range(0, 3 * Page.PageSize).Select(i => (byte)i).ToArray();
        using (var table = Open<string, byte[]>(path))
        {
            table["big"] = big;
            table["small"] = new byte[] { 1 };
            table.Commit();
        }

        using var reopened = Open<string, byte[]>(path);
        Assert.Equal(big, reopened["big"]);
        Assert.Equal(new byte[] { 1 }, reopened["small"]);
    }

    [Fact]
    public void ManyRowsSplitOverSeveralLevelsStayInOrder()
    {
        var path = TempPath();
        var keys = Enumerable.Range(0, 5000).Select(i => i * 7919 % 5000).ToList();
        using (var table = Open<int, string>(path))
        {
            keys.ForEach(k => table[k] = new string('v', 100) + k);
            table.Commit();
        }

        using var reopened = Open<int, string>(path);
        Assert.Equal(Enumerable.Range(0, 5000), reopened.Select(x => x.Key));
        Assert.Equal(new string('v', 100) + 4321, reopened[4321]);
        var table2 = reopened.Table;
        var top = table2.ReadPage<InternalNodePage>(table2.GetRoot().RootNode.GetCurrentAddress(table2.TransactionNumber), false, false, false)!;
        Assert.IsType<InternalNodePage>(table2.ReadPage<Page>(top.Entries[0].PagePointer.GetCurrentAddress(table2.TransactionNumber), false, false, false));
    }

    [Fact]
    public void FreedPagesAreReused()
    {
        var path = TempPath();
        var lengths = new long[6];
        using (var table = Open<int, byte[]>(path))
        {
            for (var round = 0; round < lengths.Length; round++)
            {
                for (var i = 0; i < 300; i++)
                {
                    table[i] = new byte[round % 2 == 0 ? 600 : 60];
                }

                table.Commit();
                for (var i = 0; i < 300; i++)
                {
                    table.Remove(i);
                }

                table.Commit();
                lengths[round] = new FileInfo(path).Length;
            }
        }

        Assert.Equal(lengths[3], lengths[5]);
    }

    [Fact]
    public void CorruptPageIsRefusedOnRead()
    {
        var path = TempPath();
        using (var table = Open<int, int>(path))
        {
            table[1] = 1;
            table.Commit();
        }

        using (var file = File.OpenWrite(path))
        {
            file.Position = Page.PageSize + 100;
            file.WriteByte(42);
        }

        using var reopened = Open<int, int>(path);
        Assert.Throws<PageCorruptionException>(() => reopened[1]);
    }
}
