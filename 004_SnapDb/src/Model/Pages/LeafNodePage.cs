namespace SnapDb.Model.Pages;

/// <summary>
/// A leaf entry holds a row's key and value, each either inline or paged out.
/// </summary>
internal sealed class LeafNodePage : NodePage<LeafNodeEntry>
{
    public LeafNodePage(PageStream stream, Table table) : base(stream, table)
    {
    }

    public LeafNodePage(PageStream stream, long transactionNumber, Table table)
        : base(stream, transactionNumber, table, PageType.LeafNode)
    {
    }

    protected override LeafNodeEntry ReadEntry(int offset) => new LeafNodeEntry(offset, Stream);

    /// <summary>
    /// The sibling is a fresh page stamped with this transaction, so it can be changed in place.
    /// </summary>
    public override NodePage<LeafNodeEntry> NewSibling() => new LeafNodePage(Table.GetNewPage(), Table.TransactionNumber, Table);
}
