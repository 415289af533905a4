/*
 * Two-value switch, 0 or 1, for handling limited access permissions.
 */
namespace Pelmetro.WebService.Connector
{
    public enum LimitedAccessPermissionsMode
    {
        Ignore = 0,
        Include = 1
    }
}
