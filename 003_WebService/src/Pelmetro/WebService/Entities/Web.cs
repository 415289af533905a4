/*
 * Holds one site's title and URL for a SiteCollection's Webs array.
 */
using System.Xml.Serialization;
using System;

namespace Pelmetro.WebService.Entities
{
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct Web
    {
        public string Title;
        public string Url;
    }
}
