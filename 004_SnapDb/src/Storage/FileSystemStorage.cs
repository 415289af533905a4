using System.Collections.Generic;
using System.IO;
using SnapDb.Model;
using SnapDb.Schema;
using SnapDb.Transactions;

namespace SnapDb.Storage;

/// <summary>
/// Tables in files: SingleTable takes the path as the one table's file, MultiTable keeps each
/// table's file in the folder at the path.
/// </summary>
internal class FileSystemStorage : IStorage
{
    private readonly SnapDbOptions _options;
    private readonly TableStorageType _tableStorageType;
    private readonly Dictionary<string, TableFile> _tables = new Dictionary<string, TableFile>();

    public FileSystemStorage(SnapDbOptions options, TableStorageType tableStorageType)
    {
        _options = options;
        _tableStorageType = tableStorageType;
        if (tableStorageType == TableStorageType.MultiTable)
        {
            // A SingleTable path is the file itself, so only MultiTable needs the folder.
            Directory.CreateDirectory(options.Path);
        }
    }

    public Table OpenTable(string tableName, string tableFileName, Transaction transaction)
    {
        TableFile? file;
        lock (_tables)
        {
            // A table not yet registered is registered in Open mode, which throws when its file is
            // missing.
            if (!_tables.TryGetValue(tableName, out file))
            {
                InitializeTable(tableName, tableFileName, TableOpenMode.Open);
                file = _tables[tableName];
            }
        }

        return new Table(file, tableName, _options, transaction);
    }

    public void InitializeTable(string tableName, string tableFileName, TableOpenMode openMode)
    {
        lock (_tables)
        {
            // Open and OpenOrCreate leave a registered table as it is. New always replaces the
            // entry.
            if (openMode != TableOpenMode.New && _tables.ContainsKey(tableName))
            {
                return;
            }

            var exists = FileExists(tableFileName);
            if (openMode == TableOpenMode.Open && !exists)
            {
                throw new SnapDbException($"Table {tableName} does not exist.");
            }

            if (openMode == TableOpenMode.New && exists)
            {
                DeleteFile(tableFileName);
            }

            // The stream is opened later, when TableFile.Attach first needs it.
            _tables[tableName] = new TableFile(tableName, tableFileName, () => OpenFile(tableFileName));
        }
    }

    public void DeleteTable(string tableName)
    {
        lock (_tables)
        {
            if (_tables.Remove(tableName, out var file))
            {
                DeleteFile(file.FileName);
            }
        }
    }

    public bool TableExists(string tableName)
    {
        lock (_tables)
        {
            return _tables.ContainsKey(tableName) || FileExists(tableName);
        }
    }

    protected virtual bool FileExists(string fileName) => File.Exists(FullPath(fileName));

    protected virtual void DeleteFile(string fileName) => File.Delete(FullPath(fileName));

    protected virtual Stream OpenFile(string fileName)
    {
        // OpenOrCreate makes the file on first attach. FileShare.Read lets others read but not
        // write meanwhile.
        return new FileStream(FullPath(fileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
    }

    private string FullPath(string fileName)
    {
        // In SingleTable mode the name is used as given.
        return _tableStorageType == TableStorageType.SingleTable ? fileName : Path.Combine(_options.Path, fileName);
    }
}
