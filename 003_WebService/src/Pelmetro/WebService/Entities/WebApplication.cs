/*
 * Names a web application by Guid and name with its alternate URLs; the Guid is what the site
 * collection methods take.
 */
using System.Xml.Serialization;
using System;
using Microsoft.SharePoint.Administration;

namespace Pelmetro.WebService.Entities
{
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct WebApplication
    {
        public Guid Id;
        public string Name;
        public string[] AlternateUrls;
    }
}
