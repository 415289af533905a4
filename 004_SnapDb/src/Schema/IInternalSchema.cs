/*
 * Declares an internal schema that opens a model table by name, open mode and transaction.
 */
using SnapDb.Model;
using SnapDb.Transactions;

namespace SnapDb.Schema;

internal interface IInternalSchema : ISchema
{
    SnapDb.Model.Table OpenTable(string tableName,TableOpenMode mode,Transaction transaction);
}
