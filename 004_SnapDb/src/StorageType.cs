/*
 * Public choice of storage backing: the file system or memory.
 */
namespace SnapDb;

public enum StorageType
{
    FileSystem,
    Memory
}
