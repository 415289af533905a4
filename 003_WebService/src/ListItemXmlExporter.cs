/*
 * Builds an XML description of one SharePoint list item and its version history, returned as a
 * string. ExportListItem opens a ListItem root, writes one Version element per version inside
 * Versions, then an empty MissingFields element. Each Version is opened by WriteVersionStart, then
 * gets extra attributes from the caller, then is closed by WriteFieldValues, so those steps must
 * run in that order. GetVersionUrl supplies version URLs, using TryGetFileVersion and document
 * store version numbers to decide whether a label means the current file or a historical one. Any
 * exception yields ErrorFormatter.Format's text instead of the XML.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;

public static class ListItemXmlExporter
{
	public static string ExportListItem(SPWeb web, Guid listId, int itemId)
	{
		string result;
		// Every failure, including the exceptions thrown below for a missing file or version, is
		// caught here, so the caller always receives a string.
		try
		{
			SPList list = web.Lists.GetList(listId, false, false);
			SPListItem item = list.GetItemById(itemId);
			StringBuilder builder = new StringBuilder();
			bool isDocumentLibrary = list.BaseType == SPBaseType.DocumentLibrary;
			using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(builder, CultureInfo.InvariantCulture)))
			{
				// Written raw so the declaration says utf-8, whatever encoding the underlying
				// StringWriter reports.
				writer.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
				writer.WriteStartElement("ListItem");
				writer.WriteAttributeString("WebUrl", web.Url);
				writer.WriteAttributeString("ListId", list.ID.ToString());
				writer.WriteAttributeString("ItemId", item.ID.ToString(CultureInfo.InvariantCulture));
				writer.WriteStartElement("Versions");
				// Libraries take their history from the file's versions so each Version can carry
				// a size and check-in comment; other lists use the item's versions alone.
				if (isDocumentLibrary)
				{
					// A library item without a file cannot be exported; the message names it by
					// the first non-empty of Title, DisplayName and Name, or else by its numeric
					// ID.
					if (item.File == null)
					{
						string itemName;
						if (!string.IsNullOrEmpty(item.Title))
						{
							itemName = item.Title;
						}
						else if (!string.IsNullOrEmpty(item.DisplayName))
						{
							itemName = item.DisplayName;
						}
						else if (!string.IsNullOrEmpty(item.Name))
						{
							itemName = item.Name;
						}
						else
						{
							itemName = item.ID.ToString(CultureInfo.InvariantCulture);
						}
						throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "There's is no file associated with the list item '{0}'", itemName));
					}
					// Historical file versions are paired with item versions by ID, and a file
					// version with no matching item version is skipped rather than written without
					// field values.
					foreach (SPFileVersion fileVersion in item.File.Versions.Cast<SPFileVersion>().Where(v => v != null))
					{
						SPListItemVersion itemVersion = item.Versions.GetVersionFromID(fileVersion.ID);
						if (itemVersion == null)
						{
							continue;
						}
						// Size becomes an empty attribute when the file size property is absent.
						object versionSize = fileVersion.Properties["vti_filesize"] ?? string.Empty;
						WriteVersionStart(writer, itemVersion, item);
						writer.WriteAttributeString("Size", versionSize.ToString());
						writer.WriteAttributeString("Comment", fileVersion.CheckInComment);
						WriteFieldValues(writer, itemVersion);
					}
					// The current version is not in the file's version list, so it is written
					// last, found through the file's UI version number.
					SPListItemVersion currentVersion = item.Versions.GetVersionFromID(item.File.UIVersion);
					if (currentVersion != null)
					{
						object currentSize = item.File.Properties["vti_filesize"] ?? string.Empty;
						WriteVersionStart(writer, currentVersion, item);
						writer.WriteAttributeString("Size", currentSize.ToString());
						writer.WriteAttributeString("Comment", item.File.CheckInComment);
						WriteFieldValues(writer, currentVersion);
					}
				}
				else
				{
					foreach (SPListItemVersion version in item.Versions.Cast<SPListItemVersion>().Where(v => v != null))
					{
						WriteVersionStart(writer, version, item);
						WriteFieldValues(writer, version);
					}
				}
				writer.WriteEndElement();
				WriteMissingFields(writer, item);
				writer.WriteEndElement();
			}
			result = builder.ToString();
		}
		catch (Exception ex)
		{
			result = ErrorFormatter.Format(ex);
		}
		return result;
	}

	private static void WriteMissingFields(XmlTextWriter writer, SPListItem item)
	{
		writer.WriteStartElement("MissingFields");
		writer.WriteEndElement();
	}

	/// <summary>
	/// Closes FieldValues and then also the Version element that WriteVersionStart left open, which
	/// is why callers call it last for each version.
	/// </summary>
	private static void WriteFieldValues(XmlTextWriter writer, SPListItemVersion version)
	{
		writer.WriteStartElement("FieldValues");
		foreach (SPField field in version.Fields.Cast<SPField>())
		{
			object value = version[field.InternalName];
			DateTime? dateValue = value as DateTime?;
			// Fields with no value in this version are left out entirely rather than written
			// empty.
			if (value == null)
			{
				continue;
			}
			writer.WriteStartElement("FieldValue");
			writer.WriteAttributeString("Name", field.InternalName);
			string text;
			// Dates get a fixed invariant pattern and everything else invariant Convert.ToString,
			// so output does not vary with the server culture.
			if (dateValue.HasValue)
			{
				text = dateValue.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
			}
			else
			{
				text = Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			writer.WriteAttributeString("Value", text);
			writer.WriteEndElement();
		}
		writer.WriteEndElement();
		writer.WriteEndElement();
	}

	/// <summary>
	/// Opens a Version element with number, UTC creation time, author and URL, and leaves it open
	/// so the caller can add attributes such as Size and Comment.
	/// </summary>
	private static void WriteVersionStart(XmlTextWriter writer, SPListItemVersion version, SPListItem item)
	{
		string createdBy = string.Empty;
		if (version.CreatedBy != null)
		{
			if (version.CreatedBy.User != null)
			{
				createdBy = version.CreatedBy.User.LoginName;
			}
			else
			{
				// Without a resolved user, the value is split on ";#" and the second part is
				// taken, so "7;#Some Name" gives "Some Name"; fewer than two parts leaves
				// CreatedBy empty.
				string[] parts = version.CreatedBy.ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length >= 2)
				{
					createdBy = parts[1];
				}
			}
		}
		writer.WriteStartElement("Version");
		writer.WriteAttributeString("Number", version.VersionLabel);
		writer.WriteAttributeString("Created", version.Created.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
		writer.WriteAttributeString("CreatedBy", createdBy);
		// The store version is that of the file's version with this label; the current version is
		// not among the file's versions, so it has none and is matched by its label.
		writer.WriteAttributeString("Url", GetVersionUrl(version.ListItem, version.VersionLabel, GetDocStoreVersion(item.File == null ? null : item.File.Versions.GetVersionFromLabel(version.VersionLabel))));
	}

	/// <summary>
	/// An empty label, or one TryGetFileVersion reports as the current file, gives the item's own
	/// URL; otherwise the matched file version's URL, then the item version's URL. If none is found
	/// it throws, which ExportListItem turns into its error result.
	/// </summary>
	private static string GetVersionUrl(this SPListItem item, string versionLabel, int? docStoreVersion = null)
	{
		string url = string.Empty;
		if (string.IsNullOrEmpty(versionLabel))
		{
			url = item.Url;
			return url;
		}
		SPFile file = item.File;
		if (file != null)
		{
			SPFileVersion fileVersion;
			if (TryGetFileVersion(file, versionLabel, out fileVersion, docStoreVersion))
			{
				url = item.Url;
			}
			else if (fileVersion != null)
			{
				url = fileVersion.Url;
			}
		}
		if (string.IsNullOrEmpty(url))
		{
			SPListItemVersion itemVersion = item.Versions.GetVersionFromLabel(versionLabel);
			if (itemVersion != null)
			{
				url = itemVersion.Url;
			}
		}
		if (string.IsNullOrEmpty(url))
		{
			throw new SPException(string.Format("The '{0}' version of document '{1}' cannot be found. It may have been deleted.", versionLabel, item.Name));
		}
		return url;
	}

	private static bool IsTaxonomyField(SPField field)
	{
		return string.Compare(field.TypeAsString, "TaxonomyFieldType", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(field.TypeAsString, "TaxonomyFieldTypeMulti", StringComparison.OrdinalIgnoreCase) == 0;
	}

	private static int? GetDocStoreVersion(this SPListItem item)
	{
		return GetDocStoreVersion(item.File);
	}

	/// <summary>
	/// A null file gives null; otherwise the cast needs the property to hold a boxed int and throws
	/// if it does not.
	/// </summary>
	private static int? GetDocStoreVersion(this SPFile file)
	{
		int? docStoreVersion = null;
		if (file != null)
		{
			docStoreVersion = (int)file.Properties["vti_docstoreversion"];
		}
		return docStoreVersion;
	}

	private static int? GetDocStoreVersion(this SPFileVersion fileVersion)
	{
		int? docStoreVersion = null;
		if (fileVersion != null)
		{
			docStoreVersion = (int)fileVersion.Properties["vti_docstoreversion"];
		}
		return docStoreVersion;
	}

	/// <summary>
	/// True means the label refers to the current file and fileVersion stays null: the store
	/// versions match, the label is empty or equals the current UI label, or the current store
	/// version is below 3. Otherwise it returns false, with fileVersion found by store version when
	/// one is given, else by label, and null if nothing matches.
	/// </summary>
	private static bool TryGetFileVersion(this SPFile file, string versionLabel, out SPFileVersion fileVersion, int? docStoreVersion = null)
	{
		fileVersion = null;
		int? currentDocStoreVersion = GetDocStoreVersion(file);
		if (docStoreVersion.HasValue && currentDocStoreVersion.HasValue && docStoreVersion.Value == currentDocStoreVersion.Value)
		{
			return true;
		}
		if (string.IsNullOrEmpty(versionLabel) || versionLabel == file.UIVersionLabel)
		{
			return true;
		}
		if (currentDocStoreVersion.HasValue && currentDocStoreVersion.Value < 3)
		{
			return true;
		}
		if (docStoreVersion.HasValue)
		{
			// With docStoreVersion 5 and a current store version of 7, the first history entry
			// whose store version is 5 is chosen.
			fileVersion = file.Versions.Cast<SPFileVersion>().FirstOrDefault(v => GetDocStoreVersion(v) == docStoreVersion.Value);
		}
		else
		{
			fileVersion = file.Versions.GetVersionFromLabel(versionLabel);
		}
		return false;
	}
}
