using System.Xml.Serialization;
using System;
using Microsoft.SharePoint;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents an entity instance
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct EntityInstance
    {
        /// <summary>
        /// The instance Id
        /// </summary>
        public string Id;
        /// <summary>
        /// The instance display name
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// The instance values
        /// </summary>
        public string[] Values;
    }
}
