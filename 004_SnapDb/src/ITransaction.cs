/*
 * Declares a disposable transaction that opens typed tables, reserves tables by name, and commits
 * or rolls back.
 */
using System;

namespace SnapDb;

public interface ITransaction : IDisposable
{
    ITable<TKey, TValue> OpenTable<TKey, TValue>(string tableName);
    void ReserveTables(params string[] tableNames);
    void Commit();
    void Rollback();
}
