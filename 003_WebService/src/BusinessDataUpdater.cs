/*
 * Writes catalog-backed values from the Application Registry into SharePoint list items, and
 * searches registry entities for a picker. UpdateBusinessDataFields reads attributes from each
 * field's SchemaXml and uses them to resolve the system instance and entity. It decodes the new
 * id, looks up that instance, fills the main, related and secondary fields, and then saves the
 * item once. SearchEntities resolves a system instance and entity the same way, builds columns
 * from the finder view and filters from the query, and returns at most maxCount rows. Both public
 * methods run the version check before any registry lookup.
 */
using Microsoft.Office.Server.ApplicationRegistry.Infrastructure;
using Microsoft.Office.Server.ApplicationRegistry.MetadataModel;
using Microsoft.Office.Server.ApplicationRegistry.Runtime;
using Microsoft.SharePoint;
using Pelmetro.WebService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

public static class BusinessDataUpdater
{
    [CLSCompliant(false)]
    public static void UpdateBusinessDataFields(SPListItem item, IEnumerable<BusinessDataFieldUpdate> businessDataFieldUpdates)
    {
        SharePointVersionCheck.EnsureSharePoint2007Site();
        foreach (BusinessDataFieldUpdate businessDataFieldUpdate in businessDataFieldUpdates)
        {
            // The field is looked up by internal name on the item's parent list. Any throw in this
            // loop happens before the single save at the end, so the item is not persisted.
            var field = item.ParentList.Fields.GetFieldByInternalName(businessDataFieldUpdate.FieldName);
            if (field == null)
            {
                throw new ArgumentException("Field not found");
            }

            // This schema supplies the SystemInstance, Entity, BdcField, RelatedField and
            // SecondaryFieldWssNames attributes read below. If an attribute is absent, its .Value
            // access throws.
            var schema = XElement.Parse(field.SchemaXml);

            var lobSystemInstance = ApplicationRegistry.GetLobSystemInstanceByName(schema.Attribute("SystemInstance").Value);
            if (lobSystemInstance == null)
            {
                throw new ArgumentException("System instance not found");
            }

            var entity = lobSystemInstance.GetEntities()[schema.Attribute("Entity").Value];
            if (entity == null)
            {
                throw new ArgumentException("Entity not found");
            }

            object[] identifierValues = null;
            // A null or empty NewId leaves entityInstance null. The main and secondary fields are
            // then cleared, while RelatedField still receives the NewId as given.
            if (!string.IsNullOrEmpty(businessDataFieldUpdate.NewId))
            {
                identifierValues = EntityInstanceIdEncoder.DecodeEntityInstanceId(businessDataFieldUpdate.NewId);
            }

            IEntityInstance entityInstance = null;
            if (identifierValues != null)
            {
                entityInstance = entity.FindSpecific(identifierValues, lobSystemInstance);
            }

            item[businessDataFieldUpdate.FieldName] = entityInstance != null ? entityInstance.GetFormatted(schema.Attribute("BdcField").Value) : null;
            // RelatedField stores the encoded id itself, which is the same form SearchEntities
            // returns in EntityInstance.Id.
            item[schema.Attribute("RelatedField").Value] = businessDataFieldUpdate.NewId;

            // The names are colon-separated and empty parts are dropped, so ":A:B:" yields A and
            // B. Secondary fields missing from the list are skipped silently.
            var secondaryFieldWssNames = schema.Attribute("SecondaryFieldWssNames").Value.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < secondaryFieldWssNames.Length; i++)
            {
                var fieldWssName = secondaryFieldWssNames[i];
                var secondaryField = item.ParentList.Fields.GetFieldByInternalName(fieldWssName);
                if (secondaryField != null)
                {
                    var secondarySchema = XElement.Parse(secondaryField.SchemaXml);
                    item[fieldWssName] = entityInstance != null ? entityInstance.GetFormatted(secondarySchema.Attribute("BdcField").Value) : null;
                }
            }
        }

        // One save covers every update. It updates the item without creating a new version.
        item.UpdateOverwriteVersion();
    }

    public static EntitySearchResult SearchEntities(string systemName, string entityName, string idColumnName, string query, int maxCount)
    {
        SharePointVersionCheck.EnsureSharePoint2007Site();
        var lobSystemInstance = ApplicationRegistry.GetLobSystemInstanceByName(systemName);
        if (lobSystemInstance == null)
        {
            throw new ArgumentException("System instance not found");
        }

        var entity = lobSystemInstance.GetEntities()[entityName];
        if (entity == null)
        {
            throw new ArgumentException("Entity not found");
        }

        // FindFiltered below needs a finder, so entities without one are rejected here.
        if (!entity.HasFinder())
        {
            throw new ArgumentException("Entity has no finder");
        }

        var columns = GetEntityColumns(entity);
        var filters = BuildFinderFilters(entity, query);

        // Failures inside this block are rethrown as InvalidOperationException with the original
        // as inner exception. The ArgumentExceptions above sit outside it and are not wrapped.
        try
        {
            var results = new List<EntityInstance>();

			using (var instances = entity.FindFiltered(filters, lobSystemInstance))
			{
				// The limit is tested after MoveNext. With maxCount 2, rows 0 and 1 are added, and
				// the third MoveNext sets i to 2 and breaks. A maxCount of zero or less returns no
				// rows.
				for (var i = 0; instances.MoveNext(); i++)
				{
					if (i >= maxCount)
					{
						break;
					}

					var instance = instances.Current;
					var values = new List<string>();

					foreach (var column in columns)
					{
						// Values follow the order of the columns, so Values[k] belongs to
						// Columns[k]. An empty (null) value gives an empty string.
						values.Add(Convert.ToString(instance.GetFormatted(column.Name)));
					}

					results.Add(new EntityInstance
					{
						Id = EntityInstanceIdEncoder.EncodeEntityInstanceId(instance.GetIdentifierValues().ToArray()),
						DisplayName = Convert.ToString(instance.GetFormatted(idColumnName)),
						Values = values.ToArray()
					});
				}
			}

            return new EntitySearchResult
                   {
                       Columns = columns.ToArray(),
                       Results = results.ToArray()
                   };
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Error while searching: " + ex.Message, ex);
        }
    }

    internal static FilterCollection BuildFinderFilters(Entity entity, string query)
    {
        // The filters are edited in place and returned. WildcardFilter is tested first because it
        // is also a ComparisonFilter.
        var filters = entity.GetFinderFilters();
        foreach (var comparisonFilter in filters.OfType<ComparisonFilter>())
        {
            var wildcardFilter = comparisonFilter as WildcardFilter;
            if (wildcardFilter != null)
            {
                // A query "abc" becomes "*abc*", so it matches anywhere in the value.
                wildcardFilter.SystemIndependentValue = "*" + query + "*";
                continue;
            }

            // Only string filters with the Equals operator receive the raw query. All other
            // filters keep their existing values.
            if (comparisonFilter.GetFilterValueType() == typeof(string) && comparisonFilter.Operator == ComparisonFilter.Comparator.Equals)
            {
                comparisonFilter.Value = query;
            }
        }

        return filters;
    }

    /// <summary>
    /// Columns follow the finder view's field order, which also fixes the order of each result's
    /// Values.
    /// </summary>
    internal static List<EntityColumn> GetEntityColumns(Entity entity)
    {
        var columns = new List<EntityColumn>();
        string valueText = null;

        if (entity.GetProperties().TryGetValue("Title", out var title))
        {
            valueText = title.ToString();
        }

        var finderView = entity.GetFinderView();
        for (var i = 0; i < finderView.Fields.Count; i++)
        {
            var field = finderView.Fields[i];

            bool showInPicker = false;
            // The field named by the entity's Title property is always shown in the picker.
            if (field.Name != null && field.Name == valueText)
            {
                showInPicker = true;
            }
            else if (field.TypeDescriptor.GetProperties().TryGetValue("ShowInPicker", out var showInPickerValue))
            {
                // This is true only for a boxed boolean true, so a string "true" gives false.
                showInPicker = true.Equals(showInPickerValue);
            }

            var displayName = "";

			if (field.ContainsLocalizedDisplayName)
			{
				displayName = field.LocalizedDisplayName;
			}
			else
			{
				displayName = field.DefaultDisplayName;
			}

			columns.Add(new EntityColumn(field.Name, displayName, showInPicker));
        }

        return columns;
    }
}
