using System.Collections.Generic;
using System.IO;

namespace SnapDb.Storage;

/// <summary>
/// The same page files held in memory streams; they live as long as the storage.
/// </summary>
internal sealed class InMemoryStorage : FileSystemStorage
{
    private readonly Dictionary<string, MemoryStream> _files = new Dictionary<string, MemoryStream>();

    public InMemoryStorage(SnapDbOptions options) : base(options, TableStorageType.SingleTable)
    {
    }

    protected override bool FileExists(string fileName) => _files.ContainsKey(fileName);

    protected override void DeleteFile(string fileName) => _files.Remove(fileName);

    protected override Stream OpenFile(string fileName)
    {
        lock (_files)
        {
            if (!_files.TryGetValue(fileName, out var stream))
            {
                _files[fileName] = stream = new MemoryStream();
            }

            return stream;
        }
    }
}
