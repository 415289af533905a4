/*
 * Declares a keyed table with a count, an indexer, lookup through Get and TryGet, put and remove,
 * and enumeration as rows.
 */
using System.Collections.Generic;

namespace SnapDb;

public interface ITable<TKey, TValue> : IEnumerableTable<TKey, TValue>, IEnumerable<Row<TKey, TValue>>
{
    int Count { get; }

    TValue this[TKey key] { get; set; }
    bool TryGet(TKey key, out TValue value);
    TValue Get(TKey key);
    void Put(TKey key, TValue value);
    bool Remove(TKey key);
}
