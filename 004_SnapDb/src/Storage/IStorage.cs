/*
 * Declares table storage that opens a table by name and file name within a transaction,
 * initializes it with an open mode, deletes it, and checks whether it exists.
 */
using SnapDb.Schema;
using SnapDb.Model;
using SnapDb.Transactions;

namespace SnapDb.Storage;

internal interface IStorage
{
    SnapDb.Model.Table OpenTable(string tableName, string tableFileName, Transaction transaction);
    void InitializeTable(string tableName, string tableFileName, TableOpenMode openMode);
    void DeleteTable(string tableName);
    bool TableExists(string tableName);
}
