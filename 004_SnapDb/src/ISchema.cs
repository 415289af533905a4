/*
 * Declares schema access for listing tables, optionally filtered by name prefix, deleting one or
 * many tables, and checking whether a table exists.
 */
using System.Collections.Generic;

namespace SnapDb;

public interface ISchema
{
    IEnumerable<string> GetTables();
    IEnumerable<string> GetTables(string nameStartsWith);
    void DeleteTables(string tableName);
    void DeleteTables(IEnumerable<string> tableNames);
    bool TableExists(string tableName);
}
