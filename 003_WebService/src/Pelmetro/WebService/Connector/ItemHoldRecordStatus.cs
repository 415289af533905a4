/*
 * Each value is a separate bit, so states combine with bitwise OR.
 */
using System;
namespace Pelmetro.WebService.Connector
{
    [Flags]
    public enum ItemHoldRecordStatus
    {
        Record = 16,
        EditBlocked = 1,
        DeleteBlocked = 256,
        Hold = 4096
    }
}
