/*
 * Describes one site collection returned by GetSiteCollections: its Guid, title, LCID language id,
 * last modification time, address and template name. The Webs array holds the title and URL of
 * each of its sites.
 */
using System.Xml.Serialization;
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents a site collection
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct SiteCollection
    {
        public Guid Id;
        public string Title;
        public UInt32 LCID;
        public DateTime LastModifiedDate;
        public string Address;
        public string WebTemplateName;     
        public Web[] Webs;
    }
}
