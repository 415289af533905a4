using System;
using System.Security;
using System.Xml.Serialization;
using Pelmetro.WebService.Entities;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Represents the details required to update a document/listItem's business data field with a specific id
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct BusinessDataFieldUpdate
    {
        /// <summary>
        /// Names the business data field to update.
        /// </summary>
        public string FieldName;

        /// <summary>
        /// The id the field is set to, held as a string.
        /// </summary>
        public string NewId;
    }
}
