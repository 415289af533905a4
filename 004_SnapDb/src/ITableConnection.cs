/*
 * Declares a connection to a single table that adds options, bulk load, a batched writer, commit
 * and rollback.
 */
namespace SnapDb;

public interface ITableConnection<TKey, TValue> : ITable<TKey, TValue>
{
    SnapDbOptions Options { get; }

    IBulkLoadOperation<TKey, TValue> BeginBulkLoad();
    ITypedBatchedWriter<TKey, TValue> CreateBatchedWriter();
    void Commit();
    void Rollback();
}
