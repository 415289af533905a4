namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents the permission state of a Nintex constant
    /// </summary>
    public enum NintexWorkflowPermissionType
    {
        /// <summary>
        /// AdminOnly is 1 and SpecificUsers is 2, counting on from 0.
        /// </summary>
        Everyone = 0,
        AdminOnly,
        SpecificUsers
    }
}
