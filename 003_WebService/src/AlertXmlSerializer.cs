/*
 * Serializes SharePoint alerts to XML and recreates them from it. ExportAlerts writes a list's
 * item or list alerts, with schedule, filter, delivery channel and chosen property-bag values, as
 * ArrayOfAlert. ImportAlert builds a new alert from each such element and answers with
 * ArrayOfAlertAdded, which pairs the source id with the new id or an exception text.
 * ExportAlertStatuses turns off a list's active alerts and reports them as
 * ArrayOfAlertStatusChanged, and ImportAlertStatusChanges reads that report back to reactivate the
 * alerts by id. Every public method except HasOutboundSmsAccount returns ErrorFormatter.Format
 * text instead of XML when an exception escapes, and all XML input is parsed through
 * CreateSafeReader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.MobileMessage;
using Microsoft.SharePoint.Utilities;

public static class AlertXmlSerializer
{
    /// <summary>
    /// Written with WriteRaw ahead of the root element of every XML answer, so the declaration
    /// names utf-8 even though the result is returned as a .NET string.
    /// </summary>
    private const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
    private const string AlertArrayElement = "ArrayOfAlert";
    private const string AlertElement = "alert";
    /// <summary>
    /// Attribute codes of the alert element: ExportAlerts writes them and ImportAlert and its
    /// helpers read them, so a rename must change both sides at once.
    /// </summary>
    private const string AlertFrequencyAttribute = "af";
    private const string AlertTemplateNameAttribute = "atn";
    private const string DayOfWeekAttribute = "dow";
    private const string HourAttribute = "h";
    private const string AlertTypeAttribute = "aty";
    private const string DefaultItemOpenAttribute = "diom";
    private const string DeliveryChannelsAttribute = "adc";
    private const string EventTypeAttribute = "et";
    private const string EventTypeIndexAttribute = "eti";
    private const string FilterShortNameAttribute = "fsn";
    private const string HasMobileUrlAttribute = "hmu";
    private const string IdAttribute = "id";
    private const string ItemIdAttribute = "iid";
    private const string ListIdAttribute = "lid";
    private const string SendUrlInSmsAttribute = "suis";
    private const string StatusAttribute = "s";
    private const string TitleAttribute = "t";
    private const string UserIdAttribute = "uid";
    private const string ViewIdAttribute = "vid";
    private const string MobilePhoneAttribute = "usms";
    private const string FilterPathAttribute = "fp";
    private const string FilterAttribute = "f";
    /// <summary>
    /// Codes of the import answer: sid is the exported alert id, did the new alert id, ex the
    /// exception text of a failed import.
    /// </summary>
    private const string AlertAddedArrayElement = "ArrayOfAlertAdded";
    private const string AlertAddedElement = "AlertAdded";
    private const string UserAttribute = "u";
    private const string ExceptionAttribute = "ex";
    private const string SourceIdAttribute = "sid";
    private const string DestinationIdAttribute = "did";
    /// <summary>
    /// bef and aft carry the integer SPAlertStatus before and after ChangeStatus runs.
    /// </summary>
    private const string StatusChangedArrayElement = "ArrayOfAlertStatusChanged";
    private const string StatusChangedElement = "AlertStatusChanged";
    private const string BeforeAttribute = "bef";
    private const string AfterAttribute = "aft";
    /// <summary>
    /// Element names looked up inside an alert template's XML to list and pick its filter
    /// definitions.
    /// </summary>
    private const string FilterDefinitionElement = "FilterDefinition";
    private const string ShortNameElement = "ShortName";
    private const string QueryElement = "Query";
    /// <summary>
    /// Keys in SPAlert.Properties; FilterIndex is 1-based, and 0 or empty means no template filter.
    /// </summary>
    private const string FilterIndexProperty = "FilterIndex";
    private const string ViewIdProperty = "viewId";
    private const string MobileUrlProperty = "mobileurl";
    private const string DefaultItemOpenProperty = "defaultitemopen";
    private const string SendUrlInSmsProperty = "sendurlinsms";
    private const string EventTypeIndexProperty = "eventtypeindex";
    private const string SiteUrlProperty = "siteurl";
    private const string DispFormUrlProperty = "dispformurl";
    private const string FilterPathProperty = "filterpath";

    public static string ImportAlerts(SPWeb web, string alertsXml)
    {
        string result;
        try
        {
            StringBuilder output = new StringBuilder();
            using (StringReader input = new StringReader(alertsXml))
            using (XmlTextReader reader = CreateSafeReader(input))
            using (StringWriter stringWriter = new StringWriter(output, CultureInfo.InvariantCulture))
            using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
            {
                writer.WriteRaw(XmlDeclaration);
                writer.WriteStartElement(AlertAddedArrayElement);

                // ReadToFollowing finds alert elements at any depth. ImportAlert only reads
                // attributes, so the reader stays on the element and the next call moves past it.
                while (reader.ReadToFollowing(AlertElement))
                {
                    // A failure inside one alert is caught there and written as an ex attribute,
                    // so the loop goes on with the next alert.
                    ImportAlert(web, reader, writer);
                }

                writer.WriteEndElement();
            }

            result = output.ToString();
        }
        catch (Exception ex)
        {
            // Only errors outside a single alert land here, such as malformed XML or a DOCTYPE in
            // the input. The partial output is then dropped.
            result = ErrorFormatter.Format(ex);
        }

        return result;
    }

    public static string ExportItemAlerts(SPWeb web, Guid listId)
    {
        string result;
        try
        {
            result = ExportAlerts(web.Alerts, listId, SPAlertType.Item);
        }
        catch (Exception ex)
        {
            result = ErrorFormatter.Format(ex);
        }
        return result;
    }

    public static string ExportListAlerts(SPWeb web, Guid listId)
    {
        string result;
        try
        {
            result = ExportAlerts(web.Alerts, listId, SPAlertType.List);
        }
        catch (Exception ex)
        {
            result = ErrorFormatter.Format(ex);
        }
        return result;
    }

    public static string ExportAlertStatuses(SPWeb web, Guid listId)
    {
        AlertListUserFilter filter = new AlertListUserFilter();
        filter.ListId = listId;
        string result;
        try
        {
            // Only non-custom, user-owned alerts on the list that are Active right now are taken,
            // so an alert that is already off is not reported.
            List<SPAlert> alerts = web.Alerts.Cast<SPAlert>().Where(filter.IsActiveAlertForList).ToList();
            StringBuilder output = new StringBuilder();
            using (StringWriter stringWriter = new StringWriter(output, CultureInfo.InvariantCulture))
            using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
            {
                writer.WriteRaw(XmlDeclaration);
                writer.WriteStartElement(StatusChangedArrayElement);

                foreach (SPAlert alert in alerts)
                {
                    // The report lists every alert that was switched off. Fed to
                    // ImportAlertStatusChanges, it reactivates the same alerts by their id
                    // attributes.
                    ChangeStatus(alert, SPAlertStatus.Off, writer);
                }

                writer.WriteEndElement();
            }

            result = output.ToString();
        }
        catch (Exception ex)
        {
            result = ErrorFormatter.Format(ex);
        }
        return result;
    }

    public static string ImportAlertStatusChanges(SPWeb web, string statusesXml)
    {
        string result;
        try
        {
            StringBuilder output = new StringBuilder();
            using (StringReader input = new StringReader(statusesXml))
            using (XmlTextReader reader = CreateSafeReader(input))
            using (StringWriter stringWriter = new StringWriter(output, CultureInfo.InvariantCulture))
            using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
            {
                writer.WriteRaw(XmlDeclaration);
                writer.WriteStartElement(StatusChangedArrayElement);

                while (reader.ReadToFollowing(StatusChangedElement))
                {
                    // A missing or malformed id throws outside the inner try, and that ends the
                    // whole call with the error text.
                    Guid alertId = new Guid(reader.GetAttribute(IdAttribute));

                    try
                    {
                        // Each listed id is set to Active whatever its bef value was.
                        ChangeStatus(web.Alerts[alertId], SPAlertStatus.Active, writer);
                    }
                    catch
                    {
                    }
                }

                writer.WriteEndElement();
            }

            result = output.ToString();
        }
        catch (Exception ex)
        {
            result = ErrorFormatter.Format(ex);
        }
        return result;
    }

    public static bool HasOutboundSmsAccount(SPWeb web)
    {
        // The web application's own SMS account is used first, then the one of the farm's central
        // administration web application.
        SPMobileMessagingAccount account = web.Site.WebApplication.OutboundSmsServiceAccount;
        // The cast to object makes this a reference comparison, whatever equality operator the
        // type defines.
        if ((object)account == null)
        {
            account = SPAdministrationWebApplication.Local.OutboundSmsServiceAccount;
        }

        if ((object)account == null)
        {
            return false;
        }
        return account.IsValidAccount();
    }

    private static XmlTextReader CreateSafeReader(TextReader input)
    {
        // With ProhibitDtd set, the reader throws an XmlException when the text has a DOCTYPE
        // declaration.
        return new XmlTextReader(input)
        {
            ProhibitDtd = true
        };
    }

    private static void ImportAlert(SPWeb web, XmlTextReader reader, XmlWriter writer)
    {
        try
        {
            writer.WriteStartElement(AlertAddedElement);
            // sid is written before any step that can fail, so even a failed entry can be matched
            // to its source alert.
            writer.WriteAttributeString(SourceIdAttribute, reader.GetAttribute(IdAttribute));

            SPUser user = web.AllUsers.GetByID(reader.GetIntAttribute(UserIdAttribute));
            writer.WriteAttributeString(UserAttribute, user.LoginName);

            // The steps below depend on their order. AlertType must be set before SetAlertTarget,
            // which switches on it. The template and list must be set before ReadFilter and
            // HasMobileView, which use them. DeliveryChannels must be set before UpdateMobilePhone
            // checks it.
            SPAlert alert = user.Alerts.Add();
            alert.Title = reader.GetAttribute(TitleAttribute);
            writer.WriteAttributeString(TitleAttribute, alert.Title);
            alert.AlertType = (SPAlertType)reader.GetIntAttribute(AlertTypeAttribute);
            alert.EventType = (SPEventType)reader.GetIntAttribute(EventTypeAttribute);
            alert.AlertFrequency = (SPAlertFrequency)reader.GetIntAttribute(AlertFrequencyAttribute);
            alert.Status = (SPAlertStatus)reader.GetIntAttribute(StatusAttribute);
            // The exported filter text is applied first, and ReadFilter overwrites it only when it
            // builds a non-empty query from a short name or a view.
            alert.Filter = reader.GetAttribute(FilterAttribute);
            SetAlertTarget(web, reader, alert);
            SetAlertTemplate(web, reader, alert);
            SetAlertTime(alert, reader);
            alert.DeliveryChannels = (SPAlertDeliveryChannels)reader.GetIntAttribute(DeliveryChannelsAttribute);
            UpdateMobilePhone(web, reader, alert);
            ReadFilter(reader, alert);

            // The hmu attribute must be present as true or false, or GetBoolAttribute throws and
            // the alert is reported as failed.
            if (reader.GetBoolAttribute(HasMobileUrlAttribute) && HasMobileView(alert.List))
            {
                alert.Properties.Add(MobileUrlProperty, SPHttpUtility.UrlPathEncode(SPMobileUtility.GetApplicationPath(), true, true));
            }

            ReadProperty(reader, DefaultItemOpenAttribute, alert, DefaultItemOpenProperty);
            ReadProperty(reader, SendUrlInSmsAttribute, alert, SendUrlInSmsProperty);
            ReadProperty(reader, EventTypeIndexAttribute, alert, EventTypeIndexProperty);
            ReadProperty(reader, FilterPathAttribute, alert, FilterPathProperty);
            alert.Properties[SiteUrlProperty] = GetSiteRootUrl(alert.List.ParentWeb.Site);

            SPForm displayForm = alert.List.Forms[PAGETYPE.PAGE_DISPLAYFORM];
            if ((object)displayForm != null)
            {
                alert.Properties[DispFormUrlProperty] = displayForm.Url;
            }

            // The property bag is saved before the alert itself. Update(false) stores the alert
            // without requesting the confirmation mail.
            alert.Properties.Update();
            alert.Update(false);
            writer.WriteAttributeString(DestinationIdAttribute, alert.ID.ToString());
        }
        catch (Exception ex)
        {
            writer.WriteAttributeString(ExceptionAttribute, ex.ToString());
        }
        finally
        {
            // Closes the AlertAdded element on success and on failure alike. This works because
            // only attributes are ever written into it.
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Returns one entry per FilterDefinition in document order, with an empty string for a
    /// definition without a ShortName. Positions therefore match the index GetFilterQuery counts.
    /// </summary>
    private static IList<string> GetFilterShortNames(string templateXml)
    {
        List<string> shortNames = new List<string>();
        using (StringReader input = new StringReader(templateXml))
        using (XmlTextReader reader = CreateSafeReader(input))
        {
            while (reader.ReadToFollowing(FilterDefinitionElement))
            {
                // ReadString returns the text content of the ShortName element.
                shortNames.Add(reader.ReadToDescendant(ShortNameElement) ? reader.ReadString() : string.Empty);
            }
        }
        return shortNames;
    }

    /// <summary>
    /// filterIndex is 0-based. It returns the outer XML of the first Query inside that definition,
    /// or an empty string when the definition or the Query is absent.
    /// </summary>
    private static string GetFilterQuery(string templateXml, int filterIndex)
    {
        using (StringReader input = new StringReader(templateXml))
        using (XmlTextReader reader = CreateSafeReader(input))
        {
            int index = 0;
            while (reader.ReadToFollowing(FilterDefinitionElement))
            {
                if (filterIndex == index)
                {
                    // The chosen definition is parsed on its own, so the search for Query cannot
                    // run into the next definition.
                    using (StringReader definitionInput = new StringReader(reader.ReadOuterXml()))
                    using (XmlTextReader definitionReader = CreateSafeReader(definitionInput))
                    {
                        return definitionReader.ReadToFollowing(QueryElement) ? definitionReader.ReadOuterXml() : string.Empty;
                    }
                }
                index++;
            }
        }
        return string.Empty;
    }

    private static string ExportAlerts(SPAlertCollection alertCollection, Guid listId, SPAlertType alertType)
    {
        AlertTypeFilter filter = new AlertTypeFilter();
        filter.AlertType = alertType;
        filter.ListId = listId;

        // UserId 0 excludes alerts without a user owner, matching what ImportAlert needs to look
        // up a user by uid.
        List<SPAlert> alerts = alertCollection.Cast<SPAlert>().Where(filter.MatchesListAndType).ToList();

        StringBuilder output = new StringBuilder();
        using (StringWriter stringWriter = new StringWriter(output, CultureInfo.InvariantCulture))
        using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
        {
            writer.WriteRaw(XmlDeclaration);
            writer.WriteStartElement(AlertArrayElement);

            foreach (SPAlert alert in alerts)
            {
                writer.WriteStartElement(AlertElement);
                writer.WriteAttributeString(ListIdAttribute, alert.ListID.ToString());

                if (alert.AlertType == SPAlertType.Item)
                    writer.WriteAttributeString(ItemIdAttribute, alert.ItemID.ToString(CultureInfo.InvariantCulture));
                else
                    writer.WriteAttributeString(ItemIdAttribute, "0");

                writer.WriteAttributeString(AlertFrequencyAttribute, ((int)alert.AlertFrequency).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(AlertTemplateNameAttribute, alert.AlertTemplateName);
                writer.WriteAttributeString(AlertTypeAttribute, ((int)alert.AlertType).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(EventTypeAttribute, ((int)alert.EventType).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(IdAttribute, alert.ID.ToString());
                writer.WriteAttributeString(StatusAttribute, ((int)alert.Status).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(TitleAttribute, alert.Title);
                writer.WriteAttributeString(UserIdAttribute, alert.UserId.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(FilterAttribute, alert.Filter);

                // Immediate alerts have no schedule, so the current day and hour are written only
                // to fill dow and h. SetAlertTime ignores them on import.
                DateTime alertTime = DateTime.Now;

                if (alert.AlertFrequency != SPAlertFrequency.Immediate)
                    alertTime = alert.AlertTime;

                // dow is the enum name, for example Monday. Import parses it with case ignored.
                writer.WriteAttributeString(DayOfWeekAttribute, alertTime.DayOfWeek.ToString());
                writer.WriteAttributeString(HourAttribute, alertTime.Hour.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString(DeliveryChannelsAttribute, ((int)alert.DeliveryChannels).ToString(CultureInfo.InvariantCulture));
                WriteMobilePhone(writer, alert);
                WriteFilterAttributes(writer, alert);
                // hmu is always written, as true or false, because import requires it.
                writer.WriteAttributeString(HasMobileUrlAttribute, alert.Properties.ContainsKey(MobileUrlProperty).ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                WriteProperty(writer, DefaultItemOpenAttribute, alert, DefaultItemOpenProperty);
                WriteProperty(writer, SendUrlInSmsAttribute, alert, SendUrlInSmsProperty);
                WriteProperty(writer, EventTypeIndexAttribute, alert, EventTypeIndexProperty);
                WriteProperty(writer, FilterPathAttribute, alert, FilterPathProperty);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        return output.ToString();
    }

    /// <summary>
    /// Omits the attribute when the key is absent. A null value is written as empty, and
    /// ReadProperty then skips it, so it is not recreated. Other values are lowercased.
    /// </summary>
    private static void WriteProperty(XmlWriter writer, string attributeName, SPAlert alert, string propertyName)
    {
        if (!alert.Properties.ContainsKey(propertyName))
        {
            return;
        }

        writer.WriteAttributeString(attributeName, alert.Properties[propertyName] != null ? alert.Properties[propertyName].ToLowerInvariant() : string.Empty);
    }

    /// <summary>
    /// FilterIndex n between 1 and the number of filter definitions is exported as the short name
    /// at position n-1. A larger value means a view-based filter, and the view id is exported
    /// instead. For example, with 3 definitions, index 2 gives the second short name and index 4
    /// gives vid.
    /// </summary>
    private static void WriteFilterAttributes(XmlWriter writer, SPAlert alert)
    {
        if (!alert.Properties.ContainsKey(FilterIndexProperty) || alert.AlertTemplate == null || alert.AlertTemplate.Xml == null)
        {
            return;
        }

        string filterIndexText = alert.Properties[FilterIndexProperty];
        if (string.IsNullOrEmpty(filterIndexText) || filterIndexText == "0")
        {
            return;
        }

        // Here the text is neither empty nor "0", and int.Parse throws on non-numeric text.
        int filterIndex = int.Parse(alert.Properties[FilterIndexProperty]);
        IList<string> shortNames = GetFilterShortNames(alert.AlertTemplate.Xml);

        if (filterIndex > 0 && filterIndex <= shortNames.Count)
        {
            writer.WriteAttributeString(FilterShortNameAttribute, shortNames[filterIndex - 1]);
            return;
        }

        if (alert.Properties.ContainsKey(ViewIdProperty))
        {
            writer.WriteAttributeString(ViewIdAttribute, alert.Properties[ViewIdProperty]);
        }
    }

    /// <summary>
    /// The inverse of WriteFilterAttributes: a short name wins over a view id. Short names are
    /// matched against the template's Xml, while the query is taken from the localized XML of the
    /// list's web at the same position.
    /// </summary>
    private static void ReadFilter(XmlReader reader, SPAlert alert)
    {
        int filterIndex = 0;
        string query = string.Empty;
        string shortName = reader.GetAttribute(FilterShortNameAttribute);
        string viewIdText = reader.GetAttribute(ViewIdAttribute);
        Guid viewId = string.IsNullOrEmpty(viewIdText) ? Guid.Empty : new Guid(viewIdText);

        if (!string.IsNullOrEmpty(shortName))
        {
            int index = GetFilterShortNames(alert.AlertTemplate.Xml).IndexOf(shortName);
            // An unknown short name fails this alert's import instead of silently dropping the
            // filter.
            if (index == -1)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The filter definition with the short name '{0}' could not be found in alert template name '{1}'.", shortName, alert.AlertTemplateName));
            }

            query = GetFilterQuery(alert.AlertTemplate.GetLocalizedXml(alert.List.ParentWeb.Language), index);
            // Stored 1-based, for example position 1 becomes FilterIndex 2.
            filterIndex = index + 1;
        }
        else if (viewId != Guid.Empty)
        {
            IList<string> shortNames = GetFilterShortNames(alert.AlertTemplate.Xml);
            alert.Properties[ViewIdProperty] = viewId.ToString();
            query = GetViewDateRangeQuery(alert.List.Views[viewId]);
            // A view filter gets the index just past the last definition, which is what makes
            // WriteFilterAttributes fall back to vid on export.
            filterIndex = shortNames.Count + 1;
        }

        if (!string.IsNullOrEmpty(query))
        {
            // The filter text is used only when a query was built. Otherwise the f attribute set
            // earlier stays.
            alert.Filter = ReplaceUserIdInFilter(query, alert.User.Name);
        }

        // Written in every case, so an alert without a short name or view ends with FilterIndex 0.
        alert.Properties[FilterIndexProperty] = filterIndex.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the view's Where condition wrapped in Query, dropping the Where tag and siblings
    /// such as OrderBy. For example,
    /// &lt;Where&gt;&lt;Eq&gt;…&lt;/Eq&gt;&lt;/Where&gt;&lt;OrderBy&gt;…&lt;/OrderBy&gt; becomes
    /// &lt;Query&gt;&lt;Eq&gt;…&lt;/Eq&gt;&lt;/Query&gt;. It returns null for a missing view,
    /// missing query or missing Where.
    /// </summary>
    private static string GetViewDateRangeQuery(SPView view)
    {
        if ((object)view == null || view.Query == null)
        {
            return null;
        }

        // A view whose query text has a DateRangesOverlap element after its start yields null, so
        // no filter is taken from it.
        if (view.Query.IndexOf("<DateRangesOverlap>", StringComparison.OrdinalIgnoreCase) > 0)
        {
            return null;
        }

        // A null resolver keeps LoadXml from fetching external resources.
        XmlDocument document = new XmlDocument()
        {
            XmlResolver = null
        };
        // view.Query holds sibling elements without a root, so it is wrapped before parsing.
        document.LoadXml("<Query>" + view.Query + "</Query>");
        XmlNode whereNode = document.SelectSingleNode("Query/Where");

        if (whereNode == null)
        {
            return null;
        }

        return "<Query>" + whereNode.InnerXml + "</Query>";
    }

    private static void SetAlertTarget(SPWeb web, XmlTextReader reader, SPAlert alert)
    {
        // The list must exist on the target web under the exported list id.
        SPList list = web.Lists[new Guid(reader.GetAttribute(ListIdAttribute))];
        switch (alert.AlertType)
        {
            case SPAlertType.List:
                alert.List = list;
                return;
            // Custom alerts are rejected, and the message is reported in the ex attribute.
            case SPAlertType.Custom:
                throw new NotSupportedException("Custom alerts are not supported by the Pelmetro extension.");
            case SPAlertType.Item:
                // The item must exist in that list under the exported iid.
                alert.Item = list.GetItemById(reader.GetIntAttribute(ItemIdAttribute));
                return;
        }
    }

    private static void SetAlertTemplate(SPWeb web, XmlTextReader reader, SPAlert alert)
    {
        AlertTemplateFilter filter = new AlertTemplateFilter();
        filter.TemplateName = reader.GetAttribute(AlertTemplateNameAttribute);
        // Templates are read from the web service above the site's web application, so the name is
        // looked up farm-wide. The first case-insensitive match is used.
        SPAlertTemplateCollection templates = new SPAlertTemplateCollection((SPWebService)web.Site.WebApplication.Parent);
        alert.AlertTemplate = ((IEnumerable<SPAlertTemplate>)templates).FirstOrDefault(filter.MatchesTemplateName);

        if (alert.AlertTemplate == null)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The alert template name '{0}' could not be found on this farm.", filter.TemplateName));
        }
    }

    /// <summary>
    /// Sets the next send time from dow and h, at least one minute from now. Daily ignores dow for
    /// the date but still parses it, so the attribute must be present for any scheduled alert.
    /// </summary>
    private static void SetAlertTime(SPAlert alert, XmlTextReader reader)
    {
        if (alert.AlertFrequency == SPAlertFrequency.Immediate)
        {
            return;
        }

        DayOfWeek dayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), reader.GetAttribute(DayOfWeekAttribute), true);
        int hour = reader.GetIntAttribute(HourAttribute);
        // An h outside 0 to 23 makes the DateTime constructor throw.
        DateTime alertTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, 0, 0);

        if (alert.AlertFrequency == SPAlertFrequency.Weekly)
        {
            // Moves forward to the requested weekday. A date reached this way is always later than
            // today.
            while (alertTime.DayOfWeek != dayOfWeek)
            {
                alertTime += new TimeSpan(24, 0, 0);
            }
        }

        // Example at Wednesday 14:30. Daily with h 9 gives Thursday 09:00. Weekly Wednesday with h
        // 9 gives next Wednesday 09:00. Weekly Wednesday with h 16 stays today at 16:00.
        if (alertTime < DateTime.Now.AddMinutes(1.0))
        {
            if (alert.AlertFrequency == SPAlertFrequency.Daily)
            {
                alertTime += new TimeSpan(24, 0, 0);
            }
            else if (dayOfWeek == DateTime.Now.DayOfWeek)
            {
                alertTime += new TimeSpan(168, 0, 0);
            }
        }

        alert.AlertTime = alertTime;
    }

    private static void UpdateMobilePhone(SPWeb web, XmlTextReader reader, SPAlert alert)
    {
        // Applies only when the channels equal Sms exactly.
        if (alert.DeliveryChannels != SPAlertDeliveryChannels.Sms)
        {
            return;
        }

        // An exported phone is stored on the user only when the user has none. Any failure is
        // ignored, so it never fails the alert import.
        string mobilePhone = reader.GetAttribute(MobilePhoneAttribute);
        if (string.IsNullOrEmpty(mobilePhone))
        {
            return;
        }

        try
        {
            SPListItem userItem = web.SiteUserInfoList.GetItemById(alert.UserId);
            object currentPhone = userItem["MobilePhone"];

            // The phone is written only when the user has none stored (null or an empty string).
            if (currentPhone == null || string.IsNullOrEmpty(currentPhone as string))
            {
                userItem["MobilePhone"] = mobilePhone;
                userItem.Update();
            }
        }
        catch
        {
        }
    }

    private static void WriteMobilePhone(XmlWriter writer, SPAlert alert)
    {
        if (alert.DeliveryChannels != SPAlertDeliveryChannels.Sms)
        {
            return;
        }

        try
        {
            // The phone is read from the user information list of the alert's list web. A failure
            // leaves usms out, and a missing value writes it empty.
            string mobilePhone = alert.List.ParentWeb.SiteUserInfoList.GetItemById(alert.UserId)["MobilePhone"] as string;
            if (mobilePhone == null)
            {
                mobilePhone = string.Empty;
            }

            writer.WriteAttributeString(MobilePhoneAttribute, mobilePhone);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces a filter's current-user placeholder, matched with case ignored, with the owner's
    /// name as a string value. For example, &lt;Value type="integer"&gt;&lt;UserID
    /// /&gt;&lt;/Value&gt; becomes &lt;Value Type="string"&gt;name&lt;/Value&gt;.
    /// </summary>
    private static string ReplaceUserIdInFilter(string filter, string userName)
    {
        return Regex.Replace(filter, "type=\"integer\"><UserID />", "Type=\"string\">" + userName, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static void ReadProperty(XmlReader reader, string attributeName, SPAlert alert, string propertyName)
    {
        string value = reader.GetAttribute(attributeName);
        if (!string.IsNullOrEmpty(value))
        {
            alert.Properties[propertyName] = value;
        }
    }

    private static string GetSiteRootUrl(SPSite site)
    {
        // The capacity is only a preallocation. Protocol already ends in a colon, such as
        // "https:".
        StringBuilder url = new StringBuilder(site.Protocol, 512);
        url.Append("//");
        url.Append(site.HostName);

        bool isHttp = string.Compare(site.Protocol, "http:", StringComparison.OrdinalIgnoreCase) == 0;
        bool isHttps = string.Compare(site.Protocol, "https:", StringComparison.OrdinalIgnoreCase) == 0;

        // The port is appended only when it is not the default for http (80) or https (443). Other
        // protocols never get one.
        if ((isHttp && site.Port != 80) || (!isHttp && isHttps && site.Port != 443))
        {
            url.Append(":");
            url.Append(site.Port);
        }

        return url.ToString();
    }

    private static bool HasMobileView(SPList list)
    {
        return (object)SPMobileUtility.GetMobileViewFromList(list) != null;
    }

    /// <summary>
    /// Writes bef from the stored status before the change, then aft in finally from the alert's
    /// status after the attempt, so aft is present even after an exception.
    /// </summary>
    private static void ChangeStatus(SPAlert alert, SPAlertStatus status, XmlWriter writer)
    {
        writer.WriteStartElement(StatusChangedElement);
        try
        {
            // A failure while the attributes are read, such as the owner lookup, is reported on
            // this element like a failed update, and the element is still closed below.
            writer.WriteAttributeString(IdAttribute, alert.ID.ToString());
            writer.WriteAttributeString(UserAttribute, alert.User.LoginName);
            writer.WriteAttributeString(TitleAttribute, alert.Title);
            writer.WriteAttributeString(BeforeAttribute, ((int)alert.Status).ToString(CultureInfo.InvariantCulture));
            alert.Status = status;
            alert.Update(false);
        }
        catch (Exception ex)
        {
            writer.WriteAttributeString(ExceptionAttribute, ex.ToString());
        }
        finally
        {
            writer.WriteAttributeString(AfterAttribute, ((int)alert.Status).ToString(CultureInfo.InvariantCulture));
        }

        // Outside the try, so an error thrown while writing aft leaves the element open.
        writer.WriteEndElement();
    }

    /// <summary>
    /// An extension method used as reader.GetIntAttribute. A missing, empty or non-integer
    /// attribute throws, for example value '' for an absent uid, and ImportAlert reports that in
    /// ex.
    /// </summary>
    private static int GetIntAttribute(this XmlReader reader, string attributeName)
    {
        string value = reader.GetAttribute(attributeName);
        int result;
        if (!string.IsNullOrEmpty(value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The value '{0}' of the attribute {1} could not be parsed as an integer.", value, attributeName));
    }

    /// <summary>
    /// bool.TryParse accepts true or false in any case, as ExportAlerts writes them lowercased.
    /// </summary>
    private static bool GetBoolAttribute(this XmlReader reader, string attributeName)
    {
        string value = reader.GetAttribute(attributeName);
        bool result;
        if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out result))
        {
            return result;
        }

        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The value '{0}' of the attribute {1} could not be parsed as a boolean.", value, attributeName));
    }

    /// <summary>
    /// Holds the list id for the predicate passed to Where in ExportAlertStatuses.
    /// </summary>
    private sealed class AlertListUserFilter
    {
        public Guid ListId;

        internal bool IsActiveAlertForList(SPAlert alert)
        {
            return alert.AlertType != SPAlertType.Custom
                && alert.ListID == this.ListId
                && alert.UserId != 0
                && alert.Status == SPAlertStatus.Active;
        }
    }

    /// <summary>
    /// Holds list id and alert type for the predicate used by ExportAlerts.
    /// </summary>
    private sealed class AlertTypeFilter
    {
        public SPAlertType AlertType;
        public Guid ListId;

        internal bool MatchesListAndType(SPAlert alert)
        {
            return alert.AlertType == this.AlertType
                && alert.ListID == this.ListId
                && alert.UserId != 0;
        }
    }

    /// <summary>
    /// Holds the template name for the FirstOrDefault lookup in SetAlertTemplate. The comparison
    /// ignores case.
    /// </summary>
    private sealed class AlertTemplateFilter
    {
        public string TemplateName;

        internal bool MatchesTemplateName(SPAlertTemplate template)
        {
            return string.Compare(template.Name, this.TemplateName, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
