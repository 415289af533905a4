/*
 * Defines byte-sized page actions whose values are bit combinations, shown in the comments.
 */
namespace SnapDb.Model;

internal enum PageAction : byte
{
    Read = 0, //0000_0000
    /// <summary>
    /// None is the same value as Read, zero.
    /// </summary>
    None = Read,
    Write = 16, //0001_0000
    Restore = 64, //0100_0000
    Delete = 128, //1000_0000
    TransactionLog = 128 + 32 + 4, //1010_0100
    StillDeleted = 128 + 64, // 1100_0000
    Create = 128 + 64 + 32 + 16 + 8 + 4 + 2 + 1 //1111_1111
}
