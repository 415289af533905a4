/*
 * Recreates a SharePoint list item or library document from an XML description and an optional
 * content stream, and sets its author, editor, timestamps, version number, moderation state and
 * permissions. Both public entry points parse the root element's attributes into an ItemMetadata,
 * then branch on whether the target list is a document library. List items are reused or created,
 * filled field by field, and given attachments read in sequence from the stream, while documents
 * are uploaded with Files.Add. Both paths end in a completion step that first pads the version
 * history up to the requested version, then stamps users, dates, moderation and permissions. When
 * continuation is supported, padding stops after MaxPendingVersions steps and the result reports
 * IsCompleted false, and CreateItemWithoutStream with the same XML reruns only the completion
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Pelmetro.WebService.Entities;

public class CreateItemService
{
	/// <summary>
	/// Full path: metadata and IncludeValidationMetaInfo are read, then items of ordinary lists go
	/// to CreateListItem and items of document libraries go to CreateDocument. The stream means
	/// attachments in sequence for list items and file content for documents.
	/// </summary>
	public static CreateItemResult CreateItemFromXml(SPWeb web, XmlDocument xml, Stream stream)
	{
		ItemMetadata metadata = ParseMetadata(web, xml);
		bool includeValidationMetaInfo = IncludesValidationMetaInfo(xml);
		if (!(metadata.List is SPDocumentLibrary))
		{
			return CreateListItem(metadata, stream, xml);
		}
		return CreateDocument(web, metadata, stream, xml, includeValidationMetaInfo);
	}

	/// <summary>
	/// Resume path for a result with IsCompleted false: no content is written. The existing item is
	/// found by ListItemId for list items or by AbsoluteUrl for documents, and only the completion
	/// step runs again.
	/// </summary>
	public static CreateItemResult CreateItemWithoutStream(SPWeb web, XmlDocument xml)
	{
		ItemMetadata metadata = ParseMetadata(web, xml);
		if (!(metadata.List is SPDocumentLibrary))
		{
			return ContinueListItem(metadata, xml);
		}
		return ContinueDocument(web, metadata, xml);
	}

	private static SPFile GetFile(SPWeb web, string url)
	{
		return web.GetFile(SPResourcePath.FromDecodedUrl(url));
	}

	/// <summary>
	/// An absent or unparsable attribute counts as false, so the plain AddFile upload is the
	/// default.
	/// </summary>
	private static bool IncludesValidationMetaInfo(XmlDocument xml)
	{
		XmlAttribute xmlAttribute = xml.DocumentElement.Attributes["IncludeValidationMetaInfo"];
		bool result;
		if (xmlAttribute != null && bool.TryParse(xmlAttribute.Value, out result))
		{
			return result;
		}
		return false;
	}

	/// <summary>
	/// Author, Editor, Created, Modified, IsCurrentVersion, ListId, AbsoluteUrl, Version,
	/// ListItemId, IsFolder, ModerationComments, ModerationStatus and CheckInComment must all be
	/// present, since their Value is read directly; only SupportItemCreationContinuation is checked
	/// for absence. IsCurrentVersion, ListId and AbsoluteUrl must also parse, or the call throws.
	/// </summary>
	private static ItemMetadata ParseMetadata(SPWeb web, XmlDocument xml)
	{
		ItemMetadata metadata = new ItemMetadata();
		int authorId;
		// An Author of -1 or a non-numeric value falls back to the calling user's ID; Editor below
		// follows the same rule.
		if (int.TryParse(xml.DocumentElement.Attributes["Author"].Value, out authorId) && authorId != -1)
		{
			metadata.AuthorId = authorId;
		}
		else
		{
			metadata.AuthorId = ((SPMember)web.CurrentUser).ID;
		}
		int editorId;
		if (int.TryParse(xml.DocumentElement.Attributes["Editor"].Value, out editorId) && editorId != -1)
		{
			metadata.EditorId = editorId;
		}
		else
		{
			metadata.EditorId = ((SPMember)web.CurrentUser).ID;
		}
		DateTime created;
		// AssumeUniversal reads the text as UTC but returns local time, so ToUniversalTime turns
		// it back into UTC; text not in the exact pattern gives the current UTC time instead.
		if (DateTime.TryParseExact(xml.DocumentElement.Attributes["Created"].Value, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out created))
		{
			metadata.Created = created.ToUniversalTime();
		}
		else
		{
			metadata.Created = DateTime.UtcNow;
		}
		DateTime modified;
		if (DateTime.TryParseExact(xml.DocumentElement.Attributes["Modified"].Value, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out modified))
		{
			metadata.Modified = modified.ToUniversalTime();
		}
		else
		{
			metadata.Modified = DateTime.UtcNow;
		}
		metadata.IsCurrentVersion = bool.Parse(xml.DocumentElement.Attributes["IsCurrentVersion"].Value);
		metadata.List = web.Lists.GetList(new Guid(xml.DocumentElement.Attributes["ListId"].Value), false);
		metadata.AbsoluteUrl = new Uri(xml.DocumentElement.Attributes["AbsoluteUrl"].Value);
		metadata.Version = xml.DocumentElement.Attributes["Version"].Value;
		int listItemId;
		// A ListItemId that is not an integer becomes -1, which CreateListItem reads as no
		// existing item to reuse.
		if (!int.TryParse(xml.DocumentElement.Attributes["ListItemId"].Value, out listItemId))
		{
			listItemId = -1;
		}
		metadata.ListItemId = listItemId;
		bool isFolder;
		// IsFolder stays false when the value doesn't parse.
		if (bool.TryParse(xml.DocumentElement.Attributes["IsFolder"].Value, out isFolder))
		{
			metadata.IsFolder = isFolder;
		}
		metadata.ModerationComment = xml.DocumentElement.Attributes["ModerationComments"].Value;
		string moderationStatus = xml.DocumentElement.Attributes["ModerationStatus"].Value;
		int status;
		// ModerationStatus stays null unless the list is moderated and the value is an integer;
		// both completion steps skip moderation when it is null.
		if (metadata.List.EnableModeration && int.TryParse(moderationStatus, out status))
		{
			metadata.ModerationStatus = (SPModerationStatusType)status;
		}
		metadata.CheckInComment = xml.DocumentElement.Attributes["CheckInComment"].Value;
		bool supportItemCreationContinuation;
		if (xml.DocumentElement.Attributes["SupportItemCreationContinuation"] != null && bool.TryParse(xml.DocumentElement.Attributes["SupportItemCreationContinuation"].Value, out supportItemCreationContinuation))
		{
			metadata.SupportItemCreationContinuation = supportItemCreationContinuation;
		}
		return metadata;
	}

	/// <summary>
	/// Reuses the item at ListItemId when it loads, otherwise creates an item or folder at
	/// AbsoluteUrl and writes the mapped field values before the first save. Then attachments are
	/// replaced, attachment URLs in property values are rewritten, every property is written,
	/// self-lookups are resolved and the completion step runs. The URL rewrite must follow
	/// creation, which gives it the ID, and precede ApplyProperties, which writes the values it
	/// edits.
	/// </summary>
	private static CreateItemResult CreateListItem(ItemMetadata metadata, Stream stream, XmlDocument xml)
	{
		ItemCreationState state = new ItemCreationState();
		state.Metadata = metadata;
		string url = state.Metadata.AbsoluteUrl.OriginalString;
		state.Item = null;
		// Any failure while loading, such as an ID no longer in the list, is swallowed, so the
		// item is created anew.
		try
		{
			if (state.Metadata.ListItemId != -1)
			{
				state.Item = SharePointRetry.Run(state.LoadItem);
			}
		}
		catch
		{
		}
		if (state.Item != null)
		{
			// An existing item only gets an Update here; its field values are written later by
			// ApplyProperties.
			state.Item.Update();
		}
		else
		{
			ItemFieldWriter writer = new ItemFieldWriter();
			writer.Context = state;
			// Splits the URL at its last slash into parent folder and leaf name after dropping one
			// trailing slash: a/b/c/ gives folder a/b and leaf c. AbsoluteUrl must contain a
			// slash, or Substring throws.
			if (url.EndsWith("/", StringComparison.OrdinalIgnoreCase))
			{
				url = url.Remove(url.Length - 1);
			}
			int lastSlash = url.LastIndexOf("/", StringComparison.OrdinalIgnoreCase);
			string folderUrl = url.Substring(0, lastSlash);
			string leafName = url.Substring(lastSlash + 1);
			SPFileSystemObjectType type = writer.Context.Metadata.IsFolder ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File;
			SPResourcePath folderPath = SPResourcePath.FromDecodedUrl(folderUrl);
			SPResourcePath leafPath = SPResourcePath.FromDecodedUrl(leafName);
			writer.Context.Item = writer.Context.Metadata.List.Items.Add(folderPath, type, leafPath);
			writer.IsAllDayEvent = IsAllDayEvent(xml);
			writer.RegionalSettings = GetRegionalSettings(writer.Context.Item);
			// Only fields of the simple types from GetMappableFields are set before the first
			// save; all other properties wait for ApplyProperties.
			ForEachMappedField(writer.Context.Metadata, xml, new Action<SPField, string>(writer.WriteFieldValue));
			// SystemUpdate(false) through the retry wrapper saves the new item without adding a
			// version and gives it the ID the attachment and lookup steps below rely on.
			SharePointRetry.Run(writer.Context.CommitItem);
		}
		AddAttachments(state.Item, xml, state.Metadata.IsCurrentVersion, stream);
		UpdateAttachmentUrls(xml, state.Item);
		ApplyProperties(xml, state.Item);
		ResolveSelfLookups(xml, state.Item);
		return CompleteListItem(state.Metadata, xml, state.Item);
	}

	private static CreateItemResult ContinueListItem(ItemMetadata metadata, XmlDocument xml)
	{
		ItemLookupContext lookup = new ItemLookupContext { Metadata = metadata };
		SPListItem item = SharePointRetry.Run(lookup.GetItem);
		return CompleteListItem(lookup.Metadata, xml, item);
	}

	/// <summary>
	/// Shared end step for new and resumed list items. When versioning is on and padding hasn't
	/// reached the requested major version, it returns IsCompleted false with the version string
	/// read from a fresh copy of the item, leaving users, dates, moderation and permissions for a
	/// later CreateItemWithoutStream call.
	/// </summary>
	private static CreateItemResult CompleteListItem(ItemMetadata metadata, XmlDocument xml, SPListItem item)
	{
		if (item.ParentList.EnableVersioning && !CreateListItemVersions(item, metadata))
		{
			return new CreateItemResult
			{
				Id = item.ID,
				Version = item.ParentList.GetItemById(item.ID)[UIVersionStringField].ToString(),
				UrlRelativeToWeb = item.Url,
				IsCompleted = false
			};
		}
		FieldUpdateSet updates = GetDeferredFieldValues(xml, item);
		// Append-only multi-line values are written only after authors and timestamps are set;
		// ConvertFieldValue returned null for them earlier in the flow.
		ListItemUpdater.SetUserAndDates(item, metadata.AuthorId, metadata.Created, metadata.EditorId, metadata.Modified);
		ListItemUpdater.SetFieldValues(updates.FieldValuesToUpdateAfterAuthorsAndTimeStamps, item);
		if (item.ParentList.EnableModeration && metadata.ModerationStatus.HasValue)
		{
			ListItemUpdater.ApplyModerationStatus(item, metadata.ModerationStatus.Value, metadata.ModerationComment, true);
		}
		ApplyPermissions(item, xml, metadata.IsCurrentVersion);
		return new CreateItemResult
		{
			Id = item.ID,
			Version = item[UIVersionStringField].ToString(),
			UrlRelativeToWeb = item.Url,
			IsCompleted = true
		};
	}

	/// <summary>
	/// Matches each Property element's Name case-insensitively against the mappable fields, takes
	/// the first match and calls the action with the field and the Value text. Properties with no
	/// matching field or no Value are skipped.
	/// </summary>
	private static void ForEachMappedField(ItemMetadata metadata, XmlDocument xml, Action<SPField, string> action)
	{
		IList<SPField> fields = GetMappableFields(metadata);
		XmlElement root = xml.DocumentElement;
		XmlNodeList nodes = (root != null) ? root.SelectNodes("Properties/Property") : null;
		if (nodes == null)
		{
			return;
		}
		foreach (XmlNode node in nodes)
		{
			if (node.Attributes == null)
			{
				return;
			}
			// A new filter per node binds the current name for the FirstOrDefault predicate.
			FieldNameFilter filter = new FieldNameFilter();
			XmlAttribute nameAttribute = node.Attributes["Name"];
			filter.FieldName = (nameAttribute != null) ? nameAttribute.Value : null;
			SPField field = (filter.FieldName != null) ? fields.FirstOrDefault(filter.MatchesFieldName) : null;
			XmlAttribute valueAttribute = node.Attributes["Value"];
			string value = (valueAttribute != null) ? valueAttribute.Value : null;
			if (field != null && value != null)
			{
				action(field, value);
			}
		}
	}

	/// <summary>
	/// Clears all attachments only for the current version of an item in a list that allows
	/// attachments and has some; otherwise the item is left as is.
	/// </summary>
	private static void DeleteExistingAttachments(bool isCurrentVersion, SPListItem item)
	{
		if (!isCurrentVersion)
		{
			return;
		}
		if (!item.ParentList.EnableAttachments)
		{
			return;
		}
		if (item.Attachments.Count <= 0)
		{
			return;
		}
		// Names are copied out first, so deletion never indexes into the collection while it
		// shrinks.
		List<string> attachmentNames = new List<string>();
		for (int index = 0; index < item.Attachments.Count; index++)
		{
			attachmentNames.Add(item.Attachments[index]);
		}
		foreach (string attachmentName in attachmentNames)
		{
			item.Attachments.Delete(attachmentName);
		}
		item.SystemUpdate(false);
	}

	/// <summary>
	/// Rewrites attachment paths inside property values to the item's ID:
	/// .../Lists/Tasks/Attachments/12/a.txt on item 57 becomes
	/// .../Lists/Tasks/Attachments/57/a.txt. Every Property element needs a Value attribute here.
	/// </summary>
	private static void UpdateAttachmentUrls(XmlDocument xml, SPListItem item)
	{
		foreach (XmlNode node in xml.DocumentElement.SelectNodes("Properties/Property"))
		{
			string value = node.Attributes["Value"].Value;
			if (value != null && AttachmentIdPattern.IsMatch(value))
			{
				node.Attributes["Value"].Value = AttachmentIdPattern.Replace(value, item.ID.ToString(CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>
	/// Expects the stream to hold attachment contents back to back, in the order of the Attachment
	/// elements, each exactly Length bytes. Old attachments are deleted first, and nothing is added
	/// for a non-current version or without a stream.
	/// </summary>
	private static void AddAttachments(SPListItem item, XmlDocument xml, bool isCurrentVersion, Stream stream)
	{
		DeleteExistingAttachments(isCurrentVersion, item);
		if (!isCurrentVersion || stream == null || stream == Stream.Null)
		{
			return;
		}
		foreach (XmlNode node in xml.SelectNodes("//Attachments/Attachment"))
		{
			// Length must be an integer, and a short read throws below, so a truncated stream
			// stops the import. The BinaryReader is left undisposed because disposing it would
			// close the shared stream before the next attachment.
			int length = int.Parse(node.Attributes["Length"].Value);
			// ReadBytes reads until it has the length or the stream ends, as a network stream may
			// answer a read with fewer bytes.
			byte[] content = new BinaryReader(stream).ReadBytes(length);
			if (content.Length != length)
			{
				throw new InvalidOperationException("Attachment length mismatch");
			}
			item.Attachments.Add(node.Attributes["Name"].Value, content);
		}
	}

	/// <summary>
	/// Only the current version carries permissions; the whole ItemPermissions element is
	/// deserialized with XmlSerializer and handed to PermissionSynchronizer.
	/// </summary>
	private static void ApplyPermissions(SPListItem item, XmlDocument xml, bool isCurrentVersion)
	{
		if (!isCurrentVersion)
		{
			return;
		}
		XmlNode node = xml.SelectSingleNode("//ItemPermissions");
		if (node == null)
		{
			return;
		}
		using (StringReader reader = new StringReader(node.OuterXml))
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ItemPermissions));
			ItemPermissions permissions = (ItemPermissions)serializer.Deserialize(reader);
			PermissionSynchronizer.SetItemPermissions(item, permissions);
		}
	}

	/// <summary>
	/// A Version ending in .0, such as 3.0, is checked in as major; anything else, such as 3.2, is
	/// checked in as minor. Properties and self-lookups are written before that check-in.
	/// </summary>
	private static CreateItemResult CreateDocument(SPWeb web, ItemMetadata metadata, Stream stream, XmlDocument xml, bool includeValidationMetaInfo)
	{
		string url = metadata.AbsoluteUrl.OriginalString;
		bool isMajorVersion = metadata.Version.EndsWith(".0");
		SPFile existingFile = GetFile(web, url);
		// An existing file gets a fresh checkout: any current checkout is undone first, then the
		// file is checked out again before it is overwritten.
		if (existingFile.Exists)
		{
			if (existingFile.CheckOutStatus != SPFile.SPCheckOutStatus.None)
			{
				existingFile.UndoCheckOut();
			}
			existingFile.CheckOut();
		}
		SPFile file;
		if (includeValidationMetaInfo)
		{
			file = AddFileWithProperties(web, url, metadata, stream, xml);
		}
		else
		{
			file = AddFile(web, url, metadata, stream);
		}
		SPListItem item = file.Item;
		ApplyProperties(xml, item);
		ResolveSelfLookups(xml, item);
		// Checks in only when the file is still checked out after the upload and property writes.
		if (file.CheckOutStatus != SPFile.SPCheckOutStatus.None)
		{
			SPCheckinType checkinType = isMajorVersion ? SPCheckinType.MajorCheckIn : SPCheckinType.MinorCheckIn;
			file.CheckIn(metadata.CheckInComment, checkinType);
		}
		return CompleteDocument(metadata, xml, file);
	}

	private static CreateItemResult ContinueDocument(SPWeb web, ItemMetadata metadata, XmlDocument xml)
	{
		string url = metadata.AbsoluteUrl.OriginalString;
		SPFile file = GetFile(web, url);
		return CompleteDocument(metadata, xml, file);
	}

	/// <summary>
	/// Document counterpart of CompleteListItem, without deferred field values: IsCompleted is
	/// false while padding falls short, otherwise users, dates, moderation and permissions are
	/// stamped.
	/// </summary>
	private static CreateItemResult CompleteDocument(ItemMetadata metadata, XmlDocument xml, SPFile file)
	{
		SPListItem item = file.Item;
		if (item.ParentList.EnableVersioning && !CreateFileVersions(file, metadata))
		{
			return new CreateItemResult
			{
				Id = item.ID,
				Version = file.Item[UIVersionStringField].ToString(),
				UrlRelativeToWeb = file.Url,
				IsCompleted = false
			};
		}
		// The item is read again after padding, so the stamps below use the item as it stands
		// after those check-ins.
		item = file.Item;
		ListItemUpdater.SetUserAndDates(item, metadata.AuthorId, metadata.Created, metadata.EditorId, metadata.Modified);
		if (item.ParentList.EnableModeration && metadata.ModerationStatus.HasValue)
		{
			ListItemUpdater.ApplyModerationStatus(item, metadata.ModerationStatus.Value, metadata.ModerationComment, true);
		}
		ApplyPermissions(item, xml, metadata.IsCurrentVersion);
		return new CreateItemResult
		{
			Id = item.ID,
			Version = item[UIVersionStringField].ToString(),
			UrlRelativeToWeb = file.Url,
			IsCompleted = true
		};
	}

	/// <summary>
	/// Plain upload: overwrites any file at the URL, passes the check-in comment and skips
	/// required-field checks.
	/// </summary>
	private static SPFile AddFile(SPWeb web, string url, ItemMetadata metadata, Stream stream)
	{
		SPFileCollectionAddParameters parameters = new SPFileCollectionAddParameters
		{
			Overwrite = true,
			CheckInComment = metadata.CheckInComment,
			CheckRequiredFields = false
		};
		SPResourcePath path = SPResourcePath.FromDecodedUrl(url);
		SPFile file = web.Files.Add(path, stream, parameters);
		return ResolveAssetFile(web, file);
	}

	/// <summary>
	/// Upload that also sends mapped field values as file properties keyed by GetPropertyName.
	/// Hashtable.Add throws on a repeated key, so two Property elements naming the same field, even
	/// in different case, fail here.
	/// </summary>
	private static SPFile AddFileWithProperties(SPWeb web, string url, ItemMetadata metadata, Stream stream, XmlDocument xml)
	{
		FieldValueMap valueMap = new FieldValueMap();
		valueMap.FieldValues = new Hashtable();
		ForEachMappedField(metadata, xml, new Action<SPField, string>(valueMap.AddFieldValue));
		SPFileCollectionAddParameters parameters = new SPFileCollectionAddParameters
		{
			Properties = valueMap.FieldValues,
			Overwrite = true
		};
		SPResourcePath path = SPResourcePath.FromDecodedUrl(url);
		SPFile file = web.Files.Add(path, stream, parameters);
		file = ResolveAssetFile(web, file);
		// A non-empty comment is put on the current version with an OverwriteCheckIn, which needs
		// a checkout first. A file that was checked out before is checked out again afterwards,
		// leaving its checkout state as it was.
		if (string.IsNullOrEmpty(metadata.CheckInComment))
		{
			return file;
		}
		SPFile.SPCheckOutStatus checkOutStatus = file.CheckOutStatus;
		if (checkOutStatus == SPFile.SPCheckOutStatus.None)
		{
			file.CheckOut();
		}
		file.CheckIn(metadata.CheckInComment, SPCheckinType.OverwriteCheckIn);
		if (checkOutStatus != SPFile.SPCheckOutStatus.None)
		{
			file.CheckOut();
		}
		return file;
	}

	/// <summary>
	/// The `is` checks admit Boolean, Choice, Currency, DateTime, Number and Text fields and types
	/// derived from them; only these are written before the first save or as upload properties.
	/// </summary>
	private static IList<SPField> GetMappableFields(ItemMetadata metadata)
	{
		List<SPField> fields = new List<SPField>();
		foreach (object field in metadata.List.Fields)
		{
			if (field is SPFieldBoolean || field is SPFieldChoice || field is SPFieldCurrency || field is SPFieldDateTime || field is SPFieldNumber || field is SPFieldText)
			{
				fields.Add((SPField)field);
			}
		}
		return fields;
	}

	/// <summary>
	/// Built-in Author, Created, Editor, Modified and Title map to vti_ property names, so Title
	/// gives vti_title; any other field is keyed by its internal name.
	/// </summary>
	private static string GetPropertyName(SPField field)
	{
		Guid id = field.Id;
		if (id == SPBuiltInFieldId.Author)
		{
			return "vti_author";
		}
		if (id == SPBuiltInFieldId.Created)
		{
			return "vti_timecreated";
		}
		if (id == SPBuiltInFieldId.Editor)
		{
			return "vti_modifiedby";
		}
		if (id == SPBuiltInFieldId.Modified)
		{
			return "vti_timelastmodified";
		}
		if (id != SPBuiltInFieldId.Title)
		{
			return field.InternalName;
		}
		return "vti_title";
	}

	/// <summary>
	/// When the upload reports a missing file in a library whose BaseTemplate equals
	/// AssetLibraryTemplateId, queries the newest item (ID descending, one row, all folders) whose
	/// leaf name starts with the file name without extension and whose content type ID starts with
	/// the given prefix. It then searches that item's folder for a file of exactly the same name.
	/// Otherwise, or with no match, the file passed in is returned.
	/// </summary>
	private static SPFile ResolveAssetFile(SPWeb web, SPFile file)
	{
		FileMatcher matcher = new FileMatcher();
		matcher.File = file;
		if (!matcher.File.Exists && matcher.File.InDocumentLibrary)
		{
			SPList list = web.Lists.GetList(matcher.File.ParentFolder.ContainingDocumentLibrary, false);
			if (list != null && (int)list.BaseTemplate == AssetLibraryTemplateId)
			{
				string fileName = Path.GetFileNameWithoutExtension(matcher.File.Name);
				if (fileName == null)
				{
					fileName = string.Empty;
				}
				// SecurityElement.Escape keeps characters such as & or < in the name from breaking
				// the query XML; for clip.mp4 the leaf-name condition is BeginsWith clip.
				string queryText = string.Format("<Where><And><BeginsWith><FieldRef Name=\"FileLeafRef\" /><Value Type=\"File\">{0}</Value></BeginsWith><BeginsWith><FieldRef Name=\"ContentTypeId\" /><Value Type=\"Computed\">0x0120D520A808</Value></BeginsWith></And></Where><OrderBy><FieldRef Name=\"ID\" Ascending=\"FALSE\"/></OrderBy>", SecurityElement.Escape(fileName));
				SPQuery query = new SPQuery
				{
					Query = queryText,
					ViewAttributes = "Scope=\"RecursiveAll\"",
					RowLimit = 1u
				};
				SPListItemCollection items = list.GetItems(query);
				foreach (SPListItem folderItem in items.Cast<SPListItem>())
				{
					// The name predicate is built once and reused; its comparison is ordinal and
					// case-sensitive.
					if (matcher.FileFilter == null)
					{
						matcher.FileFilter = matcher.MatchesFileName;
					}
					SPFile match = folderItem.Folder.Files.Cast<SPFile>().FirstOrDefault(matcher.FileFilter);
					if (match != null)
					{
						matcher.File = match;
						break;
					}
				}
			}
		}
		return matcher.File;
	}

	/// <summary>
	/// Writes every Property element to the item by internal name through ConvertFieldValue, then
	/// saves once with SystemUpdate(false) through the retry wrapper. Unlike ForEachMappedField, it
	/// covers all field types, and each element needs Name and Value attributes and a field of that
	/// internal name.
	/// </summary>
	private static void ApplyProperties(XmlDocument xml, SPListItem item)
	{
		PendingItemSaver saver = new PendingItemSaver();
		saver.Item = item;
		bool isAllDayEvent = IsAllDayEvent(xml);
		SPRegionalSettings regionalSettings = GetRegionalSettings(saver.Item);
		foreach (XmlNode xmlNode in xml.DocumentElement.SelectNodes("Properties/Property"))
		{
			XmlAttributeCollection attributes = (xmlNode != null) ? xmlNode.Attributes : null;
			if (attributes != null)
			{
				string name = xmlNode.Attributes["Name"].Value;
				string value = xmlNode.Attributes["Value"].Value;
				SPField field = saver.Item.Fields.GetFieldByInternalName(name);
				saver.Item[name] = ConvertFieldValue(saver.Item, field, value, isAllDayEvent, regionalSettings);
			}
		}
		SharePointRetry.Run(saver.SaveItem);
	}

	/// <summary>
	/// Picks the stored value in order. EventDate or EndDate of an all-day event is parsed loosely
	/// and converted to UTC. An append-only multi-line field outside a document library gives null,
	/// since GetDeferredFieldValues supplies it later. A DateTime field in the exact UTC pattern is
	/// shifted to the regional time zone and clamped by ListItemUpdater. Anything else is the text
	/// itself, with empty text stored as null.
	/// </summary>
	private static object ConvertFieldValue(SPListItem item, SPField field, string value, bool isAllDayEvent, SPRegionalSettings regionalSettings)
	{
		string internalName = field.InternalName;
		SPFieldMultiLineText multiLineField = field as SPFieldMultiLineText;
		SPFieldDateTime dateTimeField = field as SPFieldDateTime;
		bool isEventDateField = internalName.Equals("EventDate", StringComparison.OrdinalIgnoreCase) || internalName.Equals("EndDate", StringComparison.OrdinalIgnoreCase);
		if (isEventDateField & isAllDayEvent)
		{
			// DateTime.Parse throws on text it cannot read, unlike the TryParseExact path below.
			DateTime eventDate = DateTime.Parse(value, CultureInfo.InvariantCulture);
			return eventDate.ToUniversalTime();
		}
		if (item.ParentList.BaseType != SPBaseType.DocumentLibrary && multiLineField != null && multiLineField.AppendOnly)
		{
			return null;
		}
		if (dateTimeField != null)
		{
			DateTime dateTime;
			// Date text not in the exact pattern falls through and is stored as the raw string.
			if (DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateTime))
			{
				dateTime = dateTime.ToUniversalTime();
				dateTime = regionalSettings.TimeZone.UTCToLocalTime(dateTime);
				dateTime = ListItemUpdater.ClampToSharePointRange(dateTime);
				return dateTime;
			}
		}
		if (!string.IsNullOrEmpty(value))
		{
			return value;
		}
		return null;
	}

	/// <summary>
	/// Collects non-empty values of append-only multi-line fields outside document libraries, keyed
	/// by field name; a repeated name keeps the last value.
	/// </summary>
	private static FieldUpdateSet GetDeferredFieldValues(XmlDocument xml, SPListItem item)
	{
		FieldUpdateSet updates = new FieldUpdateSet();
		foreach (XmlNode node in xml.DocumentElement.SelectNodes("Properties/Property"))
		{
			string name = node.Attributes["Name"].Value;
			string value = node.Attributes["Value"].Value;
			SPFieldMultiLineText multiLineField = item.Fields.GetFieldByInternalName(name) as SPFieldMultiLineText;
			if (item.ParentList.BaseType != SPBaseType.DocumentLibrary && multiLineField != null && multiLineField.AppendOnly && !string.IsNullOrEmpty(value))
			{
				updates.FieldValuesToUpdateAfterAuthorsAndTimeStamps[name] = value;
			}
		}
		return updates;
	}

	/// <summary>
	/// A lookup points at its own list when LookupList is SELF in any case, or a GUID equal to the
	/// parent list's ID; empty or non-GUID text counts as not.
	/// </summary>
	private static bool IsSelfLookup(SPFieldLookup field)
	{
		if (string.IsNullOrEmpty(field.LookupList))
		{
			return false;
		}
		if (field.LookupList.Equals("SELF", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		bool result;
		try
		{
			result = (new Guid(field.LookupList) == field.ParentList.ID);
		}
		catch (FormatException)
		{
			result = false;
		}
		return result;
	}

	/// <summary>
	/// For self-lookup fields whose Property value contains -2;#, every -2 in the value is replaced
	/// by the item's ID, so -2;#Parent on item 57 becomes 57;#Parent. One SystemUpdate saves all
	/// such changes, and only when at least one was made.
	/// </summary>
	private static void ResolveSelfLookups(XmlDocument xml, SPListItem item)
	{
		ItemSystemUpdater updater = new ItemSystemUpdater();
		updater.Item = item;
		bool updated = false;
		foreach (SPFieldLookup field in updater.Item.Fields.OfType<SPFieldLookup>().Where(IsSelfLookup))
		{
			XmlNode propertyNode = xml.DocumentElement.SelectSingleNode(string.Format("Properties/Property[@Name='{0}']", field.InternalName));
			if (propertyNode != null)
			{
				string value = propertyNode.Attributes["Value"].Value;
				if (value.Contains("-2;#"))
				{
					updated = true;
					updater.Item[field.InternalName] = value.Replace("-2", updater.Item.ID.ToString(CultureInfo.InvariantCulture));
				}
			}
		}
		if (updated)
		{
			SharePointRetry.Run(updater.SystemUpdateItem);
		}
	}

	/// <summary>
	/// Calls Update until the newest version's major number, taken as VersionId / 512 (1024 gives
	/// 2), reaches the major part of Version, then deletes the versions stepped through. If each
	/// Update adds one major, an item at 512 with Version 3.0 records 512 and 1024, stops at 1536,
	/// deletes both and returns true. With continuation on, at most MaxPendingVersions steps run
	/// per call, and false asks the caller to resume.
	/// </summary>
	private static bool CreateListItemVersions(SPListItem item, ItemMetadata metadata)
	{
		VersionLookup lookup = new VersionLookup();
		lookup.Item = item;
		int targetMajor = int.Parse(metadata.Version.Split(new char[]
		{
			'.'
		})[0]);
		List<int> versionIds = new List<int>();
		// An item with no versions counts as done.
		SPListItemVersion version = SharePointRetry.Run(lookup.GetFirstVersion);
		if (version == null)
		{
			return true;
		}
		while (version.VersionId / 512 < targetMajor)
		{
			if (versionIds.Count >= MaxPendingVersions && metadata.SupportItemCreationContinuation)
			{
				break;
			}
			versionIds.Add(version.VersionId);
			lookup.Item.Update();
			// The item is reloaded before Versions[0] is read, so the version added by Update is
			// seen.
			version = SharePointRetry.Run(lookup.ReloadFirstVersion);
		}
		// The recorded versions are deleted even when the cap stopped the loop early.
		foreach (int versionId in versionIds)
		{
			VersionDeleter deleter = new VersionDeleter
			{
				VersionLookup = lookup,
				VersionId = versionId
			};
			SharePointRetry.Run(deleter.DeleteVersion);
		}
		return version.VersionId / 512 >= targetMajor;
	}

	/// <summary>
	/// Pads a file's history to the Version string's major.minor. Each major is added by checkout
	/// and major check-in, with approval under moderation and the comment only on the last step
	/// when the target minor is 0; with minor versions on, minor check-ins follow, the comment on
	/// the last. The result compares major, then minor: for target 3.2, 4.0 and 3.2 give true, 3.1
	/// and 2.5 false.
	/// </summary>
	private static bool CreateFileVersions(SPFile file, ItemMetadata metadata)
	{
		MinorVersionMatcher matcher = new MinorVersionMatcher();
		matcher.File = file;
		string[] versionParts = metadata.Version.Split(new char[]
		{
			'.'
		});
		int majorVersion = int.Parse(versionParts[0]);
		// Version must have a minor part; 3 alone throws here.
		int minorVersion = int.Parse(versionParts[1]);
		List<int> versionIds = new List<int>();
		while (matcher.File.MajorVersion < majorVersion)
		{
			if (versionIds.Count >= MaxPendingVersions && metadata.SupportItemCreationContinuation)
			{
				break;
			}
			versionIds.Add(matcher.File.UIVersion);
			matcher.File.CheckOut();
			string majorComment = (matcher.File.MajorVersion == majorVersion - 1 && minorVersion == 0) ? metadata.CheckInComment : null;
			matcher.File.CheckIn(majorComment, SPCheckinType.MajorCheckIn);
			if (matcher.File.Item.ParentList.EnableModeration)
			{
				matcher.File.Approve(metadata.ModerationComment);
			}
		}
		if (matcher.File.Item.ParentList.EnableMinorVersions)
		{
			// From a published x.0 with a minor target, the current version ID is recorded, one
			// more major is checked in and approved under moderation, the recorded version is
			// deleted and the file is unpublished. If the resulting minor already equals the
			// target, a non-empty comment is put on with an OverwriteCheckIn.
			if (matcher.File.MinorVersion == 0 && minorVersion > 0)
			{
				int publishedVersion = matcher.File.UIVersion;
				matcher.File.CheckOut();
				matcher.File.CheckIn(null, SPCheckinType.MajorCheckIn);
				if (matcher.File.Item.ParentList.EnableModeration)
				{
					matcher.File.Approve(null);
				}
				matcher.File.Versions.DeleteByID(publishedVersion);
				matcher.File.UnPublish(string.Empty);
				if (!string.IsNullOrEmpty(metadata.CheckInComment) && minorVersion == matcher.File.MinorVersion)
				{
					matcher.File.CheckOut();
					matcher.File.CheckIn(metadata.CheckInComment, SPCheckinType.OverwriteCheckIn);
				}
			}
			// Each recorded ID is the version being stepped from, so it is a deletion candidate
			// below.
			while (matcher.File.MinorVersion < minorVersion)
			{
				versionIds.Add(matcher.File.UIVersion);
				matcher.File.CheckOut();
				string minorComment = (matcher.File.MinorVersion == minorVersion - 1) ? metadata.CheckInComment : null;
				matcher.File.CheckIn(minorComment, SPCheckinType.MinorCheckIn);
			}
		}
		// Of the recorded versions, only the current major with minor 0 is kept: at major 3, 1536
		// stays, while 1537 and 1024 are deleted. A version already gone throws
		// FileNotFoundException, which is ignored.
		if (matcher.VersionMatch == null)
		{
			matcher.VersionMatch = matcher.IsNotCurrentMajorVersion;
		}
		foreach (int versionId in versionIds.Where(matcher.VersionMatch))
		{
			try
			{
				matcher.File.Versions.DeleteByID(versionId);
			}
			catch (FileNotFoundException)
			{
			}
		}
		if (matcher.File.MajorVersion > majorVersion)
		{
			return true;
		}
		if (matcher.File.MajorVersion != majorVersion)
		{
			return false;
		}
		return matcher.File.MinorVersion >= minorVersion;
	}

	/// <summary>
	/// True only when a fAllDayEvent property exists with the exact value 1; a missing root,
	/// element or attributes gives false.
	/// </summary>
	private static bool IsAllDayEvent(XmlDocument xml)
	{
		XmlElement root = (xml != null) ? xml.DocumentElement : null;
		if (root == null)
		{
			return false;
		}
		XmlNode node = root.SelectSingleNode("Properties/Property[@Name='fAllDayEvent']");
		if (node == null || node.Attributes == null)
		{
			return false;
		}
		return node.Attributes["Value"].Value.Equals("1", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Prefers the user's own regional settings and falls back to the web's when the user has none.
	/// </summary>
	private static SPRegionalSettings GetRegionalSettings(SPListItem item)
	{
		return item.Web.CurrentUser.RegionalSettings ?? item.Web.RegionalSettings;
	}

	/// <summary>
	/// Compared with the library's BaseTemplate in ResolveAssetFile.
	/// </summary>
	private const int AssetLibraryTemplateId = 851;

	/// <summary>
	/// Per-call cap on padding steps, applied only when SupportItemCreationContinuation is true.
	/// </summary>
	private const int MaxPendingVersions = 100;

	/// <summary>
	/// Field read for the version string in every CreateItemResult.
	/// </summary>
	private const string UIVersionStringField = "_UIVersionString";

	/// <summary>
	/// The lookarounds keep the path out of the match, so only the digits after
	/// /Lists/&lt;name&gt;/Attachments/ and before the next slash are replaced.
	/// </summary>
	private static readonly Regex AttachmentIdPattern = new Regex("(?<=/Lists/.*?/Attachments/)\\d+(?=/)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Values read once by ParseMetadata and passed unchanged through every creation and completion
	/// step.
	/// </summary>
	private sealed class ItemMetadata
	{
		public DateTime Created { get; set; }

		public DateTime Modified { get; set; }

		public bool IsCurrentVersion { get; set; }

		public int AuthorId { get; set; }

		public int EditorId { get; set; }

		public SPList List { get; set; }

		public Uri AbsoluteUrl { get; set; }

		public string Version { get; set; }

		public bool IsFolder { get; set; }

		/// <summary>
		/// -1 means no item to reuse.
		/// </summary>
		public int ListItemId { get; set; }

		public string ModerationComment { get; set; }

		public string CheckInComment { get; set; }

		/// <summary>
		/// Null when the list isn't moderated or the value didn't parse.
		/// </summary>
		public SPModerationStatusType? ModerationStatus { get; set; }

		public bool SupportItemCreationContinuation { get; set; }
	}

	/// <summary>
	/// Deferred values for CompleteListItem; the dictionary starts empty, so adding needs no null
	/// check.
	/// </summary>
	private sealed class FieldUpdateSet
	{
		internal IDictionary<string, string> FieldValuesToUpdateAfterAuthorsAndTimeStamps { get; private set; }

		internal FieldUpdateSet()
		{
			this.FieldValuesToUpdateAfterAuthorsAndTimeStamps = new Dictionary<string, string>();
		}
	}

	/// <summary>
	/// Shared by CreateListItem and ItemFieldWriter; LoadItem and CommitItem go to
	/// SharePointRetry.Run and read Metadata and Item at call time.
	/// </summary>
	private sealed class ItemCreationState
	{
		internal SPListItem LoadItem()
		{
			return this.Metadata.List.GetItemById(this.Metadata.ListItemId);
		}

		internal void CommitItem()
		{
			this.Item.SystemUpdate(false);
		}

		public ItemMetadata Metadata;

		public SPListItem Item;
	}

	/// <summary>
	/// Action for ForEachMappedField that writes converted values into the item being created;
	/// IsAllDayEvent and RegionalSettings must be set before the loop.
	/// </summary>
	private sealed class ItemFieldWriter
	{
		internal void WriteFieldValue(SPField field, string value)
		{
			this.Context.Item[field.InternalName] = ConvertFieldValue(this.Context.Item, field, value, this.IsAllDayEvent, this.RegionalSettings);
		}

		public bool IsAllDayEvent;

		public SPRegionalSettings RegionalSettings;

		public ItemCreationState Context;
	}

	/// <summary>
	/// Resume lookup for list items, calling GetItemById with ListItemId as is.
	/// </summary>
	private sealed class ItemLookupContext
	{
		internal SPListItem GetItem()
		{
			return this.Metadata.List.GetItemById(this.Metadata.ListItemId);
		}

		public ItemMetadata Metadata;
	}

	/// <summary>
	/// Predicate comparing internal names case-insensitively with FieldName.
	/// </summary>
	private sealed class FieldNameFilter
	{
		internal bool MatchesFieldName(SPField field)
		{
			return field.InternalName.Equals(this.FieldName, StringComparison.OrdinalIgnoreCase);
		}

		public string FieldName;
	}

	/// <summary>
	/// Collects upload properties for AddFileWithProperties.
	/// </summary>
	private sealed class FieldValueMap
	{
		internal void AddFieldValue(SPField field, string value)
		{
			this.FieldValues.Add(GetPropertyName(field), value);
		}

		public Hashtable FieldValues;
	}

	/// <summary>
	/// File starts as the uploaded file and is replaced by a match; the cached predicate compares
	/// against File's name at call time, before any replacement.
	/// </summary>
	private sealed class FileMatcher
	{
		internal bool MatchesFileName(SPFile file)
		{
			return file.Name.Equals(this.File.Name);
		}

		public SPFile File;

		public Func<SPFile, bool> FileFilter;
	}

	/// <summary>
	/// Retry target that saves the item without adding a version.
	/// </summary>
	private sealed class PendingItemSaver
	{
		internal void SaveItem()
		{
			this.Item.SystemUpdate(false);
		}

		public SPListItem Item;
	}

	/// <summary>
	/// Retry target for ResolveSelfLookups, saving without adding a version.
	/// </summary>
	private sealed class ItemSystemUpdater
	{
		internal void SystemUpdateItem()
		{
			this.Item.SystemUpdate(false);
		}

		public SPListItem Item;
	}

	/// <summary>
	/// CreateListItemVersions treats Versions[0] as the newest version; ReloadFirstVersion replaces
	/// Item with a fresh copy that VersionDeleter also uses.
	/// </summary>
	private sealed class VersionLookup
	{
		internal SPListItemVersion GetFirstVersion()
		{
			if (this.Item.Versions.Count <= 0)
			{
				return null;
			}
			return this.Item.Versions[0];
		}

		internal SPListItemVersion ReloadFirstVersion()
		{
			this.Item = this.Item.ParentList.GetItemById(this.Item.ID);
			return this.Item.Versions[0];
		}

		public SPListItem Item;
	}

	/// <summary>
	/// Deletes one version by ID from the item held in the shared VersionLookup, so it acts on the
	/// last reloaded copy; a null lookup result is skipped.
	/// </summary>
	private sealed class VersionDeleter
	{
		internal void DeleteVersion()
		{
			SPListItemVersion version = this.VersionLookup.Item.Versions.GetVersionFromID(this.VersionId);
			if (version != null)
			{
				version.Delete();
			}
		}

		public int VersionId;

		public VersionLookup VersionLookup;
	}

	/// <summary>
	/// Cleanup predicate for CreateFileVersions, reading File's major version at call time.
	/// </summary>
	private sealed class MinorVersionMatcher
	{
		internal bool IsNotCurrentMajorVersion(int versionId)
		{
			return versionId / 512 != this.File.MajorVersion || versionId % 512 != 0;
		}

		public SPFile File;

		public Func<int, bool> VersionMatch;
	}
}
