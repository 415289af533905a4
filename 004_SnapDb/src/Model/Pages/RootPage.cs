using System;

namespace SnapDb.Model.Pages;

/// <summary>
/// Page 0: the transaction container (row count), the root node's pointer, then the first part of
/// the transaction log. Its checksum leaves out the container and pointer, which are rewritten in
/// place and guard each slot with their own parity.
/// </summary>
internal sealed class RootPage : BaseTransactionLogPage, ICustomChecksum
{
    private static readonly int ContainerOffset = PageHeader.Size;
    private static readonly int RootNodeOffset = ContainerOffset + PageTransactionContainer.Size;
    private static readonly int LogOffset = RootNodeOffset + PagePointer.Size;

    public RootPage(PageStream stream, Table table) : base(stream, table)
    {
        RowCount = Container.CurrentTransaction.RowCount;
    }

    public RootPage(PageStream stream, long transactionNumber, Table table)
        : base(stream, transactionNumber, table, PageType.Root)
    {
    }

    protected override int LogStart => LogOffset;

    /// <summary>
    /// Rows as this transaction sees them; stored in the container on commit.
    /// </summary>
    public int RowCount { get; private set; }

    public PageTransactionContainer Container
    {
        get
        {
            Stream.Position = ContainerOffset;
            return PageTransactionContainer.ReadFrom(Stream);
        }
        set
        {
            Stream.Position = ContainerOffset;
            value.WriteTo(Stream);
        }
    }

    public PagePointer RootNode
    {
        get
        {
            Stream.Position = RootNodeOffset;
            return PagePointer.ReadFrom(Stream);
        }
    }

    public void WriteNewRootNode(long transactionNumber, long address)
    {
        var pointer = RootNode;
        pointer.WriteNewAddress(transactionNumber, address);
        Stream.Position = RootNodeOffset;
        pointer.WriteTo(Stream);
        Stream.PageAction = PageAction.Write;
    }

    public void OnRowAdded() => RowCount++;

    public void OnRowRemoved() => RowCount--;

    public ushort ComputePageChecksum()
    {
        var bytes = (byte[])Buffer.Clone();
        Array.Clear(bytes, ContainerOffset, LogOffset - ContainerOffset);
        return Checksum(bytes, 0, ChecksumOffset);
    }

    public ushort[] ComputeLegacyChecksums() => new[] { Checksum(Buffer, 0, ChecksumOffset) };
}
