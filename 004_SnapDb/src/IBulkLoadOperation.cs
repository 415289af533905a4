/*
 * Declares a disposable bulk load that takes key-value pairs through Add and then finishes with
 * Commit.
 */
using System;

namespace SnapDb;

public interface IBulkLoadOperation<in TKey, in TValue> : IDisposable
{
    void Add(TKey key, TValue value);
    void Commit();
}
