namespace SnapDb.Model.Pages;

/// <summary>
/// Continues the root page's transaction log.
/// </summary>
internal sealed class TransactionLogPage : BaseTransactionLogPage
{
    public TransactionLogPage(PageStream stream, Table table) : base(stream, table)
    {
    }

    public TransactionLogPage(PageStream stream, long transactionNumber, Table table)
        : base(stream, transactionNumber, table, PageType.TransactionLog)
    {
    }

    /// <summary>
    /// This page has no container or pointer, so the log starts right after the header.
    /// </summary>
    protected override int LogStart => PageHeader.Size;
}
