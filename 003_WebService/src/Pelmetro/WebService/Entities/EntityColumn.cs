using System.Xml.Serialization;

namespace Pelmetro.WebService.Entities
{
    /// <summary>
    /// Describes an object column.
    /// </summary>
    [System.Serializable]
    [XmlType(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
    public struct EntityColumn
    {
        #region Fields

        /// <summary>
        /// Column name.
        /// </summary>
        public string Name;

        /// <summary>
        /// Coumn display name.
        /// </summary>
        public string DisplayName;

        /// <summary>
        /// Indicates if the column is a People picker.
        /// </summary>
        public bool ShowInPicker;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityColumn" /> class.
        /// </summary>
        /// <param name="name">Column name.</param>
        /// <param name="displayName">Column display name.</param>
        /// <param name="peoplePicker">Specify whether the column is editable using the "People picker".</param>
        public EntityColumn(string name, string displayName, bool peoplePicker)
        {
            // All three fields are assigned because a struct constructor must initialise every
            // field. A default-constructed EntityColumn instead has null names and ShowInPicker
            // false.
            this.Name = name;
            this.DisplayName = displayName;
            this.ShowInPicker = peoplePicker;
        }
        #endregion
    }
}
