// Stands in for SharePoint's lists and their schema (Microsoft.SharePoint: SPList, SPDocumentLibrary, fields with
// their types, content types, views, forms) and CAML queries on items (SPQuery). Farm file, inside <Web>:
//  <List Id Title Url="Lists/Tasks" Type="GenericList|DocumentLibrary" Template="100" EnableVersioning EnableMinorVersions
//        EnableModeration EnableAttachments>
//   <Field ID Name DisplayName Type="Text|Note|Number|Currency|Boolean|Choice|DateTime|Lookup|User|..." AppendOnly List ShowField .../>
//     (SharePoint's own field schema; SchemaXml is the element as written)
//   <ContentType Id="0x0100.."> <WorkflowAssociation .../> </ContentType>   <View Id MobileView> <Query>..</Query> </View>
//   <Form Type="PAGE_DISPLAYFORM" Url="Lists/Tasks/DispForm.aspx"/>   <WorkflowAssociation .../> (Workflow.cs)
//   <RoleAssignment .../>  <Item .../> (Item.cs)  <Alert .../> (Alert.cs)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109, WebPageLibrary = 119 }

    public enum PAGETYPE { PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public partial class SPList : SPSecurableObject
    {
        static readonly string[] BuiltInFields =
        {
            "<Field ID='{1d22ea11-1e32-424e-89ab-9fedbadb6ce1}' Name='ID' Type='Counter'/>",
            "<Field ID='{fa564e0f-0c70-4ab9-b863-0177e6ddd247}' Name='Title' Type='Text'/>",
            "<Field ID='{03e45e84-1992-4d42-9116-26f756012634}' Name='ContentTypeId' Type='ContentTypeId'/>",
            "<Field ID='{1df5e554-ec7e-46a6-901d-d85a3881cb18}' Name='Author' DisplayName='Created By' Type='User'/>",
            "<Field ID='{d31655d1-1d5b-4511-95a1-7a09e9b75bf2}' Name='Editor' DisplayName='Modified By' Type='User'/>",
            "<Field ID='{8c06beca-0777-48f7-91c7-6da68bc07b69}' Name='Created' Type='DateTime'/>",
            "<Field ID='{28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f}' Name='Modified' Type='DateTime'/>",
            "<Field ID='{fdc3b2ed-5bf2-4835-a4bc-b885f3396a61}' Name='_ModerationStatus' DisplayName='Approval Status' Type='ModStat'/>",
            "<Field ID='{34ad21eb-75bd-4544-8c73-0e08330291fe}' Name='_ModerationComments' DisplayName='Approver Comments' Type='Note'/>",
            "<Field ID='{dce8262a-3ae9-45aa-aab4-83bd75fb738a}' Name='_UIVersionString' DisplayName='Version' Type='Text'/>",
            "<Field ID='{8553196d-ec8d-4564-9861-3dbe931050c8}' Name='FileLeafRef' DisplayName='Name' Type='File'/>",
            "<Field ID='{94f89715-e097-4e8b-ba79-ea02aa8b7adb}' Name='FileRef' DisplayName='URL Path' Type='Lookup'/>",
        };

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPBaseType BaseType { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableAttachments { get; set; }
        public SPFieldCollection Fields { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
        public SPListItemCollection Items => new SPListItemCollection(this, data.Where(d => !d.IsFolder));
        public int ItemCount => data.Count;
        internal string RootPath;
        internal List<ItemData> data = new List<ItemData>();
        internal int lastId;
        readonly XElement source;

        internal SPList(SPWeb web, XElement e)
        {
            source = e;
            ParentWeb = web;
            ID = X.G(e, "Id");
            Title = X.S(e, "Title");
            RootPath = web.PathOf(X.S(e, "Url"));
            BaseType = X.E(e, "Type", SPBaseType.GenericList);
            BaseTemplate = (SPListTemplateType)X.I(e, "Template", BaseType == SPBaseType.DocumentLibrary ? 101 : 100);
            EnableVersioning = X.B(e, "EnableVersioning");
            EnableMinorVersions = X.B(e, "EnableMinorVersions");
            EnableModeration = X.B(e, "EnableModeration");
            EnableAttachments = e.Attribute("EnableAttachments") == null ? BaseType != SPBaseType.DocumentLibrary : X.B(e, "EnableAttachments");
            Fields = new SPFieldCollection(BuiltInFields.Select(XElement.Parse).Concat(e.Elements("Field")).Select(f => SPField.Create(f, this)));
            var types = e.Elements("ContentType").ToList();
            if (types.Count == 0) types.Add(BaseType == SPBaseType.DocumentLibrary ? new XElement("ContentType", new XAttribute("Id", "0x0101")) : new XElement("ContentType", new XAttribute("Id", "0x01")));
            ContentTypes = new SPContentTypeCollection(types.Select(c => new SPContentType(web, c)));
            Views = new SPViewCollection(e.Elements("View").Select(v => new SPView
            {
                ID = X.G(v, "Id"), MobileView = X.B(v, "MobileView"),
                Query = v.Element("Query") == null ? "" : string.Concat(v.Element("Query").Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)))
            }));
            Forms = new SPFormCollection(e.Elements("Form").Select(f => new SPForm { Type = X.E(f, "Type", PAGETYPE.PAGE_DISPLAYFORM), Url = X.S(f, "Url") }));
            WorkflowAssociations = new SPWorkflowAssociationCollection(web, e.Elements("WorkflowAssociation"));
            acl = LoadAcl(web.Site, e, false);
        }

        internal override SPSecurableObject ParentSecurable => ParentWeb;

        /// <summary>Loads the farm file's items and alerts, once every list of the web exists (lookups may point at any).</summary>
        internal void LoadItems()
        {
            foreach (var i in source.Elements("Item")) Load(X.I(i, "Id", lastId + 1), i, null);
            foreach (var a in source.Elements("Alert")) ParentWeb.alerts.Add(new SPAlert(this, a));
        }

        public SPListItem GetItemById(int id)
        {
            var d = data.FirstOrDefault(x => x.Id == id);
            if (d == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user: " + id);
            return new SPListItem(this, d);
        }

        /// <summary>The items that the query's Where selects, in its OrderBy order, at most RowLimit; only the root folder's unless the scope is recursive.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            var q = XElement.Parse("<Q>" + (query.Query ?? "") + "</Q>");
            var where = q.Element("Where")?.Elements().FirstOrDefault();
            // Any ViewAttributes text that contains Recursive returns folders here as well as
            // items, unlike SharePoint, whose Scope="Recursive" leaves folders out.
            bool recursive = (query.ViewAttributes ?? "").Contains("Recursive");
            var items = data.Where(d => recursive || string.Equals(d.Dir, RootPath, StringComparison.OrdinalIgnoreCase)).Select(d => new SPListItem(this, d))
                .Where(i => where == null || Caml.Matches(where, i)).OrderBy(i => 0);
            var compare = Comparer<object>.Default;
            foreach (var o in q.Elements("OrderBy").Elements("FieldRef"))
            {
                string name = (string)o.Attribute("Name");
                items = string.Equals((string)o.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase) ? items.ThenByDescending(i => i.Raw(name), compare) : items.ThenBy(i => i.Raw(name), compare);
            }
            return new SPListItemCollection(this, items.Take(query.RowLimit == 0 ? int.MaxValue : (int)query.RowLimit));
        }
    }

    public partial class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, XElement e) : base(web, e) { }
    }

    public partial class SPQuery
    {
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
    }

    /// <summary>Evaluates a CAML Where clause on an item: And of BeginsWith, the parts that 003's query uses.</summary>
    internal static class Caml
    {
        internal static bool Matches(XElement c, SPListItem item)
        {
            switch (c.Name.LocalName)
            {
                case "And": return c.Elements().All(x => Matches(x, item));
                case "BeginsWith":
                    string text = Convert.ToString(item.Raw((string)c.Element("FieldRef").Attribute("Name")), CultureInfo.InvariantCulture) ?? "";
                    return text.StartsWith(c.Element("Value")?.Value ?? "", StringComparison.OrdinalIgnoreCase);
            }
            // Any element but And and BeginsWith throws here, unlike SharePoint, which evaluates
            // the other CAML comparisons as well, such as Eq, Or and Contains.
            throw new SPException("Unsupported CAML element " + c.Name.LocalName);
        }
    }

    public partial class SPField
    {
        public Guid Id { get; private set; }
        public string InternalName { get; private set; }
        public string Title { get; set; }
        public string TypeAsString { get; private set; }
        public string SchemaXml { get; private set; }
        public SPList ParentList { get; private set; }
        internal XElement schema;

        internal static SPField Create(XElement e, SPList list)
        {
            string type = X.S(e, "Type") ?? "Text";
            SPField f = type switch
            {
                "Text" => new SPFieldText(), "Note" => new SPFieldMultiLineText(), "Number" => new SPFieldNumber(), "Currency" => new SPFieldCurrency(),
                "Boolean" => new SPFieldBoolean(), "Choice" => new SPFieldChoice(), "DateTime" => new SPFieldDateTime(), "Lookup" => new SPFieldLookup(),
                "User" => new SPFieldUser(), _ => new SPField()
            };
            f.schema = e;
            f.TypeAsString = type;
            f.InternalName = X.S(e, "Name");
            f.Title = X.S(e, "DisplayName") ?? f.InternalName;
            f.Id = X.G(e, "ID");
            f.SchemaXml = e.ToString(SaveOptions.DisableFormatting);
            f.ParentList = list;
            return f;
        }

        /// <summary>The value as this field stores it.</summary>
        internal virtual object Normalize(object value) =>
            value != null && !(value is int) && (TypeAsString == "Counter" || TypeAsString == "ModStat" || TypeAsString == "Integer") ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : value;

        public virtual object GetFieldValue(string value) => value;

        public virtual string GetFieldValueAsText(object value) => value is DateTime d ? d.ToString("g", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public partial class SPFieldText : SPField { }

    public partial class SPFieldChoice : SPField { }

    public partial class SPFieldMultiLineText : SPField
    {
        public bool AppendOnly => X.B(schema, "AppendOnly");
    }

    public partial class SPFieldNumber : SPField
    {
        internal override object Normalize(object value) =>
            value == null || value is string s && s.Length == 0 ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    public partial class SPFieldCurrency : SPFieldNumber { }

    public partial class SPFieldBoolean : SPField
    {
        internal override object Normalize(object value) =>
            value is string s ? (s.Length == 0 ? null : (object)(s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase))) : value == null ? null : Convert.ToBoolean(value);
    }

    public partial class SPFieldDateTime : SPField
    {
        /// <summary>Text is parsed; a UTC time is moved into the web's regional time zone (items hold local times).</summary>
        internal override object Normalize(object value)
        {
            if (!(value is string s)) return value;
            if (s.Length == 0) return null;
            var d = DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return d.Kind == DateTimeKind.Utc ? ParentList.ParentWeb.RegionalSettings.TimeZone.UTCToLocalTime(d) : DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
        }
    }

    public partial class SPFieldLookup : SPField
    {
        public string LookupList => X.S(schema, "List");
        public string LookupField => X.S(schema, "ShowField") ?? "Title";

        /// <summary>An id (or its text) becomes "id;#text" with the looked-up item's shown value.</summary>
        internal override object Normalize(object value)
        {
            if (value is string s && int.TryParse(s, out int number)) value = number;
            switch (value)
            {
                case int id: return id + ";#" + Text(id);
                case SPFieldLookupValue v: return v.ToString();
                default: return value;
            }
        }

        internal virtual string Text(int id)
        {
            var web = ParentList.ParentWeb;
            var list = LookupList == null ? null : string.Equals(LookupList, "SELF", StringComparison.OrdinalIgnoreCase) ? ParentList : web.Lists.FirstOrDefault(l => l.ID.ToString("B").Equals(LookupList, StringComparison.OrdinalIgnoreCase) || l.ID.ToString() == LookupList);
            var item = list?.data.FirstOrDefault(d => d.Id == id);
            return item == null ? "" : Convert.ToString(new SPListItem(list, item)[LookupField], CultureInfo.InvariantCulture);
        }

        public override object GetFieldValue(string value) => string.IsNullOrEmpty(value) ? null : new SPFieldLookupValue(value);
    }

    public partial class SPFieldUser : SPFieldLookup
    {
        /// <summary>Takes an id, an SPUser, a login or "id;#name" and stores "id;#name".</summary>
        internal override object Normalize(object value)
        {
            var site = ParentList.ParentWeb.Site;
            if (value is SPUser user) value = user.ID;
            if (value is string s && s.Length > 0 && !s.Contains(";#") && !int.TryParse(s, out _)) value = site.EnsureUser(s).ID;
            return base.Normalize(value);
        }

        internal override string Text(int id) => ParentList.ParentWeb.Site.users.FirstOrDefault(u => u.ID == id)?.Name ?? "";

        public override object GetFieldValue(string value) => string.IsNullOrEmpty(value) ? null : new SPFieldUserValue(ParentList.ParentWeb, value);
    }

    public partial class SPFieldCollection : SPBaseCollection<SPField>
    {
        internal SPFieldCollection(IEnumerable<SPField> fields) : base(fields.ToList()) { }
        internal SPField Find(string name) => this.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase)) ?? this.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        public SPField this[Guid id] => this.FirstOrDefault(f => f.Id == id) ?? throw new ArgumentException("No field with the id " + id);
        public SPField GetFieldByInternalName(string name) => this.FirstOrDefault(f => f.InternalName == name) ?? throw new ArgumentException("No field with the internal name " + name);
        public bool ContainsField(string name) => Find(name) != null;
    }

    public partial struct SPContentTypeId
    {
        readonly string id;
        public SPContentTypeId(string id) { this.id = id; }
        public override string ToString() => id;
        public override bool Equals(object obj) => obj is SPContentTypeId other && string.Equals(id, other.id, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => (id ?? "").ToUpperInvariant().GetHashCode();
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) => a.Equals(b);
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) => !a.Equals(b);
    }

    public partial class SPContentType
    {
        internal SPContentType(SPWeb web, XElement e)
        {
            Id = new SPContentTypeId(X.S(e, "Id"));
            WorkflowAssociations = new SPWorkflowAssociationCollection(web, e.Elements("WorkflowAssociation"));
        }

        public SPContentTypeId Id { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
    }

    public partial class SPContentTypeCollection : SPBaseCollection<SPContentType>
    {
        internal SPContentTypeCollection(IEnumerable<SPContentType> types) : base(types.ToList()) { }
        public SPContentType this[SPContentTypeId id] => this.FirstOrDefault(c => c.Id == id);
    }

    public partial class SPView
    {
        public Guid ID { get; internal set; }
        /// <summary>The view's CAML (Where, OrderBy, ...) without a Query element around it.</summary>
        public string Query { get; set; }
        public bool MobileView { get; internal set; }
    }

    public partial class SPViewCollection : SPBaseCollection<SPView>
    {
        internal SPViewCollection(IEnumerable<SPView> views) : base(views.ToList()) { }
        public SPView this[Guid id] => this.FirstOrDefault(v => v.ID == id) ?? throw new ArgumentException("No view with the id " + id);
    }

    public partial class SPForm
    {
        public PAGETYPE Type { get; internal set; }
        public string Url { get; internal set; }
    }

    public partial class SPFormCollection : SPBaseCollection<SPForm>
    {
        internal SPFormCollection(IEnumerable<SPForm> forms) : base(forms.ToList()) { }
        /// <summary>The list's form of that type; null when it has none.</summary>
        public SPForm this[PAGETYPE type] => this.FirstOrDefault(f => f.Type == type);
    }
}
