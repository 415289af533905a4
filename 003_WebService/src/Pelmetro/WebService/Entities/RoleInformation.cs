using System.Xml.Serialization;
using Microsoft.SharePoint;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents a role that can be serialized. 
    /// </summary>
    [System.Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct RoleInformation
    {
        /// <summary>
        /// role identifier.
        /// </summary>
        public int Id;

        /// <summary>
        /// role name.
        /// </summary>
        public string Name;

        /// <summary>
        /// role type.
        /// </summary>
        public SPRoleType RoleType;

        /// <summary>
        /// order in the site's role list.
        /// </summary>
        public int Order;

        /// <summary>
        /// role description.
        /// </summary>
        public string Description;

        /// <summary>
        /// role hidden status.
        /// </summary>
        public bool Hidden;

        /// <summary>
        /// Internal so that clients rebuild instances only from serialized data. roleDefinition
        /// must be non-null, since every member is read without a check.
        /// </summary>
        internal RoleInformation(SPRoleDefinition roleDefinition)
        {
            // Values are copied once at construction, so later changes to the role definition are
            // not reflected.
            this.Id = roleDefinition.Id;
            this.Name = roleDefinition.Name;
            this.RoleType = roleDefinition.Type;
            this.Order = roleDefinition.Order;
            this.Description = roleDefinition.Description;
            this.Hidden = roleDefinition.Hidden;
        }
    }
}
