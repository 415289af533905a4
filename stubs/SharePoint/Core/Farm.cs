// Stands in for SharePoint's farm, web applications, content databases and alternate URLs
// (Microsoft.SharePoint.Administration), and loads the farm's content from the farm file.
// Farm file (see stubs/farm.xml): plain XML, scalars as attributes, web URLs server-relative ("/", "/sites/a"):
//  <Farm CurrentUser="DOMAIN\login"> <FarmAdministrator Login=".."/> <AlertTemplate Name=".."> (template xml) </AlertTemplate> (Alert.cs)
//   <WebApplication Id Name MaximumFileSize(MB)> <AlternateUrl Url Zone/> <ContentDatabase Id Name/>
//    <Site Id Url ContentDatabase LastContentModified> User*, Group*, RoleDefinition*, then the root <Web> (see Web.cs)
// SPFarm.Local is loaded lazily from the file named by SHAREPOINT_FARM_FILE; SPFarm.Load(path) loads another one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFarm
    {
        static SPFarm local;
        static readonly object gate = new object();
        internal string CurrentUserLogin;
        internal List<string> Administrators;
        internal List<SPWebApplication> WebApplications = new List<SPWebApplication>();
        internal List<SPAlertTemplate> AlertTemplates;

        public static SPFarm Local
        {
            get
            {
                lock (gate)
                {
                    string path = Environment.GetEnvironmentVariable("SHAREPOINT_FARM_FILE");
                    if (local == null && !string.IsNullOrEmpty(path)) Load(path);
                    return local;
                }
            }
        }

        /// <summary>Stand-in only: loads a farm file and makes it the local farm.</summary>
        public static SPFarm Load(string path)
        {
            var farm = new SPFarm(XElement.Load(path));
            lock (gate) local = farm;
            return farm;
        }

        /// <summary>Stand-in only: the farm file's root element.</summary>
        public XElement Source { get; private set; }

        SPFarm(XElement e)
        {
            Source = e;
            CurrentUserLogin = X.S(e, "CurrentUser");
            Administrators = e.Elements("FarmAdministrator").Select(a => X.S(a, "Login")).ToList();
            AlertTemplates = e.Elements("AlertTemplate").Select(t => new SPAlertTemplate(t)).ToList();
            foreach (var w in e.Elements("WebApplication")) WebApplications.Add(new SPWebApplication(this, w));
            LoadAdministration(e);
        }

        partial void LoadAdministration(XElement farmElement);

        public bool CurrentUserIsAdministrator() => Administrators.Contains(CurrentUserLogin, StringComparer.OrdinalIgnoreCase);
    }

    public partial class SPWebApplication
    {
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName => Name;
        public int MaximumFileSize { get; set; }
        public SPFarm Farm { get; private set; }
        public SPAlternateUrlCollection AlternateUrls { get; private set; }
        public SPContentDatabaseCollection ContentDatabases { get; private set; }
        public SPSiteCollection Sites { get; private set; }
        internal string BaseUrl => AlternateUrls.Count == 0 ? "http://localhost" : AlternateUrls[0].IncomingUrl.TrimEnd('/');

        internal SPWebApplication(SPFarm farm, XElement e)
        {
            Farm = farm;
            Id = X.G(e, "Id");
            Name = X.S(e, "Name");
            MaximumFileSize = X.I(e, "MaximumFileSize", 50);
            AlternateUrls = new SPAlternateUrlCollection(e.Elements("AlternateUrl").Select(a => new SPAlternateUrl(X.S(a, "Url"), X.E(a, "Zone", SPUrlZone.Default))));
            ContentDatabases = new SPContentDatabaseCollection(e.Elements("ContentDatabase").Select(d => new SPContentDatabase { Id = X.G(d, "Id"), Name = X.S(d, "Name"), WebApplication = this }));
            Sites = new SPSiteCollection(new List<SPSite>());
            foreach (var s in e.Elements("Site")) Sites.list.Add(new SPSite(this, s));
            LoadAdministration(e);
        }

        partial void LoadAdministration(XElement webApplicationElement);
    }

    public partial class SPContentDatabase
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public SPWebApplication WebApplication { get; internal set; }
        public SPSiteCollection Sites => new SPSiteCollection(WebApplication.Sites.list.Where(s => s.ContentDatabase == this).ToList());
    }

    public partial class SPContentDatabaseCollection : IEnumerable<SPContentDatabase>
    {
        readonly List<SPContentDatabase> list;
        internal SPContentDatabaseCollection(IEnumerable<SPContentDatabase> items) { list = items.ToList(); }
        public int Count => list.Count;
        public SPContentDatabase this[Guid id] => list.FirstOrDefault(d => d.Id == id);
        public IEnumerator<SPContentDatabase> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public partial class SPAlternateUrl
    {
        public SPAlternateUrl(string url, SPUrlZone zone) { IncomingUrl = url; UrlZone = zone; }
        public string IncomingUrl { get; private set; }
        public Uri Uri => new Uri(IncomingUrl);
        public SPUrlZone UrlZone { get; private set; }
    }

    public partial class SPAlternateUrlCollection : IEnumerable<SPAlternateUrl>
    {
        readonly List<SPAlternateUrl> list;
        internal SPAlternateUrlCollection(IEnumerable<SPAlternateUrl> urls) { list = urls.ToList(); }
        public int Count => list.Count;
        public SPAlternateUrl this[int index] => list[index];
        public IEnumerator<SPAlternateUrl> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SPSiteCollection : IEnumerable<SPSite>
    {
        internal readonly List<SPSite> list;
        internal SPSiteCollection(List<SPSite> sites) { list = sites; }
        public int Count => list.Count;
        public SPSite this[int index] => list[index];
        public SPSite this[string url] => list.FirstOrDefault(s => string.Equals(s.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Url, url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        public IEnumerator<SPSite> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reads the farm file's attributes.</summary>
    internal static class X
    {
        public static string S(XElement e, string n) => (string)e.Attribute(n);
        public static bool B(XElement e, string n) => S(e, n) is string s && (s == "1" || bool.Parse(s));
        public static int I(XElement e, string n, int def) => (int?)e.Attribute(n) ?? def;
        public static Guid G(XElement e, string n) => e.Attribute(n) == null ? Guid.NewGuid() : new Guid((string)e.Attribute(n));
        public static T E<T>(XElement e, string n, T def) where T : struct => e.Attribute(n) == null ? def : (T)Enum.Parse(typeof(T), (string)e.Attribute(n), true);
        public static DateTime D(XElement e, string n, DateTime def) => e.Attribute(n) == null ? def : DateTime.Parse((string)e.Attribute(n), CultureInfo.InvariantCulture);
    }
}
