/*
 * Identifies a principal by integer id, display name and login name, with SharePoint's
 * SPPrincipalType telling which kind of principal it is.
 */
using System.Xml.Serialization;
using System;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Pelmetro.WebService.Entities
{
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct PrincipalInformation
    {
        public Int32 Id;
        public string DisplayName;
        public string LoginName;
        public SPPrincipalType PrincipalType;
    }
}
