// Stands in for SharePoint's list items and their versions (Microsoft.SharePoint: SPListItem, SPListItemVersion,
// attachments, moderation, lookup and user values). Items hold local times in the web's regional time zone; version ids
// are major * 512 + minor ("2.1"), Versions[0] is the current version. Update stamps Editor and Modified (unless they
// were set on this instance) and, on a versioned list, adds a version (not for a change of approval status alone);
// SystemUpdate(false), UpdateOverwriteVersion and the non-public UpdateInternal save over the current version; a checked-out
// file's saves wait for its check-in.
// Farm file, inside <List>:
//  <Item Id Folder="(list-relative folder)" Name="(file or folder name)" Type="Folder" CheckedOutBy="login" Unique>
//   <Version Label="1.0" Comment Content="(file text)"> <Value Name="(internal name)">text (users by login)</Value> </Version>
//   (no Version children: the Item's own Label, Comment, Content and Value children make its one version)
//   <Attachment Name="a.txt">text</Attachment> <RoleAssignment .../> </Item>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPModerationStatusType { Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4 }

    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
    }

    /// <summary>One stored item (and its file in a library): current values, versions, attachments, permissions.</summary>
    internal sealed class ItemData
    {
        public int Id;
        public bool IsLibrary;
        public Dictionary<string, object> Values;
        public List<VersionData> Versions = new List<VersionData>();
        public Dictionary<string, byte[]> Attachments = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public Acl Acl = new Acl();
        public byte[] Content = new byte[0];
        public string CheckedOutBy;
        public bool PendingPublish;
        public int DocStore;
        public Hashtable Properties = new Hashtable();
        public VersionData Current => Versions[Versions.Count - 1];
        public string Path => (string)Values["FileRef"];
        public string Dir => (string)Values["FileDirRef"];
        public bool IsFolder => Convert.ToInt32(Values["FSObjType"]) == 1;
        public bool IsFile => IsLibrary && !IsFolder;
        public static Dictionary<string, object> Copy(Dictionary<string, object> values) => new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        public static string Label(int id) => id / 512 + "." + id % 512;

        public static void Number(Dictionary<string, object> values, int id)
        {
            values["_UIVersion"] = id;
            values["_UIVersionString"] = Label(id);
        }

        /// <summary>Adds the version, or puts it in place of the current one.</summary>
        public void Keep(VersionData version, bool overwrite)
        {
            if (overwrite) Versions[Versions.Count - 1] = version;
            else Versions.Add(version);
        }
    }

    internal sealed class VersionData
    {
        public int Id;
        public Dictionary<string, object> Values;
        public byte[] Content;
        public string Comment;
        public int DocStore;
    }

    public partial class SPList
    {
        internal object Normalize(string name, object value)
        {
            var field = Fields.Find(name);
            return field == null ? value : field.Normalize(value);
        }

        /// <summary>The version after id: a minor one for a library's file when the list keeps minor versions, else the next major.</summary>
        internal int NextVersion(int id, bool file) => file && EnableMinorVersions ? id + 1 : (id / 512 + 1) * 512;

        internal Dictionary<string, object> NewValues(int id, string dir, string leaf, bool folder)
        {
            leaf = leaf ?? (id == 0 ? null : id + "_.000");
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ID"] = id, ["FileDirRef"] = dir, ["FileLeafRef"] = leaf, ["FileRef"] = dir + "/" + leaf, ["FSObjType"] = folder ? 1 : 0,
                ["ContentTypeId"] = folder ? "0x0120" : ContentTypes.First().Id.ToString()
            };
        }

        /// <summary>Loads an item of the farm file (or one with the given values) with its versions.</summary>
        internal void Load(int id, XElement e, Dictionary<string, object> values)
        {
            var d = new ItemData { Id = id, IsLibrary = this is SPDocumentLibrary };
            lastId = Math.Max(lastId, id);
            string dir = e?.Attribute("Folder") == null ? RootPath : RootPath + "/" + X.S(e, "Folder");
            var versions = e == null ? new List<XElement> { new XElement("Version") } : e.Elements("Version").DefaultIfEmpty(e).ToList();
            foreach (var v in versions)
            {
                var vals = NewValues(id, dir, X.S(e ?? v, "Name"), e != null && X.S(e, "Type") == "Folder");
                foreach (var pair in values ?? new Dictionary<string, object>()) vals[pair.Key] = pair.Value;
                foreach (var x in v.Elements("Value")) vals[Fields.Find(X.S(x, "Name"))?.InternalName ?? X.S(x, "Name")] = Normalize(X.S(x, "Name"), x.Value);
                if (!vals.ContainsKey("Author")) vals["Author"] = Normalize("Author", ParentWeb.Site.WebApplication.Farm.CurrentUserLogin);
                if (!vals.ContainsKey("Editor")) vals["Editor"] = vals["Author"];
                if (!vals.ContainsKey("Created")) vals["Created"] = ParentWeb.Now;
                if (!vals.ContainsKey("Modified")) vals["Modified"] = vals["Created"];
                if (EnableModeration && !vals.ContainsKey("_ModerationStatus")) vals["_ModerationStatus"] = 0;
                string label = X.S(v, "Label");
                int vid = label != null ? int.Parse(label.Split('.')[0]) * 512 + int.Parse(label.Split('.')[1])
                    : d.Versions.Count == 0 ? NextVersion(0, d.IsLibrary) : NextVersion(d.Current.Id, false);
                ItemData.Number(vals, vid);
                if (!EnableVersioning) d.Versions.Clear();
                d.Versions.Add(new VersionData { Id = vid, Values = vals, Content = Encoding.UTF8.GetBytes(X.S(v, "Content") ?? ""), Comment = X.S(v, "Comment") ?? "", DocStore = ++d.DocStore });
            }
            d.Values = ItemData.Copy(d.Current.Values);
            d.Content = d.Current.Content;
            if (e != null)
            {
                foreach (var a in e.Elements("Attachment")) d.Attachments[X.S(a, "Name")] = Encoding.UTF8.GetBytes(a.Value);
                d.Acl = LoadAcl(ParentWeb.Site, e, false);
                d.CheckedOutBy = X.S(e, "CheckedOutBy");
            }
            data.Add(d);
        }
    }

    public partial class SPListItem : SPSecurableObject
    {
        internal readonly SPList list;
        internal ItemData data;
        internal readonly Dictionary<string, object> v;
        internal readonly HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase), touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, byte[]> att;
        internal byte[] pendingContent;
        internal string pendingComment;

        internal SPListItem(SPList list, ItemData d)
        {
            this.list = list;
            data = d;
            v = ItemData.Copy(d.Values);
            att = new Dictionary<string, byte[]>(d.Attachments, StringComparer.OrdinalIgnoreCase);
            acl = d.Acl;
        }

        internal SPListItem(SPList list, string dir, string leaf, bool folder)
        {
            this.list = list;
            v = list.NewValues(0, dir, leaf, folder);
            att = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The item's folder, which inherits from its own folder in turn, or else the list.</summary>
        internal override SPSecurableObject ParentSecurable => (SPSecurableObject)new SPFolder(Web, (string)v["FileDirRef"]).Item ?? list;
        public int ID => data?.Id ?? 0;
        public SPList ParentList => list;
        public SPWeb Web => list.ParentWeb;
        public SPFieldCollection Fields => list.Fields;
        public string Title => Convert.ToString(this["Title"]);
        public string Name => (string)v["FileLeafRef"];
        public string DisplayName => data != null && data.IsFile ? System.IO.Path.GetFileNameWithoutExtension(Name) : string.IsNullOrEmpty(Title) ? Name : Title;
        public string Url => Web.WebRelative((string)v["FileRef"]);
        public SPFileSystemObjectType FileSystemObjectType => Convert.ToInt32(v["FSObjType"]) == 1 ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File;
        public SPFile File => data != null && data.IsFile ? new SPFile(Web, list, data, data.Path) : null;
        public SPFolder Folder => data != null && data.IsFolder ? new SPFolder(Web, data.Path) : null;
        public SPAttachmentCollection Attachments => new SPAttachmentCollection(this);
        public SPListItemVersionCollection Versions => new SPListItemVersionCollection(this);
        public SPModerationInformation ModerationInformation => list.EnableModeration ? new SPModerationInformation(this) : null;

        public string IconOverlay
        {
            get => (string)this["IconOverlay"];
            set => this["IconOverlay"] = value;
        }

        internal string Key(string name) => list.Fields.Find(name)?.InternalName ?? name;

        internal object Raw(string name) => v.TryGetValue(Key(name), out object o) ? o : null;

        /// <summary>A field's value by internal or display name; other names are the item's own properties.</summary>
        public object this[string name]
        {
            // A name that is neither a field's internal nor its display name reads as null here,
            // and setting it stores it on the item, unlike SharePoint, which throws
            // ArgumentException for a field that does not exist.
            get => Raw(name);
            set
            {
                string key = Key(name);
                v[key] = list.Normalize(key, value);
                set.Add(key);
                touched.Add(key);
            }
        }

        public object this[Guid fieldId]
        {
            get => this[list.Fields[fieldId].InternalName];
            set => this[list.Fields[fieldId].InternalName] = value;
        }

        public void Update() => Save(true, true);

        public void SystemUpdate(bool incrementListItemVersion) => Save(false, incrementListItemVersion);

        public void UpdateOverwriteVersion() => Save(true, false);

        /// <summary>The internal save that callers reach by reflection: the values as set, over the current version. An append-only
        /// field's text belongs to the save that appended it: this save keeps none that was not set on this instance (callers write it back).</summary>
        void UpdateInternal(bool system, bool preserveVersion, Guid newId, bool migration, bool publish, bool noVersion, bool checkOut, bool keepStatus, bool suppressEvents)
        {
            foreach (var f in Fields.OfType<SPFieldMultiLineText>().Where(f => f.AppendOnly && !touched.Contains(f.InternalName))) v[f.InternalName] = null;
            Save(false, false);
        }

        internal void Save(bool stamp, bool newVersion)
        {
            var web = Web;
            var now = web.Now;
            int user = web.CurrentUser.ID;
            lock (list.data)
            {
                bool isNew = data == null;
                bool moderationOnly = !isNew && set.Count > 0 && set.All(k => k.StartsWith("_Moderation", StringComparison.OrdinalIgnoreCase));
                if (isNew)
                {
                    if (v["FileLeafRef"] != null && list.data.Any(d => string.Equals(d.Path, (string)v["FileRef"], StringComparison.OrdinalIgnoreCase)))
                        throw new SPException("An item exists at " + v["FileRef"]);
                    data = new ItemData { Id = ++list.lastId, IsLibrary = list is SPDocumentLibrary, Acl = acl, Content = pendingContent ?? new byte[0] };
                    v["ID"] = data.Id;
                    if (v["FileLeafRef"] == null) v["FileLeafRef"] = data.Id + "_.000";
                    v["FileRef"] = v["FileDirRef"] + "/" + v["FileLeafRef"];
                    if (!set.Contains("Author")) this["Author"] = user;
                    if (!set.Contains("Created")) this["Created"] = now;
                    list.data.Add(data);
                }
                if (stamp || isNew)
                {
                    if (!set.Contains("Editor")) this["Editor"] = user;
                    if (!set.Contains("Modified")) this["Modified"] = now;
                    if (list.EnableModeration && !set.Contains("_ModerationStatus") && !moderationOnly) v["_ModerationStatus"] = (int)SPModerationStatusType.Pending;
                }
                if (!isNew && data.IsFile && data.CheckedOutBy != null)
                {
                    // A checked-out file's changes wait for its check-in.
                    data.Values = ItemData.Copy(v);
                    set.Clear();
                    return;
                }
                var current = isNew ? null : data.Current;
                int id = current == null ? list.NextVersion(0, data.IsLibrary) : newVersion && list.EnableVersioning && !moderationOnly ? list.NextVersion(current.Id, data.IsLibrary) : current.Id;
                ItemData.Number(v, id);
                data.Values = ItemData.Copy(v);
                data.Attachments = new Dictionary<string, byte[]>(att, StringComparer.OrdinalIgnoreCase);
                bool overwrite = current != null && current.Id == id;
                var version = new VersionData { Id = id, Values = ItemData.Copy(v), Content = overwrite ? current.Content : data.Content, Comment = overwrite ? current.Comment : pendingComment ?? "", DocStore = overwrite ? current.DocStore : ++data.DocStore };
                data.Keep(version, overwrite);
                set.Clear();
                web.Site.LastContentModifiedDate = DateTime.UtcNow;
            }
        }
    }

    public partial class SPListItemCollection : SPBaseCollection<SPListItem>
    {
        readonly SPList list;
        internal SPListItemCollection(SPList list, IEnumerable<ItemData> data) : this(list, data.Select(d => new SPListItem(list, d))) { }
        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items) : base(items.ToList()) { this.list = list; }

        /// <summary>A new item (saved by its first update) in the folder; a folder takes the leaf name, an item is named by its id.</summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            string dir = list.ParentWeb.PathOf(folderUrl ?? list.RootPath);
            if (!new SPFolder(list.ParentWeb, dir).Exists || !SPSite.Under(dir, list.RootPath)) throw new SPException("The folder " + dir + " does not exist in the list " + list.Title);
            bool folder = underlyingObjectType == SPFileSystemObjectType.Folder;
            // This stub does not check for a document library, unlike SharePoint, which throws
            // SPException there and asks for SPFileCollection.Add instead.
            return new SPListItem(list, dir, folder ? leafName : null, folder);
        }

        public SPListItem Add(SPResourcePath folderPath, SPFileSystemObjectType underlyingObjectType, SPResourcePath leafName) => Add(folderPath.DecodedUrl, underlyingObjectType, leafName?.DecodedUrl);
    }

    public partial class SPListItemVersion
    {
        readonly SPListItem item;
        internal readonly VersionData d;
        internal SPListItemVersion(SPListItem item, VersionData d) { this.item = item; this.d = d; }
        public int VersionId => d.Id;
        public string VersionLabel => ItemData.Label(d.Id);
        public bool IsCurrentVersion => item.data.Current == d;
        /// <summary>When the version was saved (its Modified value), in UTC.</summary>
        public DateTime Created => d.Values.TryGetValue("Modified", out object m) && m is DateTime t ? item.Web.RegionalSettings.TimeZone.LocalTimeToUTC(t) : DateTime.MinValue;
        public SPFieldUserValue CreatedBy => d.Values.TryGetValue("Editor", out object e) && e is string s && s.Length > 0 ? new SPFieldUserValue(item.Web, s) : null;
        public SPFieldCollection Fields => item.Fields;
        public object this[string fieldName] => d.Values.TryGetValue(item.Key(fieldName), out object o) ? o : null;
        public SPListItem ListItem => item;
        public string Url => item.data.IsFile ? "_vti_history/" + d.Id + "/" + item.Url : item.Web.WebRelative(item.list.RootPath) + "/DispForm.aspx?ID=" + item.ID + "&VersionNo=" + d.Id;

        public void Delete()
        {
            if (IsCurrentVersion) throw new SPException("The current version cannot be deleted.");
            item.data.Versions.Remove(d);
        }
    }

    public partial class SPListItemVersionCollection : SPBaseCollection<SPListItemVersion>
    {
        internal SPListItemVersionCollection(SPListItem item) : base(() => item.data == null ? new List<SPListItemVersion>() : Enumerable.Reverse(item.data.Versions).Select(d => new SPListItemVersion(item, d)).ToList()) { }
        public SPListItemVersion this[int index] => All[index];
        public SPListItemVersion GetVersionFromID(int versionId) => this.FirstOrDefault(x => x.VersionId == versionId);
        public SPListItemVersion GetVersionFromLabel(string versionLabel) => this.FirstOrDefault(x => x.VersionLabel == versionLabel);
    }

    public partial class SPModerationInformation
    {
        readonly SPListItem item;
        internal SPModerationInformation(SPListItem item) { this.item = item; }

        public SPModerationStatusType Status
        {
            get => (SPModerationStatusType)Convert.ToInt32(item["_ModerationStatus"] ?? 0);
            set => item["_ModerationStatus"] = (int)value;
        }

        public string Comment
        {
            get => (string)item["_ModerationComments"];
            set => item["_ModerationComments"] = value;
        }
    }

    /// <summary>The item's attachments; additions and deletions are saved with the item.</summary>
    public partial class SPAttachmentCollection : SPBaseCollection<string>
    {
        readonly SPListItem item;
        internal SPAttachmentCollection(SPListItem item) : base(() => item.att.Keys.ToList()) { this.item = item; }
        public string this[int index] => All[index];

        public void Add(string leafName, byte[] data)
        {
            if (!item.list.EnableAttachments) throw new SPException("Attachments are disabled on " + item.list.Title);
            if (item.att.ContainsKey(leafName)) throw new SPException("The attachment " + leafName + " exists.");
            item.att[leafName] = data;
            item.set.Add("Attachments");
        }

        public void Delete(string leafName)
        {
            if (!item.att.Remove(leafName)) throw new SPException("There is no attachment " + leafName);
            item.set.Add("Attachments");
        }
    }

    public partial class SPFieldLookupValue
    {
        /// <summary>Parses "id;#text".</summary>
        public SPFieldLookupValue(string fieldValue)
        {
            int i = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            LookupId = int.Parse(i < 0 ? fieldValue : fieldValue.Substring(0, i));
            LookupValue = i < 0 ? "" : fieldValue.Substring(i + 2);
        }

        public int LookupId { get; set; }
        public string LookupValue { get; set; }
        public override string ToString() => LookupId + ";#" + LookupValue;
    }

    public partial class SPFieldUserValue : SPFieldLookupValue
    {
        readonly SPWeb web;
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { this.web = web; }
        /// <summary>The site collection's user of the value's id; null when there is none.</summary>
        public SPUser User => web.Site.users.FirstOrDefault(u => u.ID == LookupId);
    }
}
