// Stands in for SharePoint's farm, web applications, content databases and alternate URLs
// (Microsoft.SharePoint.Administration), and loads the farm's content from the farm file.
// Farm file (see stubs/farm.xml): plain XML, scalars as attributes, web URLs server-relative ("/", "/sites/a"):
//  <Farm CurrentUser="DOMAIN\login"> <FarmAdministrator Login=".."/> <AlertTemplate Name=".."> (template xml) </AlertTemplate> (Alert.cs)
//   <WebApplication Id Name MaximumFileSize(MB)> <AlternateUrl Url/> <ContentDatabase Id Name/>
//    <Site Id Url ContentDatabase LastContentModified> User*, Group*, RoleDefinition*, then the root <Web> (see Web.cs)
// SPFarm.Local is loaded lazily from the file named by SHAREPOINT_FARM_FILE; SPFarm.Load(path) loads another one.
using System;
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
        public int MaximumFileSize { get; set; }
        public SPFarm Farm { get; private set; }
        public SPAlternateUrlCollection AlternateUrls { get; private set; }
        public SPContentDatabaseCollection ContentDatabases { get; private set; }
        public SPSiteCollection Sites { get; private set; }
        internal string UrlOf(string serverRelativeUrl) => (AlternateUrls.FirstOrDefault()?.IncomingUrl ?? "http://localhost").TrimEnd('/') + (serverRelativeUrl == "/" ? "" : serverRelativeUrl);

        internal SPWebApplication(SPFarm farm, XElement e)
        {
            Farm = farm;
            Id = X.G(e, "Id");
            Name = X.S(e, "Name");
            MaximumFileSize = X.I(e, "MaximumFileSize", 50);
            AlternateUrls = new SPAlternateUrlCollection(e.Elements("AlternateUrl").Select(a => new SPAlternateUrl { IncomingUrl = X.S(a, "Url") }));
            ContentDatabases = new SPContentDatabaseCollection(e.Elements("ContentDatabase").Select(d => new SPContentDatabase { Id = X.G(d, "Id"), Name = X.S(d, "Name") }));
            Sites = new SPSiteCollection(new List<SPSite>());
            foreach (var s in e.Elements("Site")) Sites.All.Add(new SPSite(this, s));
            LoadAdministration(e);
        }

        partial void LoadAdministration(XElement webApplicationElement);
    }

    public partial class SPContentDatabase
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public partial class SPContentDatabaseCollection : SPBaseCollection<SPContentDatabase>
    {
        internal SPContentDatabaseCollection(IEnumerable<SPContentDatabase> items) : base(items.ToList()) { }
        public SPContentDatabase this[Guid id] => this.FirstOrDefault(d => d.Id == id);
    }

    public partial class SPAlternateUrl
    {
        public string IncomingUrl { get; internal set; }
        public Uri Uri => new Uri(IncomingUrl);
    }

    public partial class SPAlternateUrlCollection : SPBaseCollection<SPAlternateUrl>
    {
        internal SPAlternateUrlCollection(IEnumerable<SPAlternateUrl> urls) : base(urls.ToList()) { }
    }

    public partial class SPSiteCollection : SPBaseCollection<SPSite>
    {
        internal SPSiteCollection(List<SPSite> sites) : base(sites) { }
        public SPSite this[int index] => All[index];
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
