using System;
using System.Threading;

namespace SnapDb.Transactions;

/// <summary>
/// A table's write lock. A transaction that would wait for a holder that waits, directly or
/// through others, for this transaction is deadlocked and gets SnapDbDeadlockException.
/// </summary>
internal sealed class WriteLock : IWriteLock
{
    /// <summary>
    /// One monitor for all locks keeps the wait-for chain consistent while it is walked.
    /// </summary>
    private static readonly object Sync = new object();
    private bool _held;
    private Transaction? _owner;

    public WriteLock(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool TryEnter(Transaction transaction, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        lock (Sync)
        {
            while (_held)
            {
                // Follows each owner's awaited lock to that lock's owner. Reaching the caller
                // means a cycle. A null transaction skips the check.
                for (var owner = _owner; owner != null && transaction != null; owner = owner.WaitingFor?._owner)
                {
                    if (owner == transaction)
                    {
                        throw new SnapDbDeadlockException();
                    }
                }

                // The timeout counts from entry, not from each wakeup.
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }

                if (transaction != null)
                {
                    // Set only while waiting, so other transactions' deadlock checks can see it.
                    transaction.WaitingFor = this;
                }

                Monitor.Wait(Sync, left);
                if (transaction != null)
                {
                    transaction.WaitingFor = null;
                }
            }

            _held = true;
            _owner = transaction;
            return true;
        }
    }

    public void Exit()
    {
        lock (Sync)
        {
            _held = false;
            _owner = null;
            // Waiters for every lock share Sync, so all of them are woken to recheck.
            Monitor.PulseAll(Sync);
        }
    }
}
