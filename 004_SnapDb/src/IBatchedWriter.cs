/*
 * Declares a writer that hands out batched writers typed by key and value.
 */
namespace SnapDb;

public interface IBatchedWriter
{
    ITypedBatchedWriter<TKey, TValue> GetTypedWriter<TKey, TValue>();
}
