/*
 * Declares a source of transaction numbers, where each call returns the next one as a long.
 */
namespace SnapDb.Transactions;

internal interface ITransactionNumberProvider
{
    long GetNextTransactionNumber();
}
