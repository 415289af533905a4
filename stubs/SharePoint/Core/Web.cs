// Stands in for SharePoint's request context, site collections and webs (Microsoft.SharePoint: SPContext, SPSite, SPWeb),
// regional settings and time zones. Farm file, inside <Site>:
//  <User Id Login Name MobilePhone IsDomainGroup> <RegionalSettings .../> </User>
//  <Group Id Name/>   <RoleDefinition Id Name Type(SPRoleType) Order Description Hidden/>
//  <Web Id Url Title Template Language> <RegionalSettings TimeZone="(TimeZoneInfo id)"/>
//   <RoleAssignment Principal="(login or group name)" Roles="Read;Contribute"/> (none: inherits from the parent web)
//   <ContentType .../> <List .../> (see List.cs) <Web ...> (sub-webs) </Web>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public partial class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public partial class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        /// <summary>The site collection and web whose server-relative URL is the longest prefix of the request's path (RawUrl).</summary>
        public static SPContext Current
        {
            get
            {
                var http = HttpContext.Current;
                var farm = SPFarm.Local;
                if (http == null || farm == null) return null;
                if (http.Items["SPContext"] is SPContext cached && cached.Site.WebApplication.Farm == farm) return cached;
                string path = Uri.UnescapeDataString(http.Request.RawUrl.Split('?')[0]), authority = http.Request.Url.Authority;
                var site = farm.WebApplications.SelectMany(w => w.Sites).Where(s => SPSite.Under(path, s.ServerRelativeUrl))
                    .OrderByDescending(s => s.WebApplication.AlternateUrls.Any(u => string.Equals(u.Uri.Authority, authority, StringComparison.OrdinalIgnoreCase)))
                    .ThenByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
                if (site == null) return null;
                site = site.OpenedAt(path);
                var context = new SPContext { Site = site, Web = site.OpenWeb() };
                http.Items["SPContext"] = context;
                return context;
            }
        }
    }

    public partial class SPSite : IDisposable
    {
        public Guid ID { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPContentDatabase ContentDatabase { get; private set; }
        public DateTime LastContentModifiedDate { get; internal set; }
        public string Url => WebApplication.UrlOf(ServerRelativeUrl);
        public string Protocol => new Uri(Url).Scheme + ":";
        public string HostName => new Uri(Url).Host;
        public int Port => new Uri(Url).Port;
        public SPWeb RootWeb => webs[0];
        public SPWebCollection AllWebs => new SPWebCollection(webs);
        internal List<SPWeb> webs = new List<SPWeb>();
        internal List<SPUser> users;
        internal List<SPGroup> groups;
        internal List<SPRoleDefinition> roleDefinitions;
        internal SPList userInfoList;
        string openedPath;

        internal SPSite(SPWebApplication app, XElement e)
        {
            WebApplication = app;
            ID = X.G(e, "Id");
            ServerRelativeUrl = X.S(e, "Url");
            string db = X.S(e, "ContentDatabase");
            ContentDatabase = app.ContentDatabases.FirstOrDefault(d => d.Name == db) ?? app.ContentDatabases.FirstOrDefault();
            LastContentModifiedDate = X.D(e, "LastContentModified", DateTime.UtcNow);
            users = e.Elements("User").Select(u => new SPUser
            {
                ID = X.I(u, "Id", 0), LoginName = X.S(u, "Login"), Name = X.S(u, "Name") ?? X.S(u, "Login"),
                IsDomainGroup = X.B(u, "IsDomainGroup"), site = this,
                RegionalSettings = u.Element("RegionalSettings") == null ? null : new SPRegionalSettings(u.Element("RegionalSettings"))
            }).ToList();
            groups = e.Elements("Group").Select(g => new SPGroup { ID = X.I(g, "Id", 0), Name = X.S(g, "Name") }).ToList();
            roleDefinitions = e.Elements("RoleDefinition").Select(r => new SPRoleDefinition
            {
                Id = X.I(r, "Id", 0), Name = X.S(r, "Name"), Type = X.E(r, "Type", SPRoleType.None), Order = X.I(r, "Order", 0),
                Description = X.S(r, "Description") ?? "", Hidden = X.B(r, "Hidden")
            }).ToList();
            new SPWeb(this, null, e.Element("Web"));
            userInfoList = new SPList(RootWeb, XElement.Parse("<List Title='User Information List' Url='_catalogs/users'><Field Name='Name' Type='Text'/><Field Name='MobilePhone' Type='Text'/></List>"));
            foreach (var u in users.ToList()) AddUserItem(u, e.Elements("User").Where(x => X.I(x, "Id", 0) == u.ID).Select(x => X.S(x, "MobilePhone")).FirstOrDefault());
        }

        void AddUserItem(SPUser user, string mobilePhone)
        {
            userInfoList?.Load(user.ID, null, new Dictionary<string, object> { { "Title", user.Name }, { "Name", user.LoginName }, { "MobilePhone", mobilePhone } });
        }

        internal static bool Under(string path, string root) =>
            root == "/" || string.Equals(path.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

        internal SPSite OpenedAt(string path)
        {
            var site = (SPSite)MemberwiseClone();
            site.openedPath = path;
            return site;
        }

        internal SPPrincipal FindPrincipal(string name) =>
            (SPPrincipal)users.FirstOrDefault(u => u.LoginName.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? groups.First(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The user of that login, added to the site collection on first use as SharePoint does.</summary>
        internal SPUser EnsureUser(string login)
        {
            lock (users)
            {
                var user = users.FirstOrDefault(u => u.LoginName.Equals(login, StringComparison.OrdinalIgnoreCase));
                if (user != null) return user;
                user = new SPUser { ID = users.Concat<SPPrincipal>(groups).Select(p => p.ID).DefaultIfEmpty(0).Max() + 1, LoginName = login, Name = login, site = this };
                users.Add(user);
                AddUserItem(user, null);
                return user;
            }
        }

        /// <summary>The web that the site was opened at (the request's web), else the root web.</summary>
        public SPWeb OpenWeb() => openedPath == null ? RootWeb : webs.Where(w => Under(openedPath, w.ServerRelativeUrl)).OrderByDescending(w => w.ServerRelativeUrl.Length).First();

        public SPWeb OpenWeb(string url)
        {
            string path = url.StartsWith("/") ? url : (ServerRelativeUrl.TrimEnd('/') + "/" + url);
            path = path.Length > 1 ? path.TrimEnd('/') : path;
            return webs.FirstOrDefault(w => string.Equals(w.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException("There is no web at " + path);
        }

        /// <summary>Ends the use of this site collection's webs: their unsafe-update permission goes.</summary>
        public void Dispose()
        {
            foreach (var web in webs) web.AllowUnsafeUpdates = false;
        }
    }

    public partial class SPWeb : SPSecurableObject, IDisposable
    {
        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public string Url => Site.WebApplication.UrlOf(ServerRelativeUrl);
        public SPSite Site { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public string WebTemplate { get; private set; }
        public short Configuration { get; private set; }
        public uint Language { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPUser CurrentUser => Site.EnsureUser(Site.WebApplication.Farm.CurrentUserLogin);
        public SPUserCollection AllUsers => new SPUserCollection(Site.users);
        public SPGroupCollection SiteGroups => new SPGroupCollection(Site.groups);
        public SPRoleDefinitionCollection RoleDefinitions => new SPRoleDefinitionCollection(Site.roleDefinitions);
        public SPList SiteUserInfoList => Site.userInfoList;
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPAlertCollection Alerts => new SPAlertCollection(alerts, null);
        public SPRegionalSettings RegionalSettings => regionalSettings ?? ParentWeb?.RegionalSettings ?? SPRegionalSettings.Utc;
        public SPFolder RootFolder => new SPFolder(this, ServerRelativeUrl);
        public SPFileCollection Files => RootFolder.Files;
        internal List<SPAlert> alerts = new List<SPAlert>();
        readonly SPRegionalSettings regionalSettings;

        internal SPWeb(SPSite site, SPWeb parent, XElement e)
        {
            Site = site;
            ParentWeb = parent;
            site.webs.Add(this);
            ID = X.G(e, "Id");
            ServerRelativeUrl = X.S(e, "Url") ?? site.ServerRelativeUrl;
            Title = X.S(e, "Title") ?? "";
            string[] template = (X.S(e, "Template") ?? "STS#0").Split('#');
            WebTemplate = template[0];
            Configuration = template.Length > 1 ? short.Parse(template[1]) : (short)0;
            Language = (uint)X.I(e, "Language", 1033);
            if (e.Element("RegionalSettings") != null) regionalSettings = new SPRegionalSettings(e.Element("RegionalSettings"));
            acl = LoadAcl(site, e, parent == null);
            ContentTypes = new SPContentTypeCollection(e.Elements("ContentType").Select(c => new SPContentType(this, c)));
            Lists = new SPListCollection(this);
            foreach (var l in e.Elements("List")) Lists.All.Add(X.S(l, "Type") == "DocumentLibrary" ? new SPDocumentLibrary(this, l) : new SPList(this, l));
            foreach (var l in Lists) l.LoadItems();
            foreach (var w in e.Elements("Web")) new SPWeb(site, this, w);
        }

        internal override SPSecurableObject ParentSecurable => ParentWeb;

        internal DateTime Now => RegionalSettings.TimeZone.UTCToLocalTime(DateTime.UtcNow);

        /// <summary>A URL (absolute, server-relative or web-relative) as a server-relative path without a trailing slash.</summary>
        internal string PathOf(string url)
        {
            if (url.Contains("://")) url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            else if (!url.StartsWith("/")) url = ServerRelativeUrl.TrimEnd('/') + "/" + url;
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        internal string WebRelative(string path) => path.Substring(ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/');

        internal SPList ListAt(string path) => Lists.Where(l => SPSite.Under(path, l.RootPath) && l.RootPath != ServerRelativeUrl).OrderByDescending(l => l.RootPath.Length).FirstOrDefault();

        public SPFile GetFile(string url)
        {
            string path = PathOf(url);
            var list = ListAt(path);
            return new SPFile(this, list, list?.data.FirstOrDefault(d => d.IsFile && string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)), path);
        }

        public SPFile GetFile(SPResourcePath path) => GetFile(path.DecodedUrl);

        public SPFolder GetFolder(string url) => new SPFolder(this, PathOf(url));

        /// <summary>Ends this use of the web: its unsafe-update permission goes.</summary>
        public void Dispose() => AllowUnsafeUpdates = false;
    }

    public partial class SPWebCollection : SPBaseCollection<SPWeb>
    {
        internal SPWebCollection(List<SPWeb> webs) : base(webs) { }
    }

    public partial class SPListCollection : SPBaseCollection<SPList>
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) : base(new List<SPList>()) { this.web = web; }
        public SPList this[Guid id] => this.FirstOrDefault(l => l.ID == id) ?? throw new SPException("List does not exist: " + id + " in " + web.Url);
        /// <summary>
        /// fetchMetadata is ignored in this stub, so the same fully loaded list comes back either
        /// way; in SharePoint the flag decides whether the list's metadata is fetched up front.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata) => this[id];
        /// <summary>
        /// fetchMetadata and fetchSecurityData are both ignored in this stub; in SharePoint they
        /// decide whether the list's metadata and security data are fetched when the list is
        /// opened.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata, bool fetchSecurityData) => this[id];
    }

    public partial class SPRegionalSettings
    {
        internal static readonly SPRegionalSettings Utc = new SPRegionalSettings(new XElement("RegionalSettings"));
        public SPTimeZone TimeZone { get; private set; }

        internal SPRegionalSettings(XElement e)
        {
            TimeZone = new SPTimeZone(X.S(e, "TimeZone") == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(X.S(e, "TimeZone")));
        }
    }

    public partial class SPTimeZone
    {
        readonly TimeZoneInfo zone;
        internal SPTimeZone(TimeZoneInfo zone) { this.zone = zone; }
        public DateTime UTCToLocalTime(DateTime date) => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), zone), DateTimeKind.Unspecified);

        public DateTime LocalTimeToUTC(DateTime date)
        {
            date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(zone.IsInvalidTime(date) ? date.AddHours(1) : date, zone);
        }
    }
}
