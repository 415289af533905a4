/*
 * Declares an entry that reports the length it requires and writes itself to a stream.
 */
using System.IO;

namespace SnapDb.Model;

internal interface IEntry
{
    int RequiredLength { get; }
    void WriteTo(Stream stream);
}
