/*
 * Defines a byte-sized table mode that is either read or write.
 */
namespace SnapDb.Model;

internal enum TableMode : byte
{
    Read, Write
}
