using System;

namespace SnapDb.Model.Pages;

/// <summary>
/// One link of a chain holding content too large for a node: next address, length, bytes.
/// </summary>
internal sealed class ContentPage : Page
{
    /// <summary>
    /// Layout: header, next address (8 bytes), length (4 bytes), then data up to the checksum.
    /// </summary>
    private static readonly int NextOffset = PageHeader.Size;
    private static readonly int LengthOffset = NextOffset + 8;
    private static readonly int DataStart = LengthOffset + 4;
    public static readonly int Capacity = ChecksumOffset - DataStart;

    public ContentPage(PageStream stream, Table table) : base(stream, table)
    {
    }

    public ContentPage(PageStream stream, long transactionNumber, Table table)
        : base(stream, transactionNumber, table, PageType.Content)
    {
    }

    public long NextPageAddress
    {
        get => ReadLong(NextOffset);
        set => WriteLong(NextOffset, value);
    }

    /// <summary>
    /// A view over the page buffer, not a copy; its length is the stored count.
    /// </summary>
    public ArraySegment<byte> Data => new ArraySegment<byte>(Buffer, DataStart, ReadInt(LengthOffset));

    /// <summary>
    /// count must not exceed Capacity, or the data would run over the checksum bytes.
    /// </summary>
    public void SetData(byte[] source, int offset, int count)
    {
        System.Buffer.BlockCopy(source, offset, Buffer, DataStart, count);
        WriteInt(LengthOffset, count);
    }
}
