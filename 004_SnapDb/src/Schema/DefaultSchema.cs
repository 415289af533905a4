using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SnapDb.Model;
using SnapDb.Storage;
using SnapDb.Transactions;

namespace SnapDb.Schema;

/// <summary>
/// Keeps the connection's tables in a schema table (table name to file name) in the same storage:
/// a folder of table files, or memory.
/// </summary>
internal sealed class DefaultSchema : IInternalSchema
{
    private const string SchemaTableName = "$schema";
    private const string SchemaFileName = "schema.table";
    private readonly IStorage _storage;

    public DefaultSchema(SnapDbConnection connection)
    {
        var options = connection.Options;
        // Memory storage holds every file in its own streams. File storage uses the path as a
        // folder with one file per table.
        _storage = options.StorageType == StorageType.Memory
            ? new InMemoryStorage(options)
            : new FileSystemStorage(options, TableStorageType.MultiTable);
        // The schema table is set up before anything else, so later opens of it never hit the
        // missing-file check.
        _storage.InitializeTable(SchemaTableName, SchemaFileName, TableOpenMode.OpenOrCreate);
    }

    public Table OpenTable(string tableName, TableOpenMode mode, Transaction transaction)
    {
        // Lookup and insert run under one lock, so two callers cannot both register the same new
        // table.
        lock (this)
        {
            var fileName = GetFileName(tableName);
            if (fileName != null && mode == TableOpenMode.New)
            {
                throw new SnapDbException($"Table {tableName} already exists.");
            }

            if (fileName == null)
            {
                if (mode == TableOpenMode.Open)
                {
                    throw new SnapDbException($"Table {tableName} does not exist.");
                }

                // A fresh random file name means a recreated table never reuses a deleted table's
                // file.
                fileName = Guid.NewGuid().ToString("N") + ".table";
                // The name-to-file entry is committed before the table's file is set up.
                using var schema = OpenSchema();
                schema.Put(Encoding.UTF8.GetBytes(tableName), Encoding.UTF8.GetBytes(fileName));
                schema.Commit();
                // New mode clears any file already under that name, so the table starts empty.
                _storage.InitializeTable(tableName, fileName, TableOpenMode.New);
            }

            return _storage.OpenTable(tableName, fileName, transaction);
        }
    }

    public IEnumerable<string> GetTables()
    {
        using var schema = OpenSchema();
        // ToList finishes the enumeration before the using statement closes the schema table.
        return schema.GetAll(EnumerationOptions.Default).Select(x => Encoding.UTF8.GetString(x.Key)).ToList();
    }

    public IEnumerable<string> GetTables(string nameStartsWith)
    {
        // The prefix match is ordinal, so it is case-sensitive and culture-independent.
        return GetTables().Where(x => x.StartsWith(nameStartsWith, StringComparison.Ordinal)).ToList();
    }

    public void DeleteTables(string tableName)
    {
        DeleteTables(new[] { tableName });
    }

    public void DeleteTables(IEnumerable<string> tableNames)
    {
        lock (this)
        {
            using var schema = OpenSchema();
            foreach (var tableName in tableNames)
            {
                if (schema.Remove(Encoding.UTF8.GetBytes(tableName)) is { } entry)
                {
                    // Registering the file lets DeleteTable find it. This throws if the file is
                    // already gone.
                    _storage.InitializeTable(tableName, Encoding.UTF8.GetString(entry.Value), TableOpenMode.Open);
                    _storage.DeleteTable(tableName);
                }
            }

            // One commit covers every name removed in the loop.
            schema.Commit();
        }
    }

    public bool TableExists(string tableName)
    {
        return GetFileName(tableName) != null;
    }

    private string? GetFileName(string tableName)
    {
        using var schema = OpenSchema();
        return schema.Get(Encoding.UTF8.GetBytes(tableName)) is { } entry ? Encoding.UTF8.GetString(entry.Value) : null;
    }

    private Table OpenSchema()
    {
        // The schema table is opened outside any user transaction.
        return _storage.OpenTable(SchemaTableName, SchemaFileName, null!);
    }
}
