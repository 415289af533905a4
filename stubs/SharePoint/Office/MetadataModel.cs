// Stands in for the Business Data Catalog's metadata model (Microsoft.Office.Server.ApplicationRegistry.MetadataModel):
// LOB system instances, entities with fields, finder filters and rows, read from the farm file's <LobSystem> elements:
//   <LobSystem Name="Crm"> <LobSystemInstance Name="CrmInstance"/>
//     <Entity Name="Customer" Title="Name">  (Title: the column always shown in the picker)
//       <Field Name="Id" Type="System.Int32" Identifier="true" DisplayName="Id" LocalizedDisplayName="..." ShowInPicker="true"/>
//       <Finder> <Filter Field="Name" Type="Wildcard|Equals|NotEquals|LessThan|..." Default="..."/> </Finder>
//       <Row Id="1" Name="Contoso"/>  (one attribute per field)
//     </Entity> </LobSystem>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.ApplicationRegistry.Runtime;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.ApplicationRegistry.MetadataModel
{
    public static class ApplicationRegistry
    {
        public static LobSystemInstance GetLobSystemInstanceByName(string name)
        {
            return SPFarm.Local.LobSystemInstances.FirstOrDefault(i => i.Name == name);
        }
    }

    public class LobSystemInstance
    {
        private readonly NamedEntityDictionary _entities;

        internal LobSystemInstance(string name, NamedEntityDictionary entities)
        {
            Name = name;
            _entities = entities;
        }

        public string Name { get; private set; }

        public NamedEntityDictionary GetEntities()
        {
            return _entities;
        }

        internal static IEnumerable<LobSystemInstance> Load(XElement system)
        {
            var entities = new NamedEntityDictionary();
            foreach (var e in system.Elements("Entity"))
                entities.Add((string)e.Attribute("Name"), new Entity(e));
            return system.Elements("LobSystemInstance").Select(i => new LobSystemInstance((string)i.Attribute("Name"), entities)).ToList();
        }
    }

    public class NamedEntityDictionary : Dictionary<string, Entity>
    {
        public new Entity this[string name]
        {
            get
            {
                Entity entity;
                return TryGetValue(name, out entity) ? entity : null;
            }
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly View _view = new View();
        private readonly XElement _finder;
        private readonly List<Dictionary<string, object>> _rows;

        internal Entity(XElement element)
        {
            if (element.Attribute("Title") != null)
                _properties["Title"] = (string)element.Attribute("Title");
            foreach (var f in element.Elements("Field"))
                _view.Fields.Add(new Field(f));
            _finder = element.Element("Finder");
            _rows = element.Elements("Row").Select(r => _view.Fields.ToDictionary(f => f.Name, f => f.TypeDescriptor.Parse((string)r.Attribute(f.Name)))).ToList();
        }

        public Dictionary<string, object> GetProperties()
        {
            return _properties;
        }

        public bool HasFinder()
        {
            return _finder != null;
        }

        public View GetFinderView()
        {
            return _view;
        }

        public FilterCollection GetFinderFilters()
        {
            var filters = new FilterCollection();
            if (_finder == null)
                return filters;
            foreach (var e in _finder.Elements("Filter"))
            {
                var type = (string)e.Attribute("Type");
                var field = Field((string)e.Attribute("Field"));
                ComparisonFilter filter = type == "Wildcard" ? new WildcardFilter() : new ComparisonFilter((ComparisonFilter.Comparator)Enum.Parse(typeof(ComparisonFilter.Comparator), type));
                filter.FieldName = field.Name;
                filter.ValueType = field.TypeDescriptor.Type;
                filter.Value = field.TypeDescriptor.Parse((string)e.Attribute("Default"));
                filters.Add(filter);
            }
            return filters;
        }

        public IEntityInstance FindSpecific(object[] identifierValues, LobSystemInstance lobSystemInstance)
        {
            var ids = Identifiers().ToList();
            return Instances(_rows.Where(r => ids.Select((f, k) => Equals(r[f.Name], f.TypeDescriptor.Convert(identifierValues[k]))).All(b => b))).FirstOrDefault();
        }

        public IEntityInstanceEnumerator FindFiltered(FilterCollection filters, LobSystemInstance lobSystemInstance)
        {
            return new RowInstanceEnumerator(Instances(_rows.Where(r => filters.All(x => x.Matches(r)))).GetEnumerator());
        }

        internal IEnumerable<Field> Identifiers()
        {
            return _view.Fields.Where(f => f.IsIdentifier);
        }

        internal Field Field(string name)
        {
            return _view.Fields.First(f => f.Name == name);
        }

        private IEnumerable<IEntityInstance> Instances(IEnumerable<Dictionary<string, object>> rows)
        {
            return rows.Select(r => (IEntityInstance)new RowInstance(this, r));
        }
    }

    public class View
    {
        private readonly FieldCollection _fields = new FieldCollection();

        public FieldCollection Fields
        {
            get { return _fields; }
        }
    }

    public class FieldCollection : List<Field>
    {
    }

    public class Field
    {
        internal Field(XElement element)
        {
            Name = (string)element.Attribute("Name");
            DefaultDisplayName = (string)element.Attribute("DisplayName") ?? Name;
            LocalizedDisplayName = (string)element.Attribute("LocalizedDisplayName");
            IsIdentifier = (bool?)element.Attribute("Identifier") ?? false;
            TypeDescriptor = new TypeDescriptor(Type.GetType((string)element.Attribute("Type") ?? "System.String", true), element);
        }

        public string Name { get; private set; }

        public string DefaultDisplayName { get; private set; }

        public string LocalizedDisplayName { get; private set; }

        public bool ContainsLocalizedDisplayName
        {
            get { return LocalizedDisplayName != null; }
        }

        public TypeDescriptor TypeDescriptor { get; private set; }

        internal bool IsIdentifier { get; private set; }
    }

    public class TypeDescriptor
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal TypeDescriptor(Type type, XElement field)
        {
            Type = type;
            if (field.Attribute("ShowInPicker") != null)
                _properties["ShowInPicker"] = (bool)field.Attribute("ShowInPicker");
            if (field.Attribute("Format") != null)
                _properties["Format"] = (string)field.Attribute("Format");
        }

        internal Type Type { get; private set; }

        public Dictionary<string, object> GetProperties()
        {
            return _properties;
        }

        internal object Parse(string text)
        {
            return text == null ? null : Convert(text);
        }

        internal object Convert(object value)
        {
            return value == null ? null : System.Convert.ChangeType(value, Type, CultureInfo.InvariantCulture);
        }
    }
}
