using System;
using System.Linq;

namespace SnapDb.Model.Pages;

/// <summary>
/// A typed view over a page's bytes: a PageHeader first and a checksum in the last two bytes. The
/// bytes are the state, so views of the same PageStream always agree.
/// </summary>
internal abstract class Page
{
    /// <summary>
    /// Every page, including the root at address 0, is this size.
    /// </summary>
    public const int PageSize = 4096;
    protected const int ChecksumOffset = PageSize - 2;

    protected Page(PageStream stream, Table table)
    {
        Stream = stream;
        Table = table;
    }

    protected Page(PageStream stream, long transactionNumber, Table table, PageType pageType) : this(stream, table)
    {
        Header = new PageHeader { PageType = pageType, CreationTransactionNumber = transactionNumber };
    }

    public PageStream Stream { get; }
    protected Table Table { get; }
    public long Address => Stream.Address;
    protected byte[] Buffer => Stream.Buffer;

    public PageHeader Header
    {
        // Read from the bytes on every access, so it never goes stale.
        get => PageHeader.ReadFrom(Buffer, 0);
        set
        {
            Stream.Position = 0;
            value.WriteTo(Stream);
        }
    }

    public static Page Open(PageStream stream, Table table)
    {
        // The header's page type picks the view; any other value means corruption.
        return PageHeader.ReadFrom(stream.Buffer, 0).PageType switch
        {
            PageType.Root => new RootPage(stream, table),
            PageType.InternalNode => new InternalNodePage(stream, table),
            PageType.LeafNode => new LeafNodePage(stream, table),
            PageType.Content => new ContentPage(stream, table),
            PageType.TransactionLog => new TransactionLogPage(stream, table),
            _ => throw new PageCorruptionException($"Page {stream.Address} has an unknown page type.")
        };
    }

    /// <summary>
    /// Fletcher-16 over [start, end), seeded so that an all-zero page does not pass.
    /// </summary>
    internal static ushort Checksum(byte[] bytes, int start, int end)
    {
        // Seeding a with 1 makes an all-zero page fail: over 4094 zero bytes a = 1 and b = 4094 %
        // 255 = 14, which gives 0x0E01, not 0.
        int a = 1, b = 0;
        for (var i = start; i < end; i++)
        {
            // Reducing mod 255 at each step keeps a and b below 255, so both fit in one byte.
            a = (a + bytes[i]) % 255;
            b = (b + a) % 255;
        }

        return (ushort)(b << 8 | a);
    }

    public void Seal()
    {
        // Written with BitConverter, the same way Verify reads it.
        BitConverter.TryWriteBytes(Buffer.AsSpan(ChecksumOffset), ComputeChecksum());
    }

    public void Verify()
    {
        var stored = BitConverter.ToUInt16(Buffer, ChecksumOffset);
        // A page with a custom checksum also passes when its legacy checksum matches.
        if (stored != ComputeChecksum() && !(this is ICustomChecksum custom && custom.ComputeLegacyChecksums().Contains(stored)))
        {
            throw new PageCorruptionException($"Checksum mismatch on page {Address}.");
        }
    }

    private ushort ComputeChecksum()
    {
        return this is ICustomChecksum custom ? custom.ComputePageChecksum() : Checksum(Buffer, 0, ChecksumOffset);
    }

    protected long ReadLong(int offset) => BitConverter.ToInt64(Buffer, offset);
    protected void WriteLong(int offset, long value) => BitConverter.TryWriteBytes(Buffer.AsSpan(offset), value);
    protected int ReadInt(int offset) => BitConverter.ToInt32(Buffer, offset);
    protected void WriteInt(int offset, int value) => BitConverter.TryWriteBytes(Buffer.AsSpan(offset), value);
}
