/*
 * Declares a named write lock that a transaction tries to enter within a timeout and later exits.
 */
using System;

namespace SnapDb.Transactions;

internal interface IWriteLock
{
    string Name { get; }
    bool TryEnter(Transaction transaction, TimeSpan timeout);
    void Exit();
}
