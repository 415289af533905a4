// Stands in for the Business Data Catalog's runtime (Microsoft.Office.Server.ApplicationRegistry.Runtime): finder filters
// that select the rows of an entity (a wildcard filter matches '*' as any text, a comparison filter compares the row's
// value with its own), and the entity instances that finders return.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Server.ApplicationRegistry.MetadataModel;

namespace Microsoft.Office.Server.ApplicationRegistry.Runtime
{
    public abstract class FilterBase
    {
        internal string FieldName { get; set; }

        internal Type ValueType { get; set; }

        internal abstract bool Matches(Dictionary<string, object> row);
    }

    public class FilterCollection : List<FilterBase>
    {
    }

    public class ComparisonFilter : FilterBase
    {
        public enum Comparator
        {
            Equals,
            NotEquals,
            LessThan,
            LessThanEquals,
            GreaterThan,
            GreaterThanEquals
        }

        internal ComparisonFilter(Comparator op)
        {
            Operator = op;
        }

        public Comparator Operator { get; private set; }

        public virtual object Value { get; set; }

        public Type GetFilterValueType()
        {
            return ValueType;
        }

        internal override bool Matches(Dictionary<string, object> row)
        {
            if (Value == null)
                return true;
            object value = Convert.ChangeType(Value, ValueType, CultureInfo.InvariantCulture);
            object actual = row[FieldName];
            if (Operator == Comparator.Equals || Operator == Comparator.NotEquals)
                return Equals(actual, value) == (Operator == Comparator.Equals);
            if (actual == null)
                return false;
            int c = Comparer.DefaultInvariant.Compare(actual, value);
            return Operator == Comparator.LessThan ? c < 0 : Operator == Comparator.LessThanEquals ? c <= 0 : Operator == Comparator.GreaterThan ? c > 0 : c >= 0;
        }
    }

    public class WildcardFilter : ComparisonFilter
    {
        internal WildcardFilter()
            : base(Comparator.Equals)
        {
        }

        public string SystemIndependentValue
        {
            get { return (string)Value; }
            set { Value = value; }
        }

        internal override bool Matches(Dictionary<string, object> row)
        {
            if (Value == null)
                return true;
            string pattern = "^" + string.Join(".*", ((string)Value).Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(Convert.ToString(row[FieldName], CultureInfo.InvariantCulture), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public interface IEntityInstance
    {
        object GetFormatted(string fieldName);

        object[] GetIdentifierValues();
    }

    public interface IEntityInstanceEnumerator : IEnumerator<IEntityInstance>
    {
    }

    internal class RowInstance : IEntityInstance
    {
        private readonly Entity _entity;
        private readonly Dictionary<string, object> _row;

        internal RowInstance(Entity entity, Dictionary<string, object> row)
        {
            _entity = entity;
            _row = row;
        }

        public object GetFormatted(string fieldName)
        {
            object value = _row[fieldName];
            object format;
            if (value != null && _entity.Field(fieldName).TypeDescriptor.GetProperties().TryGetValue("Format", out format))
                return string.Format(CultureInfo.CurrentCulture, (string)format, value);
            return value;
        }

        public object[] GetIdentifierValues()
        {
            return _entity.Identifiers().Select(f => _row[f.Name]).ToArray();
        }
    }

    internal class RowInstanceEnumerator : IEntityInstanceEnumerator
    {
        private readonly IEnumerator<IEntityInstance> _inner;

        internal RowInstanceEnumerator(IEnumerator<IEntityInstance> inner)
        {
            _inner = inner;
        }

        public IEntityInstance Current
        {
            get { return _inner.Current; }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            return _inner.MoveNext();
        }

        public void Reset()
        {
            _inner.Reset();
        }

        public void Dispose()
        {
            _inner.Dispose();
        }
    }
}
