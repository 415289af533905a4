using System.Collections.Generic;
using SnapDb.Model;
using SnapDb.Schema;

namespace SnapDb.Transactions;

/// <summary>
/// Opens each table once, as a view taken when first opened; Commit and Rollback act on every
/// table opened, Dispose closes them and drops what was not committed.
/// </summary>
internal sealed class Transaction : ITransaction
{
    private readonly SnapDbConnection _connection;
    private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>();

    public Transaction(SnapDbConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// The lock this transaction waits for, followed by deadlock detection.
    /// </summary>
    internal WriteLock? WaitingFor { get; set; }

    public ITable<TKey, TValue> OpenTable<TKey, TValue>(string tableName)
    {
        return new TransactionTable<TKey, TValue>(GetTable(tableName), _connection.TypeConverter);
    }

    public void ReserveTables(params string[] tableNames)
    {
        foreach (var tableName in tableNames)
        {
            GetTable(tableName).PromoteToWrite();
        }
    }

    public void Commit()
    {
        foreach (var table in _tables.Values)
        {
            table.Commit();
        }
    }

    public void Rollback()
    {
        foreach (var table in _tables.Values)
        {
            table.Rollback();
        }
    }

    public void Dispose()
    {
        foreach (var table in _tables.Values)
        {
            table.Dispose();
        }

        _tables.Clear();
    }

    private Table GetTable(string tableName)
    {
        if (!_tables.TryGetValue(tableName, out var table))
        {
            _tables[tableName] = table = _connection.InternalSchema.OpenTable(tableName, TableOpenMode.OpenOrCreate, this);
        }

        return table;
    }
}
