/*
 * Lists two table storage types: single-table and multi-table.
 */
namespace SnapDb.Storage;

internal enum TableStorageType
{
    SingleTable,
    MultiTable
}
