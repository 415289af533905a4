using System;
using System.IO;
using SnapDb.Utils;

namespace SnapDb.Model;

/// <summary>
/// One line of the transaction log: what happened to the page at an address.
/// </summary>
internal struct TransactionLogEntry : IEntry
{
    public const int Size = 9;
    public PageAction PageAction;
    public long PageAddress;

    public TransactionLogEntry(PageAction pageAction, long pageAddress)
    {
        PageAction = pageAction;
        PageAddress = pageAddress;
    }

    public int RequiredLength => Size;

    public static TransactionLogEntry ReadFrom(Stream stream)
    {
        return new TransactionLogEntry((PageAction)stream.ReadByte(), BitConverter.ToInt64(stream.ReadBytes(8)));
    }

    public void WriteTo(Stream stream)
    {
        stream.WriteByte((byte)PageAction);
        stream.Write(BitConverter.GetBytes(PageAddress));
    }
}
