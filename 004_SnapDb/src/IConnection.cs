/*
 * Declares a connection that exposes options and schema, and starts transactions, bulk loads and
 * batched writers by table name.
 */
namespace SnapDb;

public interface IConnection
{
    SnapDbOptions Options { get; }
    ISchema Schema { get; }
    ITransaction BeginTransaction();
    IBulkLoadOperation<TKey, TValue> BeginBulkLoad<TKey, TValue>(string tableName);
    IBatchedWriter CreateBatchedWriter(string tableName);
}
