using SnapDb.Model;
using SnapDb.Utils;

namespace SnapDb.Transactions;

/// <summary>
/// A table as a transaction hands it out; the transaction commits, rolls back and closes it.
/// </summary>
internal sealed class TransactionTable<TKey, TValue> : TypedTableAdapter<TKey, TValue>
{
    internal TransactionTable(Table table, TypeConverter typeConverter) : base(table, typeConverter)
    {
    }
}
