using SnapDb.Utils;

namespace SnapDb.Model.Pages;

/// <summary>
/// Entry i points at the keys from its key up to the next entry's key; the first entry also takes
/// every lower key, so its key may be empty.
/// </summary>
internal sealed class InternalNodePage : NodePage<InternalNodeEntry>
{
    public InternalNodePage(PageStream stream, Table table) : base(stream, table)
    {
    }

    public InternalNodePage(PageStream stream, long transactionNumber, Table table)
        : base(stream, transactionNumber, table, PageType.InternalNode)
    {
    }

    protected override InternalNodeEntry ReadEntry(int offset) => new InternalNodeEntry(offset, Stream);

    public override NodePage<InternalNodeEntry> NewSibling() => new InternalNodePage(Table.GetNewPage(), Table.TransactionNumber, Table);

    public NodeEntryLocation<InternalNodeEntry> FindChild(byte[] key)
    {
        NodeEntryLocation<InternalNodeEntry> found = default;
        foreach (var entry in Entries)
        {
            var entryKey = Table.ReadContent(entry.Key);
            if (found.Exists && entryKey.CompareTo(key) > 0)
            {
                break;
            }

            found = new NodeEntryLocation<InternalNodeEntry>(entry, entryKey);
        }

        return found;
    }
}
