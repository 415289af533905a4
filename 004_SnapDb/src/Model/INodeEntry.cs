/*
 * Declares an entry with a settable page offset and a key held as a content entry.
 */
namespace SnapDb.Model;

internal interface INodeEntry : IEntry
{
    int PageOffset { get; set; }
    ContentEntry Key { get; }
}
