/*
 * Declares how a page computes its checksum, plus an array of legacy checksums.
 */
namespace SnapDb.Model.Pages
{
    internal interface ICustomChecksum
    {
        ushort ComputePageChecksum();

        ushort[] ComputeLegacyChecksums();
    }
}
