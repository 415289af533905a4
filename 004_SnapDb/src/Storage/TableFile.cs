using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SnapDb.Model;
using SnapDb.Model.Pages;
using SnapDb.Transactions;

namespace SnapDb.Storage;

/// <summary>
/// One table's file (or memory stream) shared by the tables open on it: page reads and writes,
/// the table's write lock, and the views still open. A file is closed when no table uses it.
/// </summary>
internal sealed class TableFile
{
    private readonly Func<Stream> _open;
    private readonly List<Table> _tables = new List<Table>();
    private Stream? _stream;

    public TableFile(string tableName, string fileName, Func<Stream> open)
    {
        FileName = fileName;
        WriteLock = new WriteLock(tableName);
        _open = open;
    }

    public string FileName { get; }
    public IWriteLock WriteLock { get; }

    public long Length
    {
        get
        {
            lock (this)
            {
                return _stream!.Length;
            }
        }
    }

    public void Attach(Table table)
    {
        lock (this)
        {
            _stream ??= _open();
            _tables.Add(table);
        }
    }

    public void Detach(Table table)
    {
        lock (this)
        {
            if (_tables.Remove(table) && _tables.Count == 0 && _stream is FileStream)
            {
                _stream.Dispose();
                _stream = null;
            }
        }
    }

    /// <summary>
    /// True when no other open view reads a tree older than the given committed transaction.
    /// </summary>
    public bool AllViewsFrom(long viewNumber, Table except)
    {
        lock (this)
        {
            return _tables.All(x => x == except || x.ViewNumber >= viewNumber);
        }
    }

    public byte[] Read(long address)
    {
        lock (this)
        {
            var buffer = new byte[Page.PageSize];
            _stream!.Position = address;
            _stream.ReadExactly(buffer);
            return buffer;
        }
    }

    public void Write(long address, byte[] buffer)
    {
        lock (this)
        {
            _stream!.Position = address;
            _stream.Write(buffer);
        }
    }

    public void Flush()
    {
        lock (this)
        {
            (_stream as FileStream)?.Flush(true);
        }
    }
}
