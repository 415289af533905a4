/*
 * Pairs one principal with an array of roles, forming one element of ItemPermissions.Permissions.
 */
using System.Xml.Serialization;
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Pelmetro.WebService.Entities
{
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct PermissionInformation
    {
        public PrincipalInformation Principal;
        public RoleInformation[] Roles;
    }
}
