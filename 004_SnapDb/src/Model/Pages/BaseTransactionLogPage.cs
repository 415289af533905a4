using System;
using System.Collections.Generic;

namespace SnapDb.Model.Pages;

/// <summary>
/// Holds part of the transaction log: next page of the log, entry count, entries.
/// </summary>
internal abstract class BaseTransactionLogPage : Page
{
    protected BaseTransactionLogPage(PageStream stream, Table table) : base(stream, table)
    {
    }

    protected BaseTransactionLogPage(PageStream stream, long transactionNumber, Table table, PageType pageType)
        : base(stream, transactionNumber, table, pageType)
    {
    }

    protected abstract int LogStart { get; }

    public int Capacity => (ChecksumOffset - LogStart - 12) / TransactionLogEntry.Size;

    public long NextPageAddress
    {
        get => ReadLong(LogStart);
        set => WriteLong(LogStart, value);
    }

    public IEnumerable<TransactionLogEntry> Entries
    {
        get
        {
            var entries = new List<TransactionLogEntry>();
            Stream.Position = LogStart + 12;
            for (var i = ReadInt(LogStart + 8); i > 0; i--)
            {
                entries.Add(TransactionLogEntry.ReadFrom(Stream));
            }

            return entries;
        }
    }

    /// <summary>
    /// Writes as many entries from start as fit and returns the index of the first one left.
    /// </summary>
    public int WriteEntries(List<TransactionLogEntry> entries, int start)
    {
        var count = Math.Min(Capacity, entries.Count - start);
        WriteInt(LogStart + 8, count);
        Stream.Position = LogStart + 12;
        foreach (var entry in entries.GetRange(start, count))
        {
            entry.WriteTo(Stream);
        }

        return start + count;
    }
}
