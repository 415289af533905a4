/*
 * Bit flags: None is 0, and BlockEdit with BlockDelete combine to 3.
 */
using System;
namespace Pelmetro.WebService.Connector
{
    [Flags]
    public enum RecordRestrictions
    {
        None = 0, 
        BlockEdit = 2,
        BlockDelete = 1
    }
}
