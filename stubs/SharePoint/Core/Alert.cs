// Stands in for SharePoint's alerts and alert templates (Microsoft.SharePoint: SPAlert, SPAlertCollection,
// SPAlertTemplate(Collection), SPPropertyBag). Alerts are kept per web; an alert's changes are saved by Update.
// Farm file: alert templates at the farm, <AlertTemplate Name="SPAlertTemplateType.GenericList"> (the template's xml,
// e.g. <Filters><FilterDefinition><ShortName/><Query/></FilterDefinition></Filters>, and <Localized Lcid="1036"> the
// same in that language </Localized>) </AlertTemplate>; alerts inside <List>:
//  <Alert Id User="(login; none for user id 0)" Title AlertType="List|Item" ItemId EventType="All" AlertFrequency="Daily"
//   Status="Active" DeliveryChannels="Email" AlertTime Template="(name)" Filter> <Property Name Value/> </Alert>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPAlertType { Item = 0, List = 1, Custom = 2 }

    [Flags]
    public enum SPEventType { Add = 1, Modify = 2, Delete = 4, Discussion = 4080, All = -1 }

    public enum SPAlertFrequency { Immediate = 0, Daily = 1, Weekly = 2 }

    public enum SPAlertStatus { Active = 0, Off = 1, Error = 2 }

    [Flags]
    public enum SPAlertDeliveryChannels { Email = 1, Sms = 2 }

    /// <summary>A property bag whose Update saves it to the object it belongs to.</summary>
    public partial class SPPropertyBag : StringDictionary
    {
        internal Action save;
        public void Update() => save();
    }

    public partial class SPAlert
    {
        SPWeb web;

        internal SPAlert() { Properties = new SPPropertyBag { save = SaveProperties }; }

        internal SPAlert(SPList list, XElement e) : this()
        {
            web = list.ParentWeb;
            ID = X.G(e, "Id");
            string login = X.S(e, "User");
            User = login == null ? null : web.Site.EnsureUser(login);
            Title = X.S(e, "Title") ?? "";
            AlertType = X.E(e, "AlertType", SPAlertType.List);
            ListID = list.ID;
            ItemID = X.I(e, "ItemId", 0);
            EventType = X.E(e, "EventType", SPEventType.All);
            AlertFrequency = X.E(e, "AlertFrequency", SPAlertFrequency.Immediate);
            Status = X.E(e, "Status", SPAlertStatus.Active);
            DeliveryChannels = X.E(e, "DeliveryChannels", SPAlertDeliveryChannels.Email);
            AlertTime = X.D(e, "AlertTime", DateTime.Now);
            Filter = X.S(e, "Filter") ?? "";
            AlertTemplate = web.Site.WebApplication.Farm.AlertTemplates.FirstOrDefault(t => t.Name == X.S(e, "Template"));
            foreach (var p in e.Elements("Property")) Properties[X.S(p, "Name")] = X.S(p, "Value");
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPAlertType AlertType { get; set; }
        public SPEventType EventType { get; set; }
        public SPAlertFrequency AlertFrequency { get; set; }
        public SPAlertStatus Status { get; set; }
        public SPAlertDeliveryChannels DeliveryChannels { get; set; }
        public DateTime AlertTime { get; set; }
        public string Filter { get; set; }
        public SPAlertTemplate AlertTemplate { get; set; }
        public string AlertTemplateName => AlertTemplate?.Name;
        public SPUser User { get; internal set; }
        public int UserId => User?.ID ?? 0;
        public Guid ListID { get; private set; }
        public int ItemID { get; private set; }
        public SPPropertyBag Properties { get; private set; }

        public SPList List
        {
            get => web?.Lists.FirstOrDefault(l => l.ID == ListID);
            set { web = value.ParentWeb; ListID = value.ID; }
        }

        public SPListItem Item
        {
            get => List?.GetItemById(ItemID);
            set { List = value.ParentList; ItemID = value.ID; }
        }

        internal SPAlert Copy()
        {
            var copy = (SPAlert)MemberwiseClone();
            copy.Properties = new SPPropertyBag { save = copy.SaveProperties };
            foreach (DictionaryEntry p in Properties) copy.Properties[(string)p.Key] = (string)p.Value;
            return copy;
        }

        /// <summary>Saves the alert to its list's web (a new alert gets its id).</summary>
        public void Update(bool sendMail)
        {
            if (web == null) throw new SPException("The alert has no list.");
            lock (web.alerts)
            {
                if (ID == Guid.Empty) ID = Guid.NewGuid();
                int index = web.alerts.FindIndex(a => a.ID == ID);
                if (index < 0) web.alerts.Add(Copy()); else web.alerts[index] = Copy();
            }
        }

        void SaveProperties()
        {
            var stored = web?.alerts.FirstOrDefault(a => a.ID == ID);
            if (stored != null) stored.Properties = Copy().Properties;
        }
    }

    public partial class SPAlertCollection : SPBaseCollection<SPAlert>
    {
        readonly SPUser user;
        internal SPAlertCollection(List<SPAlert> alerts, SPUser user) : base(() => alerts.Select(a => a.Copy()).ToList()) { this.user = user; }
        public SPAlert this[Guid id] => this.FirstOrDefault(a => a.ID == id) ?? throw new ArgumentException("The alert " + id + " does not exist.");

        /// <summary>A new alert of the collection's user, saved by its Update.</summary>
        public SPAlert Add() => new SPAlert { User = user ?? throw new SPException("Alerts are added through a user's alert collection.") };
    }

    public partial class SPAlertTemplate
    {
        readonly Dictionary<uint, string> localized;

        internal SPAlertTemplate(XElement e)
        {
            Name = X.S(e, "Name");
            var template = new XElement(e);
            template.Elements("Localized").Remove();
            Xml = template.ToString(SaveOptions.DisableFormatting);
            localized = e.Elements("Localized").ToDictionary(l => (uint)X.I(l, "Lcid", 0), l => new XElement(template.Name, template.Attributes(), l.Nodes()).ToString(SaveOptions.DisableFormatting));
        }

        public string Name { get; set; }
        public string Xml { get; set; }
        /// <summary>The template's xml in that language, else its own xml.</summary>
        public string GetLocalizedXml(uint lcid) => localized.TryGetValue(lcid, out string xml) ? xml : Xml;
    }

    public partial class SPAlertTemplateCollection : SPBaseCollection<SPAlertTemplate>
    {
        public SPAlertTemplateCollection(SPWebService webService) : base((webService?.Farm ?? SPFarm.Local).AlertTemplates) { }
    }
}
