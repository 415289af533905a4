using System.Xml.Serialization;
using System;
namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents an entity search result
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct EntitySearchResult
    {
        /// <summary>
        /// The columns
        /// </summary>
        public EntityColumn[] Columns;
        /// <summary>
        /// The results
        /// </summary>
        public EntityInstance[] Results;
    }
}
