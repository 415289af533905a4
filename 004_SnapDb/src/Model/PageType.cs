/*
 * Defines byte codes for page kinds, from unknown through transaction log.
 */
namespace SnapDb.Model;

internal enum PageType : byte
{
    Unknown = 0x00,
    Root = 0x01,
    InternalNode = 0x02,
    LeafNode = 0x03,
    Content = 0x04,
    TransactionLog = 0x05
}
