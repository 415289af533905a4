/*
 * Returns an array of site collections, a HasError flag and a string array of exceptions together
 * in one serializable reply.
 */
using System.Xml.Serialization;
using System;
namespace Pelmetro.WebService.Entities
{
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct GetSiteCollectionsResults
    {
        public SiteCollection[] SiteCollections;
        public bool HasError;
        public string[] Exceptions;
    }
}
