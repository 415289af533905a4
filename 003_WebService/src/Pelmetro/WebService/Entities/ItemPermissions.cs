using System.Xml.Serialization;
using System;
namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// A container for item permissions.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct ItemPermissions
    {
        /// <summary>
        /// A flag indicating whether the item has distinct permissions
        /// </summary>
        public bool HasUniquePermissions;
        /// <summary>
        /// An array of permission information
        /// </summary>
        public PermissionInformation[] Permissions;
    }
}
