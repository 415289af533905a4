// Stands in for SharePoint's files and folders (Microsoft.SharePoint: SPFile, SPFileVersion, SPFolder, SPFileCollection).
// A file is the item of a document library; its versions are the item's. Check-in, approval and unpublishing number
// them as SharePoint does: a minor check-in adds 0.1; a major check-in gives the next major, except with approval and
// minor versions on, where it stays a pending minor version until approved; unpublishing turns M.0 into (M-1).n+1;
// an overwrite check-in keeps the number; without versioning the file keeps 1.0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.SharePoint
{
    public enum SPCheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public enum SPTemplateFileType { StandardPage = 0, WikiPage = 1, FormPage = 2 }

    public partial class SPResourcePath
    {
        public string DecodedUrl { get; private set; }
        public static SPResourcePath FromDecodedUrl(string decodedUrl) => new SPResourcePath { DecodedUrl = decodedUrl };
    }

    public partial class SPFileCollectionAddParameters
    {
        public bool Overwrite { get; set; }
        public string CheckInComment { get; set; }
        public bool CheckRequiredFields { get; set; }
        public Hashtable Properties { get; set; }
    }

    public partial class SPFile
    {
        public enum SPCheckOutStatus { None, Online, Offline, LongTerm, ShortTerm, LongTermOffline }

        readonly SPWeb web;
        readonly SPList list;
        internal readonly ItemData d;
        readonly string path;

        internal SPFile(SPWeb web, SPList list, ItemData d, string path) { this.web = web; this.list = list; this.d = d; this.path = path; }

        public bool Exists => d != null && list.data.Contains(d);
        public string Name => path.Substring(path.LastIndexOf('/') + 1);
        public string Url => web.WebRelative(path);
        public bool InDocumentLibrary => list is SPDocumentLibrary;
        public SPFolder ParentFolder => new SPFolder(web, path.Substring(0, path.LastIndexOf('/')));
        public SPListItem Item => Exists ? new SPListItem(list, d) : null;
        public SPCheckOutStatus CheckOutStatus => d?.CheckedOutBy == null ? SPCheckOutStatus.None : SPCheckOutStatus.Online;
        public int UIVersion => d.Current.Id;
        public string UIVersionLabel => ItemData.Label(UIVersion);
        public int MajorVersion => UIVersion / 512;
        public int MinorVersion => UIVersion % 512;
        public string CheckInComment => d.Current.Comment;
        public SPFileVersionCollection Versions => new SPFileVersionCollection(this);

        public Hashtable Properties
        {
            get
            {
                var properties = (Hashtable)d.Properties.Clone();
                properties["vti_filesize"] = d.Current.Content.Length;
                properties["vti_docstoreversion"] = d.Current.DocStore;
                return properties;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so writing to it changes the saved version's content;
        /// SharePoint's OpenBinary reads a new array from the store on each call.
        /// </summary>
        public byte[] OpenBinary() => d.Current.Content;

        public void CheckOut()
        {
            if (d.CheckedOutBy != null) throw new SPException("The file " + path + " is checked out to " + d.CheckedOutBy);
            d.CheckedOutBy = web.CurrentUser.LoginName;
        }

        public void UndoCheckOut()
        {
            if (d.CheckedOutBy == null) throw new SPException("The file " + path + " is not checked out.");
            d.CheckedOutBy = null;
            d.Content = d.Current.Content;
            d.Values = ItemData.Copy(d.Current.Values);
        }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (d.CheckedOutBy == null) throw new SPException("The file " + path + " is not checked out.");
            int current = UIVersion;
            bool minors = list.EnableMinorVersions, moderation = list.EnableModeration;
            d.CheckedOutBy = null;
            d.PendingPublish = false;
            if (checkinType == SPCheckinType.OverwriteCheckIn) Save(current, comment, null);
            else if (checkinType == SPCheckinType.MinorCheckIn && minors) Save(current + 1, comment, SPModerationStatusType.Draft);
            else if (moderation && minors)
            {
                d.PendingPublish = true;
                Save(current + 1, comment, SPModerationStatusType.Pending);
            }
            else Save((current / 512 + 1) * 512, comment, moderation ? SPModerationStatusType.Pending : SPModerationStatusType.Approved);
        }

        /// <summary>Approves the current version; a version pending publication becomes the next major version.</summary>
        public void Approve(string comment)
        {
            if (!list.EnableModeration) throw new SPException("Content approval is not enabled on " + list.Title);
            if (d.PendingPublish) Renumber((MajorVersion + 1) * 512);
            d.PendingPublish = false;
            SetCurrent("_ModerationStatus", (int)SPModerationStatusType.Approved);
            SetCurrent("_ModerationComments", comment);
        }

        /// <summary>Turns the published major version M.0 back into a minor one, after the latest earlier version of major M-1.</summary>
        public void UnPublish(string comment)
        {
            if (!list.EnableMinorVersions || MinorVersion != 0 || MajorVersion == 0) throw new SPException("The file " + path + " has no published version to unpublish.");
            int previous = d.Versions.Select(x => x.Id).Where(id => id < UIVersion).DefaultIfEmpty(0).Max();
            Renumber(previous > 0 && previous / 512 == MajorVersion - 1 ? previous + 1 : (MajorVersion - 1) * 512 + 1);
            if (list.EnableModeration)
            {
                SetCurrent("_ModerationStatus", (int)SPModerationStatusType.Draft);
                SetCurrent("_ModerationComments", comment);
            }
        }

        void Renumber(int id)
        {
            d.Current.Id = id;
            ItemData.Number(d.Current.Values, id);
            ItemData.Number(d.Values, id);
        }

        void SetCurrent(string key, object value)
        {
            d.Current.Values[key] = value;
            d.Values[key] = value;
        }

        /// <summary>Saves the file's content and values as version id (over the current one when it has that id or versioning is off).</summary>
        internal void Save(int id, string comment, SPModerationStatusType? status)
        {
            lock (list.data)
            {
                var current = d.Current;
                bool overwrite = !list.EnableVersioning || id == current.Id;
                if (overwrite) id = current.Id;
                var values = ItemData.Copy(d.Values);
                values["Editor"] = list.Normalize("Editor", web.CurrentUser.ID);
                values["Modified"] = web.Now;
                if (status.HasValue && list.EnableModeration) values["_ModerationStatus"] = (int)status.Value;
                ItemData.Number(values, id);
                d.Values = values;
                var version = new VersionData { Id = id, Values = ItemData.Copy(values), Content = d.Content, Comment = comment ?? "", DocStore = ++d.DocStore };
                d.Keep(version, overwrite);
                web.Site.LastContentModifiedDate = DateTime.UtcNow;
            }
        }
    }

    public partial class SPFileVersion
    {
        readonly SPFile file;
        readonly VersionData d;
        internal SPFileVersion(SPFile file, VersionData d) { this.file = file; this.d = d; }
        public int ID => d.Id;
        public string VersionLabel => ItemData.Label(d.Id);
        public string CheckInComment => d.Comment;
        public string Url => "_vti_history/" + d.Id + "/" + file.Url;
        public Hashtable Properties => new Hashtable { ["vti_filesize"] = d.Content.Length, ["vti_docstoreversion"] = d.DocStore };
    }

    /// <summary>The file's earlier versions, oldest first (the current version is not among them).</summary>
    public partial class SPFileVersionCollection : SPBaseCollection<SPFileVersion>
    {
        readonly SPFile file;
        internal SPFileVersionCollection(SPFile file) : base(() => file.d.Versions.Take(file.d.Versions.Count - 1).Select(v => new SPFileVersion(file, v)).ToList()) { this.file = file; }
        public SPFileVersion GetVersionFromLabel(string versionLabel) => this.FirstOrDefault(v => v.VersionLabel == versionLabel);

        public void DeleteByID(int vid)
        {
            if (vid == file.UIVersion) throw new SPException("The current version cannot be deleted.");
            if (file.d.Versions.RemoveAll(v => v.Id == vid) == 0) throw new FileNotFoundException("There is no version " + vid + " of " + file.Url);
        }
    }

    public partial class SPFolder
    {
        readonly SPWeb web;
        readonly string path;
        internal SPFolder(SPWeb web, string path) { this.web = web; this.path = path; }
        SPList List => web.ListAt(path);
        ItemData Data => List?.data.FirstOrDefault(d => d.IsFolder && string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        public string ServerRelativeUrl => path;
        /// <summary>The web's root, a list's root folder or a folder item.</summary>
        public bool Exists => string.Equals(path, web.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase) || web.Lists.Any(l => string.Equals(l.RootPath, path, StringComparison.OrdinalIgnoreCase)) || Data != null;
        public SPListItem Item => Data == null ? null : new SPListItem(List, Data);
        public Guid ContainingDocumentLibrary => List is SPDocumentLibrary library ? library.ID : Guid.Empty;
        public SPFileCollection Files => new SPFileCollection(web, this);
    }

    public partial class SPFileCollection : SPBaseCollection<SPFile>
    {
        readonly SPWeb web;
        readonly SPFolder folder;
        internal SPFileCollection(SPWeb web, SPFolder folder) : base(() => web.Lists.SelectMany(l => l.data.Where(d => d.IsFile && string.Equals(d.Dir, folder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)).Select(d => new SPFile(web, l, d, d.Path))).ToList()) { this.web = web; this.folder = folder; }

        /// <summary>A new page made from the template, at a web-relative (or absolute) URL in an existing folder.</summary>
        public SPFile Add(string urlOfFile, SPTemplateFileType templateFileType)
        {
            if (!folder.Exists) throw new SPException("The folder " + folder.ServerRelativeUrl + " does not exist.");
            // The content is only a placeholder comment naming the template type, not the page
            // markup SharePoint writes from its template.
            var item = NewFile(web.PathOf(urlOfFile), Encoding.UTF8.GetBytes("<!-- " + templateFileType + " -->"), null, false, null);
            if (templateFileType == SPTemplateFileType.WikiPage) item["ContentTypeId"] = "0x010108";
            item.Save(false, false);
            return item.File;
        }

        /// <summary>Uploads the stream to a library: a new file, or a new version (kept checked out when it was).</summary>
        public SPFile Add(SPResourcePath path, Stream file, SPFileCollectionAddParameters parameters)
        {
            var content = new MemoryStream();
            file?.CopyTo(content);
            // parameters.CheckRequiredFields is ignored in this stub; in SharePoint, setting it
            // makes the upload check the library's required fields.
            var item = NewFile(web.PathOf(path.DecodedUrl), content.ToArray(), parameters.Properties, parameters.Overwrite, parameters.CheckInComment);
            item.Save(false, false);
            foreach (DictionaryEntry p in parameters.Properties ?? new Hashtable()) item.data.Properties[p.Key] = p.Value;
            return item.File;
        }

        SPListItem NewFile(string path, byte[] content, Hashtable properties, bool overwrite, string comment)
        {
            var library = web.ListAt(path) as SPDocumentLibrary ?? throw new SPException("There is no document library at " + path);
            string dir = path.Substring(0, path.LastIndexOf('/'));
            if (!new SPFolder(web, dir).Exists) throw new SPException("The folder " + dir + " does not exist.");
            var existing = library.data.FirstOrDefault(d => d.IsFile && string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            SPListItem item;
            if (existing != null)
            {
                if (!overwrite) throw new SPException("A file exists at " + path);
                existing.Content = content;
                if (existing.CheckedOutBy == null)
                {
                    var f = new SPFile(web, library, existing, path);
                    f.Save(library.NextVersion(f.UIVersion, true), comment, library.EnableMinorVersions ? SPModerationStatusType.Draft : library.EnableModeration ? SPModerationStatusType.Pending : SPModerationStatusType.Approved);
                }
                item = new SPListItem(library, existing);
            }
            else
            {
                item = new SPListItem(library, dir, path.Substring(dir.Length + 1), false) { pendingContent = content, pendingComment = comment };
                if (library.EnableModeration) item["_ModerationStatus"] = (int)(library.EnableMinorVersions ? SPModerationStatusType.Draft : SPModerationStatusType.Pending);
            }
            foreach (DictionaryEntry p in properties ?? new Hashtable())
            {
                string key = (string)p.Key;
                string field = key == "vti_title" ? "Title" : key == "vti_author" ? "Author" : key == "vti_modifiedby" ? "Editor" : key == "vti_timecreated" ? "Created" : key == "vti_timelastmodified" ? "Modified" : key;
                if (library.Fields.ContainsField(field)) item[field] = p.Value;
            }
            return item;
        }
    }
}
