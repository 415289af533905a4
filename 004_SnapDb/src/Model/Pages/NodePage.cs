using System;
using System.Collections.Generic;
using SnapDb.Utils;

namespace SnapDb.Model.Pages;

/// <summary>
/// B+tree node: entry count, end of used bytes, then the entries packed in key order.
/// </summary>
internal abstract class NodePage<T> : Page where T : INodeEntry
{
    private static readonly int CountOffset = PageHeader.Size;
    private static readonly int EndOffset = CountOffset + 4;
    private static readonly int DataStart = EndOffset + 4;

    protected NodePage(PageStream stream, Table table) : base(stream, table)
    {
    }

    protected NodePage(PageStream stream, long transactionNumber, Table table, PageType pageType)
        : base(stream, transactionNumber, table, pageType)
    {
        Reset(Array.Empty<T>());
    }

    public int Count
    {
        get => ReadInt(CountOffset);
        private set => WriteInt(CountOffset, value);
    }

    private int End
    {
        get => ReadInt(EndOffset);
        set => WriteInt(EndOffset, value);
    }

    public List<T> Entries
    {
        get
        {
            var entries = new List<T>();
            for (int i = 0, offset = DataStart; i < Count; i++, offset += entries[^1].RequiredLength)
            {
                Stream.Position = offset;
                entries.Add(ReadEntry(offset));
            }

            return entries;
        }
    }

    protected abstract T ReadEntry(int offset);

    public abstract NodePage<T> NewSibling();

    /// <summary>
    /// Returns the entry's index, or -1 when the page has no room for it.
    /// </summary>
    public int AddLast(T entry)
    {
        return Insert(End, entry) ? Count - 1 : -1;
    }

    public bool Insert(int offset, T entry)
    {
        var length = entry.RequiredLength;
        if (End + length > ChecksumOffset)
        {
            return false;
        }

        System.Buffer.BlockCopy(Buffer, offset, Buffer, offset + length, End - offset);
        Overwrite(offset, entry);
        Count++;
        End += length;
        return true;
    }

    /// <summary>
    /// Writes an entry of unchanged length back in its place.
    /// </summary>
    public void Overwrite(int offset, T entry)
    {
        Stream.Position = offset;
        entry.WriteTo(Stream);
    }

    public void Remove(int offset, int length)
    {
        System.Buffer.BlockCopy(Buffer, offset + length, Buffer, offset, End - offset - length);
        Count--;
        End -= length;
    }

    public void Reset(IEnumerable<T> entries)
    {
        Count = 0;
        End = DataStart;
        foreach (var entry in entries)
        {
            AddLast(entry);
        }
    }

    /// <summary>
    /// The entry with this key, or where it would be inserted.
    /// </summary>
    public NodeEntryLocation<T> Find(byte[] key)
    {
        foreach (var entry in Entries)
        {
            var entryKey = Table.ReadContent(entry.Key);
            var comparison = entryKey.CompareTo(key);
            if (comparison >= 0)
            {
                return comparison == 0 ? new NodeEntryLocation<T>(entry, entryKey) : new NodeEntryLocation<T>(entry.PageOffset, false);
            }
        }

        return new NodeEntryLocation<T>(End, true);
    }
}
