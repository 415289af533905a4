/*
 * Declares typed batched puts that take either a value or a factory which builds the value from a
 * table.
 */
using System;

namespace SnapDb;

public interface ITypedBatchedWriter<TKey, TValue>
{
    void Put(TKey key, TValue value);
    TValue Put(TKey key, Func<ITable<TKey, TValue>, TValue> valueFactory);
}
