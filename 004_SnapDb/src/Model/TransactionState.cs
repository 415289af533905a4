/*
 * Defines byte-sized transaction states: unknown, started, or committed.
 */
namespace SnapDb.Model;

internal enum TransactionState : byte
{
    Unknown = 0,
    Started = 1,
    Committed = 2
}
