using System;
using System.Threading;

namespace SnapDb.Transactions;

/// <summary>
/// Numbers from the clock's ticks, strictly rising across the process, so a table reopened later
/// always gets numbers above those already stored in its pages.
/// </summary>
internal sealed class DefaultTransactionNumberProvider : ITransactionNumberProvider
{
    private static long _last;

    public long GetNextTransactionNumber()
    {
        while (true)
        {
            var last = Interlocked.Read(ref _last);
            var next = Math.Max(last + 1, DateTime.UtcNow.Ticks);
            if (Interlocked.CompareExchange(ref _last, next, last) == last)
            {
                return next;
            }
        }
    }
}
