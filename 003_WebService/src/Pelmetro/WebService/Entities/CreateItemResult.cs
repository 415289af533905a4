using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Result of a CreateItem operation.
    /// </summary>
    [Serializable]
    public sealed class CreateItemResult
    {
        #region Fields

        // Contains the created item's id
        private int id;

        // Contains the created item version
        private string itemVersion;

        // Contains the created item's url relative to the web
        private string itemUrlRelativeToWeb;

        // indicates if the operation have been completed when the method returns. False if the operation has been started and is still in progress.
        private bool isCompleted = true;

        /// <summary>
        /// Excluded from binary serialization by NonSerialized. XmlSerializer writes only public
        /// members, so this internal field never appears in the web service response either way.
        /// </summary>
        [NonSerialized]
        internal string transientText;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Item Id.
        /// </summary>
        /// <value>The Item Id.</value>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Gets or sets the version of the created item
        /// </summary>
        /// <value>Created item version</value>
        public string Version
        {
            // Passed through as given. No format or null check is applied, so null leaves the
            // element out of the XML.
            get { return itemVersion; }
            set { itemVersion = value; }
        }

        /// <summary>
        /// Gets or sets the url of the created item relative to the web
        /// </summary>
        /// <value>Created item relative URL</value>
        public string UrlRelativeToWeb
        {
            // Relative to the web, not to the site collection or server. Clients must combine it
            // with the web URL themselves.
            get { return itemUrlRelativeToWeb; }
            set { itemUrlRelativeToWeb = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating if the operation have been completed when the method returns. False if the operation has been started and is still in progress.
        /// </summary>
        /// <value>True if the operation has been completed, false otherwise.</value>
        [DefaultValue(true)]
        public bool IsCompleted
        {
            // Because of DefaultValue(true), XmlSerializer omits this element when the value is
            // true and writes it only when it is false. A new instance starts true, so a result
            // read back without the element is completed.
            get { return isCompleted; }
            set { isCompleted = value; }
        }
        #endregion
    }
}
