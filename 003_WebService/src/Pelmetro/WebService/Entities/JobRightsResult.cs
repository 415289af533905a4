using System;
using System.Xml.Serialization;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Objet de retour de la méthode de vérification des droits sur le Job
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public class JobRightsResult
    {
        /// <summary>
        /// Guid.Empty when never set. The default value is serialized like any other, so it cannot
        /// be told apart from an unset id.
        /// </summary>
        private Guid _jobId;
        /// <summary>
        /// Id du Job
        /// </summary>
        public Guid JobId
        {
            get
            {
                return _jobId;
            }
            set
            {
                _jobId = value;
            }
        }

        /// <summary>
        /// Defaults to false, so a result built without an explicit check reports no access.
        /// </summary>
        private bool _hasJobRights;
        /// <summary>
        /// le compte a-t-il les droits d'accès au job ?
        /// </summary>
        public bool HasRights
        {
            get
            {
                return _hasJobRights;
            }
            set
            {
                _hasJobRights = value;
            }
        }

        /// <summary>
        /// Not serialized by either the binary or the XML serializer, so its value exists only on
        /// the server side.
        /// </summary>
        [NonSerialized]
        internal string transientLabel;
    }
}
