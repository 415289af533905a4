/*
 * Exports the workflow history of one workflow association from the content database as nested
 * XML, imports such XML back, and reads and saves workflow constants. Export runs a single joined
 * query sorted by the key of each level and walks the rows, remembering the last key seen per
 * level to decide when to close and open elements. Import streams the elements in document order
 * and inserts one row per element, passing each new identity key down to the elements that follow.
 * Custom outcomes travel as names and are mapped to ids through a ConfiguredOutcomes dictionary
 * that is loaded lazily, once per export or import call. All SQL runs against the content database
 * of the given web.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Nintex.Workflow;
using Nintex.Workflow.Administration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Pelmetro.WebService.Entities;

public static class WorkflowHistoryExporter
{
    /// <summary>
    /// Command timeout for the export query, in seconds (840 s is 14 minutes), because one query
    /// returns the whole history of an association.
    /// </summary>
    private const int QueryTimeOut = 840;
    /// <summary>
    /// Bit mask tested against wi.State in the export query: an instance whose State shares any set
    /// bit with this value is left out.
    /// </summary>
    private const int ExcludedStates = 2050;
    /// <summary>
    /// Passed as the single argument to the DecryptValueField(string) overload when reflection
    /// finds it.
    /// </summary>
    private const string DecryptionAlgorithm = "des";

    /// <summary>
    /// Every column of the export query, qualified by table alias. Each is also used as its own
    /// column alias, so the reader can tell apart columns that several tables share, such as
    /// InstanceID, EntryTime, Outcome or CustomOutcome.
    /// </summary>
    private static readonly string[] SelectColumns = new[]
    {
        "wi.InstanceID",
        "wi.XOML",
        "wi.SiteID",
        "wi.ListID",
        "wi.ItemID",
        "wi.WebID",
        "wi.StartTime",
        "wi.WorkflowInstanceID",
        "wi.WorkflowInitiator",
        "wi.WorkflowName",
        "wi.WorkflowID",
        "wi.State",
        "wi.Rules",
        "wi.ConfigXml",
        "wi.ExpectedDuration",
        "wi.TaskListID",
        "wi.WebApplicationID",
        "wi.HistoryListID",
        "wi.ItemDeleted",
        "wp.WorkflowProgressID",
        "wp.InstanceID",
        "wp.ActivityID",
        "wp.ActivityComplete",
        "wp.TimeStamp",
        "wp.SequenceID",
        "wp.CurrentActivityTitle",
        "wp.ExpectedDuration",
        "hw.HumanWorkflowID",
        "hw.ApprovalType",
        "hw.EntryTime",
        "hw.ExitTime",
        "hw.Outcome",
        "hw.WorkflowProgressID",
        "hw.ApprovalData",
        "hw.TaskType",
        "hw.CustomOutcome",
        "hw.OutcomeAchieved",
        "hwa.ApproverID",
        "hwa.HumanWorkflowID",
        "hwa.Username",
        "hwa.EmailAddress",
        "hwa.EntryTime",
        "hwa.ExitTime",
        "hwa.Comments",
        "hwa.Outcome",
        "hwa.AllowDelegation",
        "hwa.IsDomainGroup",
        "hwa.IsSPGroup",
        "hwa.SPTaskID",
        "hwa.TaskDeleted",
        "hwa.NeedsProcessing",
        "hwa.NoLongerRequiredVariablesReplaced",
        "hwa.NoLongerRequiredMessageTemplate",
        "hwa.ApprovalRequiredMessageTemplate",
        "hwa.TaskLocked",
        "hwa.CustomOutcome",
        "dh.DelegationHistoryID",
        "dh.Username",
        "dh.Delegate",
        "dh.ApproverID",
        "dh.DelegationDate",
        "dh.Comment",
        "wi.Category",
        "wi.ContextData",
        "hwa.ApprovalRequiredVariablesReplaced"
    };

    /// <summary>
    /// Looked up once. It is null when WorkflowConstant has no public instance DecryptValueField
    /// taking one string, and UpdateConstant then calls the parameterless form instead.
    /// </summary>
    private static readonly MethodInfo DecryptValueFieldMethod = typeof(WorkflowConstant).GetMethod("DecryptValueField", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
    
    /// <summary>
    /// Returns the constants that apply to this web and its site collection, each mapped by
    /// CreateConstant, so sensitive values come back in encrypted form.
    /// </summary>
    public static NintexConstant[] GetNintexConstants(SPWeb web)
    {
        return WorkflowConstantCollection.GetWorkflowConstants(web.ID, web.Site.ID).Select(CreateConstant).ToArray();
    }
    
    /// <summary>
    /// Builds a WorkflowConstant from the incoming description, saves it, applies usage security
    /// when SpecificUsers is requested, and returns the saved constant mapped back through
    /// CreateConstant.
    /// </summary>
    public static NintexConstant UpdateConstant(SPWeb web, NintexConstant constant)
    {
        var id = Guid.Empty;
        var siteId = Guid.Empty;
        WorkflowConstantScope? scope = constant.Scope;

        // Web scope stores both the web id and the site id, SiteCollection stores only the site
        // id, and Farm or a null scope leaves both as Guid.Empty.
        switch (scope)
        {
            case WorkflowConstantScope.Web:
                id = web.ID;
                siteId = web.Site.ID;
                break;
            case WorkflowConstantScope.SiteCollection:
                siteId = web.Site.ID;
                break;
        }

        // The type is converted by name, ignoring case. A NintexWorkflowConstantType name with no
        // counterpart in WorkflowConstant.WorkflowConstantType makes Enum.Parse throw
        // ArgumentException. AdminOnly is true only for the AdminOnly permission type.
        var workflowConstant = new WorkflowConstant(constant.Title, constant.Description, constant.Value, constant.IsSensitive, siteId, id, (WorkflowConstant.WorkflowConstantType)Enum.Parse(typeof(WorkflowConstant.WorkflowConstantType), constant.Type.ToString(), true), constant.PermissionType == NintexWorkflowPermissionType.AdminOnly);

        // CreateConstant hands out Value after EncryptValueField under these same three
        // conditions. This branch applies the matching DecryptValueField to the incoming value
        // before it is saved.
        if (constant.IsSensitive || constant.Type == NintexWorkflowConstantType.Credential || constant.Type == NintexWorkflowConstantType.SecureString)
        {
            if (DecryptValueFieldMethod != null)
            {
                DecryptValueFieldMethod.Invoke(workflowConstant, new object[] { DecryptionAlgorithm });
            }
            else
            {
                workflowConstant.DecryptValueField();
            }
        }

        // Saves the constant. The usage security below is changed on a copy loaded again by Id
        // after this call.
        workflowConstant.Update();
        
        // AdminOnly and Everyone add no usage security here. CreateConstant later derives the
        // permission type from AdminOnly and from whether any usage entries exist.
        if (constant.PermissionType == NintexWorkflowPermissionType.SpecificUsers)
        {
            workflowConstant = WorkflowConstant.Retrieve(workflowConstant.Id);

            // Add the current user to the constant permissions first, so we don't lock ourselves out.
            var loginName = web.CurrentUser.LoginName.Split('|').Last().ToUpperInvariant();
            workflowConstant.UsageSecurity.Add(new WorkflowConstantSecurity(loginName, false, false));

            foreach (var principal in constant.UsageSecurity)
            {
                // Skips a principal whose login name is already present, ignoring case. This
                // covers the current user added above as well as repeated entries in the request.
                if (workflowConstant.UsageSecurity.All(p => !p.Username.Equals(principal.LoginName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The two flags record a security group versus a SharePoint group. Any other
                    // principal type is stored as a plain user.
                    var permission = new WorkflowConstantSecurity(principal.LoginName, principal.PrincipalType == SPPrincipalType.SecurityGroup, principal.PrincipalType == SPPrincipalType.SharePointGroup);

                    workflowConstant.UsageSecurity.Add(permission);
                }
            }

            // Saves the collection of security entries. Without this call the added entries are
            // not persisted.
            workflowConstant.UsageSecurity.Update();
        }

        return CreateConstant(workflowConstant);
    }
    
    /// <summary>
    /// Maps a stored constant to the service entity. For sensitive, Credential or SecureString
    /// constants it first calls EncryptValueField on the passed object, so the returned Value holds
    /// the encrypted form and the passed constant is changed.
    /// </summary>
    private static NintexConstant CreateConstant(WorkflowConstant constant)
    {
        if (constant.Sensitive || constant.Type == WorkflowConstant.WorkflowConstantType.Credential || constant.Type == WorkflowConstant.WorkflowConstantType.SecureString)
        {
            constant.EncryptValueField();
        }

        var result = new NintexConstant();

        result.Title = constant.Title;
        result.Description = constant.Description;
        result.Value = constant.Value;
        result.Id = constant.Id;
        result.IsSensitive = constant.Sensitive;
        // Converted by enum name, ignoring case, the reverse of the conversion in UpdateConstant.
        result.Type = (NintexWorkflowConstantType)Enum.Parse(typeof(NintexWorkflowConstantType), constant.Type.ToString(), true);

        PrincipalInformation[] usageSecurity;
        
        // A null UsageSecurity becomes an empty array, so callers never see null.
        if (constant.UsageSecurity != null)
        {
            usageSecurity = constant.UsageSecurity.Select(PrincipalInformationFromWorkflowConstantUserSecurity).ToArray();
        }
        else
        {
            usageSecurity = new PrincipalInformation[0];
        }
        
        result.UsageSecurity = usageSecurity;
        
        // AdminOnly takes precedence. Otherwise any usage entry means SpecificUsers, and no
        // entries mean Everyone. A constant saved by UpdateConstant with SpecificUsers therefore
        // reads back as SpecificUsers, because the current user is always added.
        if (constant.AdminOnly)
        {
            result.PermissionType = NintexWorkflowPermissionType.AdminOnly;
        }
        else if (result.UsageSecurity.Any())
        {
            result.PermissionType = NintexWorkflowPermissionType.SpecificUsers;
        }
        else
        {
            result.PermissionType = NintexWorkflowPermissionType.Everyone;
        }

        // IsSite maps to Web scope and IsSiteCollection to SiteCollection. A constant with neither
        // flag is reported as Farm.
        if (constant.IsSite)
        {
            result.Scope = WorkflowConstantScope.Web;
        }
        else if (constant.IsSiteCollection)
        {
            result.Scope = WorkflowConstantScope.SiteCollection;
        }
        else
        {
            result.Scope = WorkflowConstantScope.Farm;
        }
        
        return result;
    }
    
    /// <summary>
    /// Builds principal information from a security entry, which carries only a user name and two
    /// group flags.
    /// </summary>
    private static PrincipalInformation PrincipalInformationFromWorkflowConstantUserSecurity(WorkflowConstantSecurity securityInformation)
    {
        // No SharePoint principal id is looked up, so Id is -1, and the stored name serves as both
        // display name and login name.
        var result = new PrincipalInformation
        {
            Id = -1,
            DisplayName = securityInformation.Username,
            LoginName = securityInformation.Username
        };
            
        // Checked in this order, so an entry flagged as both kinds of group is reported as a
        // security group.
        if (securityInformation.IsDomainGroup)
        {
            result.PrincipalType = SPPrincipalType.SecurityGroup;
        }
        else if (securityInformation.IsSPGroup)
        {
            result.PrincipalType = SPPrincipalType.SharePointGroup;
        }
        else
        {
            result.PrincipalType = SPPrincipalType.User;
        }
        
        return result;
    }
        
    /// <summary>
    /// Runs one query over the instance, progress, human workflow, approver and delegation tables
    /// for the given workflow, list and association name. Consecutive rows are folded into nested
    /// WorkflowInstance, WorkflowProgress, HumanWorkflow and Approver elements, with Delegation
    /// leaves under each approver, and the XML text is returned.
    /// </summary>
    public static string BuildHistoryXml(SPWeb web, Guid workflowId, Guid listId, string associationName)
    {
        var sb = new StringBuilder();
        using (var sw = new StringWriter(sb, CultureInfo.InvariantCulture))
        {
            using (var xmlWriter = new XmlTextWriter(sw))
            {
                // Depth counts the open elements: 1 for WorkflowHistory, 2 instance, 3 progress, 4
                // human workflow, 5 approver. Delegation elements are opened and closed at once
                // and never change it.
                int depth = 1;
                // Written as raw text, so the declaration states utf-8 whatever encoding the
                // underlying StringWriter reports.
                xmlWriter.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                xmlWriter.WriteStartElement("WorkflowHistory");
                
                // Id-to-name map of custom outcomes, loaded on the first positive CustomOutcome
                // value and reused for the rest of the export.
                IDictionary<int, string> configuredOutcomes = null;

                using (var command = new SqlCommand { CommandTimeout = QueryTimeOut })
                {
                    // LEFT JOINs keep instances with no progress, progress with no human workflow,
                    // and so on, filling the missing levels with NULL. ORDER BY keeps the rows of
                    // each instance, progress, human workflow and approver together and ascending,
                    // which the change detection in the loop depends on.
                    command.CommandText = "SELECT " + string.Join(", ", SelectColumns.Select(c => c + " AS '" + c + "'").ToArray()) +
                        "\r\n                                        FROM WorkflowInstance wi\r\n\t                                        LEFT JOIN WorkflowProgress wp ON wp.InstanceID = wi.InstanceID\r\n\t                                        LEFT JOIN HumanWorkflow hw ON hw.WorkflowProgressID = wp. WorkflowProgressID\r\n\t                                        LEFT JOIN HumanWorkflowApprovers hwa ON hwa.HumanWorkflowID = hw. HumanWorkflowID\r\n\t                                        LEFT JOIN DelegationHistory dh ON dh.ApproverID = hwa. ApproverID\r\n                                        WHERE wi.WorkflowID = @workflowId\r\n                                            AND wi.ListID = @listId\r\n                                            AND wi.WorkflowName = @associationName\r\n                                            AND (wi.[State] & " +
                        ExcludedStates.ToString() +
                        ") = 0\r\n                                        ORDER BY wi.InstanceID, wp.WorkflowProgressID, hw.HumanWorkflowID, hwa.ApproverID, dh.DelegationHistoryID";
                    command.CommandType = CommandType.Text;
                    // All three filter values are bound as parameters. Only the ExcludedStates
                    // constant is concatenated into the text.
                    command.Parameters.Add("@listId", SqlDbType.UniqueIdentifier).Value = listId;
                    command.Parameters.Add("@workflowId", SqlDbType.UniqueIdentifier).Value = workflowId;
                    command.Parameters.Add("@associationName", SqlDbType.NVarChar).Value = associationName;

                    using (var reader = GetReader(web, command))
                    {
                        long instanceID = 0; // Will store the last visited instance ID.
                        long progressID = 0; // Will store the last visited progress ID.
                        long humanWorkflowID = 0; // Will store the last visited human workflow ID.
                        long approverID = 0; // Will store the last visited approver ID.
                        int delegationID = 0; // Will store the last visited delegation ID.

                        // One row per approver-delegation combination, so a parent repeats across
                        // many rows. A level is written only when its key differs from the last
                        // key seen at that level.
                        while (reader.Read())
                        {
                            // A NULL key from a LEFT JOIN reads as 0, and the "id > 0" test below
                            // then skips that level for the row.
                            var id = ReadColumn<long>(reader, "wi.InstanceID", 0);

                            // Example: rows (instance 5, progress 10, approver 30) and then (5,
                            // 10, 31). The second row matches the last instance and progress, so
                            // only the approver level changes: approver 30 is closed and 31 is
                            // opened.
                            if (id != instanceID && id > 0)
                            {
                                if (instanceID != 0)
                                {
                                    // Closes the previous instance together with everything still
                                    // open inside it, bringing depth down to 1. The lower levels
                                    // then see depth already at their own target and close nothing
                                    // more.
                                    WriteEndElements(xmlWriter, 1, ref depth);
                                }

                                // Create root node for the next instance
                                instanceID = id;
                                depth++;
                                xmlWriter.WriteStartElement("WorkflowInstance");
                                
                                // The attribute name is the part of the string after the dot, so
                                // the XML uses the casing written here (Xoml, SiteId, ...), and
                                // ImportHistoryXml reads these exact names. The reader still finds
                                // the column when its casing differs from the query alias.
                                WriteColumn(xmlWriter, reader, "wi.Xoml");
                                WriteColumn(xmlWriter, reader, "wi.SiteId");
                                WriteColumn(xmlWriter, reader, "wi.ListId");
                                WriteColumn(xmlWriter, reader, "wi.ItemId");
                                WriteColumn(xmlWriter, reader, "wi.WebId");
                                WriteColumn(xmlWriter, reader, "wi.StartTime");
                                WriteColumn(xmlWriter, reader, "wi.WorkflowInstanceId");
                                WriteColumn(xmlWriter, reader, "wi.WorkflowInitiator");
                                WriteColumn(xmlWriter, reader, "wi.WorkflowName");
                                WriteColumn(xmlWriter, reader, "wi.WorkflowId");
                                WriteColumn(xmlWriter, reader, "wi.State");
                                WriteColumn(xmlWriter, reader, "wi.Rules");
                                WriteColumn(xmlWriter, reader, "wi.ConfigXml");
                                WriteColumn(xmlWriter, reader, "wi.ExpectedDuration");
                                WriteColumn(xmlWriter, reader, "wi.TaskListId");
                                WriteColumn(xmlWriter, reader, "wi.WebApplicationId");
                                WriteColumn(xmlWriter, reader, "wi.HistoryListId");
                                WriteColumn(xmlWriter, reader, "wi.ItemDeleted");
                                WriteColumn(xmlWriter, reader, "wi.Category");
                                WriteColumn(xmlWriter, reader, "wi.ContextData");
                            }

                            // Progress keys are identity values unique across instances. A new
                            // instance therefore always shows a changed progress key, even though
                            // progressID is not reset.
                            id = ReadColumn<long>(reader, "wp.WorkflowProgressID", 0);

                            if (id != progressID && id > 0)
                            {
                                if (progressID != 0)
                                {
                                    // Closes the previous progress and anything inside it, leaving
                                    // the instance open at depth 2.
                                    WriteEndElements(xmlWriter, 2, ref depth);
                                }

                                // Create root node for the next workflow progress
                                progressID = id;
                                depth++;
                                xmlWriter.WriteStartElement("WorkflowProgress");
                                
                                WriteColumn(xmlWriter, reader, "wp.ActivityId");
                                WriteColumn(xmlWriter, reader, "wp.ActivityComplete");
                                WriteColumn(xmlWriter, reader, "wp.Timestamp");
                                WriteColumn(xmlWriter, reader, "wp.SequenceId");
                                WriteColumn(xmlWriter, reader, "wp.CurrentActivityTitle");
                                WriteColumn(xmlWriter, reader, "wp.ExpectedDuration");
                            }

                            id = ReadColumn<long>(reader, "hw.HumanWorkflowID", 0);
                            
                            if (id != humanWorkflowID && id > 0)
                            {
                                if (humanWorkflowID != 0)
                                {
                                    // Closes the previous human workflow and its approvers,
                                    // leaving the progress open at depth 3.
                                    WriteEndElements(xmlWriter, 3, ref depth);
                                }

                                // Create root node for the next human workflow
                                humanWorkflowID = id;
                                depth++;
                                xmlWriter.WriteStartElement("HumanWorkflow");
                                
                                WriteColumn(xmlWriter, reader, "hw.ApprovalType");
                                WriteColumn(xmlWriter, reader, "hw.EntryTime");
                                WriteColumn(xmlWriter, reader, "hw.ExitTime");
                                WriteColumn(xmlWriter, reader, "hw.Outcome");
                                WriteColumn(xmlWriter, reader, "hw.ApprovalData");
                                WriteColumn(xmlWriter, reader, "hw.TaskType");
                                // Written as the outcome's name rather than its id. Import maps
                                // the name back to an id in the target database.
                                WriteColumn(web, xmlWriter, reader, "hw.CustomOutcome", ref configuredOutcomes);
                                WriteColumn(xmlWriter, reader, "hw.OutcomeAchieved");
                            }

                            id = ReadColumn<long>(reader, "hwa.ApproverID", 0);
                            
                            if (id != approverID && id > 0)
                            {
                                if (approverID != 0)
                                {
                                    // Closes the previous approver, leaving the human workflow
                                    // open at depth 4.
                                    WriteEndElements(xmlWriter, 4, ref depth);
                                }

                                // Create root node for the next approver
                                approverID = id;
                                depth++;
                                xmlWriter.WriteStartElement("Approver");

                                WriteColumn(xmlWriter, reader, "hwa.UserName");
                                WriteColumn(xmlWriter, reader, "hwa.EmailAddress");
                                WriteColumn(xmlWriter, reader, "hwa.EntryTime");
                                WriteColumn(xmlWriter, reader, "hwa.ExitTime");
                                WriteColumn(xmlWriter, reader, "hwa.Comments");
                                WriteColumn(xmlWriter, reader, "hwa.Outcome");
                                WriteColumn(xmlWriter, reader, "hwa.AllowDelegation");
                                WriteColumn(xmlWriter, reader, "hwa.IsDomainGroup");
                                WriteColumn(xmlWriter, reader, "hwa.IsSPGroup");
                                WriteColumn(xmlWriter, reader, "hwa.SPTaskId");
                                WriteColumn(xmlWriter, reader, "hwa.TaskDeleted");
                                WriteColumn(xmlWriter, reader, "hwa.NoLongerRequiredVariablesReplaced");
                                WriteColumn(xmlWriter, reader, "hwa.NoLongerRequiredMessageTemplate");
                                WriteColumn(xmlWriter, reader, "hwa.ApprovalRequiredMessageTemplate");
                                WriteColumn(web, xmlWriter, reader, "hwa.CustomOutcome", ref configuredOutcomes);
                                WriteColumn(xmlWriter, reader, "hwa.ApprovalRequiredVariablesReplaced");
                            }

                            // Read as int, unlike the other keys, which are read as long, so the
                            // cast in ReadColumn matches this column's stored type.
                            var delegationId = ReadColumn<int>(reader, "dh.DelegationHistoryID", 0);

                            if (delegationId != delegationID && delegationId > 0)
                            {
                                // Create node for the next delegation
                                delegationID = delegationId;
                                // A delegation has no children, so it is opened and closed in the
                                // same step and depth is not touched.
                                xmlWriter.WriteStartElement("Delegation");

                                WriteColumn(xmlWriter, reader, "dh.UserName");
                                WriteColumn(xmlWriter, reader, "dh.Delegate");
                                WriteColumn(xmlWriter, reader, "dh.DelegationDate");
                                WriteColumn(xmlWriter, reader, "dh.Comment");

                                xmlWriter.WriteEndElement(); //Delegation
                            }
                        }

                        // Closes the connection the command carries once all rows have been read.
                        command.Connection.Close();
                    }
                }

                // Closes every element still open, including the WorkflowHistory root. With no
                // matching rows the result is an empty WorkflowHistory element.
                WriteEndElements(xmlWriter, 0, ref depth);
            }
        }

        return sb.ToString();
    }
    
    /// <summary>
    /// Replays XML in the format of BuildHistoryXml into the content database. Each element inserts
    /// one row keyed to the most recent parent element of the level above, so the rows are linked
    /// by document order rather than checked nesting.
    /// </summary>
    public static void ImportHistoryXml(SPWeb web, string xml)
    {
        IDictionary<string, int> configuredOutcomes = null;

        using (var stringReader = new StringReader(xml))
        {
            // DTDs are refused, so the input cannot declare entities.
            using (var reader = new XmlTextReader(stringReader) { ProhibitDtd = true })
            {
                // Identity keys of the last inserted parent at each level. They start at 0 until
                // that level's first element is processed.
                long instanceID = 0;
                long progressID = 0;
                long humanWorkflowID = 0;
                long approverID = 0;

                while (reader.Read())
                {
                    // Only start elements matter, because every value is an attribute read while
                    // the reader sits on its element.
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "WorkflowInstance":
                            // A missing attribute gives DBNull, which "as bool?" turns into null,
                            // so only an explicit true value continues an existing instance.
                            var continueAttribute = GetAttributeOrDefault<bool>(reader, "Continue") as bool?;
                            if (continueAttribute.HasValue && continueAttribute.Value)
                            {
                                // Adds the following progress rows to the stored instance with
                                // this WorkflowInstanceId and skips the purge and insert.
                                instanceID = GetWorkflowInstanceId(web, reader); // Continue an existing instance
                            }
                            else
                            {
                                instanceID = InsertWorkflowInstance(web, reader); // Insert new instance
                            }
                            break;
                        case "WorkflowProgress":
                            // Uses the key of the last WorkflowInstance element processed. A
                            // WorkflowProgress element before any instance element gets 0.
                            progressID = InsertWorkflowProgress(web, reader, instanceID); // Insert new progress
                            break;
                        case "HumanWorkflow":
                            humanWorkflowID = InsertHumanWorkflow(web, reader, progressID, ref configuredOutcomes); // Insert human workflow
                            break;
                        case "Approver":
                            approverID = InsertApprover(web, reader, humanWorkflowID, ref configuredOutcomes); // Insert approver
                            break;
                        case "Delegation":
                            // Delegations return no key, because no element nests under them.
                            InsertApproverDelegation(web, reader, approverID); // Insert delegation
                            break;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Returns the column value cast to T, or defaultValue when it is DBNull.
    /// </summary>
    private static T ReadColumn<T>(IDataRecord reader, string column, T defaultValue)
    {
        var columnData = reader[column];

        if (columnData != DBNull.Value)
        {
            // This is an unboxing cast, so T must be exactly the stored type: a bigint column read
            // as int throws InvalidCastException.
            return (T)columnData;
        }

        return defaultValue;
    }
    
    /// <summary>
    /// Closes elements until depth equals startWriteDepth. When depth is already at or below that
    /// value, nothing is closed.
    /// </summary>
    private static void WriteEndElements(XmlWriter xmlWriter, int startWriteDepth, ref int depth)
    {
        while (depth > startWriteDepth)
        {
            xmlWriter.WriteEndElement();
            depth--;
        }
    }
    
    /// <summary>
    /// Writes the column as an attribute on the current element. A NULL column writes no attribute,
    /// so on import that value becomes DBNull again.
    /// </summary>
    private static void WriteColumn(XmlWriter xmlWriter, IDataRecord reader, string columnName)
    {
        var column = reader[columnName];

        if (column != DBNull.Value)
        {
            // Binary values are written as Base64 text, since attribute values must be text.
            if (column is byte[])
            {
                column = Convert.ToBase64String((byte[])column);
            }

            // Values are formatted with the invariant culture, and import parses them with the
            // invariant culture.
            xmlWriter.WriteAttributeString(columnName.Split('.').Last(), Convert.ToString(column, CultureInfo.InvariantCulture));
        }
    }
    
    /// <summary>
    /// Writes a custom outcome id as its configured name. NULL and non-positive ids write no
    /// attribute. The shared map is loaded on first use, through the ref parameter.
    /// </summary>
    private static void WriteColumn(SPWeb web, XmlWriter xmlWriter, IDataRecord reader, string columnName, ref IDictionary<int, string> configuredOutcomes)
    {
        var column = reader[columnName];
        int customOutcomeId;
                    
        // The cast requires the column to be stored as int.
        if (column != DBNull.Value && (customOutcomeId = (int)column) > 0)
        {
            if (configuredOutcomes == null)
            {
                configuredOutcomes = GetConfiguredOutcomes(web);
            }
            
            // An id with no ConfiguredOutcomes row throws KeyNotFoundException here.
            xmlWriter.WriteAttributeString(columnName.Split('.').Last(), configuredOutcomes[customOutcomeId]);
        }
    }

    private static long GetWorkflowInstanceId(SPWeb web, XmlReader reader)
    {
        // A missing attribute yields DBNull, and the cast to Guid then throws
        // InvalidCastException.
        var workflowInstanceId = (Guid)GetAttributeOrDefault<Guid>(reader, "WorkflowInstanceId");

        using (var command = new SqlCommand())
        {
            command.CommandText = "SELECT InstanceID FROM WorkflowInstance WHERE WorkflowInstanceID = @workflowInstanceId;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@workflowInstanceId", SqlDbType.UniqueIdentifier).Value = workflowInstanceId;

            // An instance that is not stored answers no row, which is refused rather than read as id 0.
            return Convert.ToInt64(GetValue(web, command) ?? throw new KeyNotFoundException("The workflow instance '" + workflowInstanceId + "' cannot be found"));
        }
    }

    /// <summary>
    /// Inserts one WorkflowInstance row from the element's attributes and returns its new identity
    /// key. Absent attributes are stored as NULL.
    /// </summary>
    private static long InsertWorkflowInstance(SPWeb web, XmlReader reader)
    {
        var workflowInstanceId = (Guid)GetAttributeOrDefault<Guid>(reader, "WorkflowInstanceId");

        // Runs the PurgeWorkflowData procedure for the incoming WorkflowInstanceId before the
        // insert. The Continue path never reaches this call.
        PurgeWorkflowData(web, workflowInstanceId);

        using (var command = new SqlCommand())
        {
            // SELECT @@IDENTITY makes the scalar result the new InstanceID, which the progress
            // rows that follow use.
            command.CommandText = "INSERT INTO WorkflowInstance (XOML, SiteID, ListID, ItemID, WebID, StartTime, WorkflowInstanceID, WorkflowInitiator, WorkflowName, WorkflowID, State, Rules, ConfigXml, ExpectedDuration, TaskListID, WebApplicationID, HistoryListID, ItemDeleted, Category, ContextData) \r\n                                    VALUES (@xoml, @siteId, @listId, @itemId, @webId, @startTime, @workflowInstanceId, @workflowInitiator, @workflowName, @workflowId, @state, @rules, @configXml, @expectedDuration, @taskListId, @webApplicationId, @historyListId, @itemDeleted, @category, @contextData); \r\n                                    SELECT @@IDENTITY;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@xoml", SqlDbType.Text).Value = GetAttributeOrDefault<string>(reader, "Xoml");
            command.Parameters.Add("@siteId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "SiteId");
            command.Parameters.Add("@listId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "ListId");
            command.Parameters.Add("@itemId", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "ItemId");
            command.Parameters.Add("@webId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "WebId");
            command.Parameters.Add("@startTime", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "StartTime");
            command.Parameters.Add("@workflowInstanceId", SqlDbType.UniqueIdentifier).Value = workflowInstanceId;
            command.Parameters.Add("@workflowInitiator", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "WorkflowInitiator");
            command.Parameters.Add("@workflowName", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "WorkflowName");
            command.Parameters.Add("@workflowId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "WorkflowId");
            command.Parameters.Add("@state", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "State");
            command.Parameters.Add("@rules", SqlDbType.Text).Value = GetAttributeOrDefault<string>(reader, "Rules");
            command.Parameters.Add("@configXml", SqlDbType.Text).Value = GetAttributeOrDefault<string>(reader, "ConfigXml");
            command.Parameters.Add("@expectedDuration", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "ExpectedDuration");
            command.Parameters.Add("@taskListId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "TaskListId");
            // Taken from the target web rather than from the XML. SiteID, ListID, WebID and the
            // other ids are kept as exported.
            command.Parameters.Add("@webApplicationId", SqlDbType.UniqueIdentifier).Value = web.Site.WebApplication.Id;
            command.Parameters.Add("@historyListId", SqlDbType.UniqueIdentifier).Value = GetAttributeOrDefault<Guid>(reader, "HistoryListId");
            command.Parameters.Add("@itemDeleted", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "ItemDeleted");
            command.Parameters.Add("@category", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "Category");
            command.Parameters.Add("@contextData", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "ContextData");

            return Convert.ToInt64(GetValue(web, command));
        }
    }

    /// <summary>
    /// Inserts one progress row under the given instance key and returns the new
    /// WorkflowProgressID.
    /// </summary>
    private static long InsertWorkflowProgress(SPWeb web, XmlReader reader, long instanceId)
    {
        using (var command = new SqlCommand())
        {
            command.CommandText = "INSERT INTO WorkflowProgress (InstanceID, ActivityID, ActivityComplete, TimeStamp, SequenceID, CurrentActivityTitle, ExpectedDuration)\r\n                                    VALUES (@instanceId, @activityId, @activityComplete, @timeStamp, @sequenceId, @currentActivityTitle, @expectedDuration); \r\n                                    SELECT @@IDENTITY;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@instanceId", SqlDbType.BigInt).Value = instanceId;
            command.Parameters.Add("@activityId", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "ActivityId");
            command.Parameters.Add("@activityComplete", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "ActivityComplete");
            command.Parameters.Add("@timeStamp", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "Timestamp");
            command.Parameters.Add("@sequenceId", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "SequenceId");
            command.Parameters.Add("@currentActivityTitle", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "CurrentActivityTitle");
            command.Parameters.Add("@expectedDuration", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "ExpectedDuration");

            return Convert.ToInt64(GetValue(web, command));
        }
    }

    /// <summary>
    /// Inserts one human workflow row under the given progress key and returns the new
    /// HumanWorkflowID.
    /// </summary>
    private static long InsertHumanWorkflow(SPWeb web, XmlReader reader, long progressId, ref IDictionary<string, int> configuredOutcomes)
    {
        using (var command = new SqlCommand())
        {
            // WorkflowTaskID is not part of the export and is always inserted as 0.
            command.CommandText = "INSERT INTO HumanWorkflow (ApprovalType, EntryTime, ExitTime, Outcome, WorkflowTaskID, WorkflowProgressID, ApprovalData, TaskType, CustomOutcome, OutcomeAchieved)\r\n                                    VALUES (@approvalType, @entryTime, @exitTime, @outcome, 0, @workflowProgressId, @approvalData, @taskType, @customOutcome, @outcomeAchieved);\r\n                                    SELECT @@IDENTITY;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@approvalType", SqlDbType.TinyInt).Value = GetAttributeOrDefault<byte>(reader, "ApprovalType");
            command.Parameters.Add("@entryTime", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "EntryTime");
            command.Parameters.Add("@exitTime", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "ExitTime");
            command.Parameters.Add("@outcome", SqlDbType.TinyInt).Value = GetAttributeOrDefault<byte>(reader, "Outcome");
            command.Parameters.Add("@workflowProgressId", SqlDbType.BigInt).Value = progressId;
            command.Parameters.Add("@approvalData", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "ApprovalData");
            command.Parameters.Add("@taskType", SqlDbType.TinyInt).Value = GetAttributeOrDefault<byte>(reader, "TaskType");
            // Resolves the exported outcome name to an id in this database, creating the outcome
            // if needed.
            command.Parameters.Add("@customOutcome", SqlDbType.Int).Value = GetCustomOutcomeId(web, reader, "CustomOutcome", ref configuredOutcomes);
            command.Parameters.Add("@outcomeAchieved", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "OutcomeAchieved");

            return Convert.ToInt64(GetValue(web, command));
        }
    }

    /// <summary>
    /// Inserts one approver row under the given human workflow key and returns the new ApproverID.
    /// </summary>
    private static long InsertApprover(SPWeb web, XmlReader reader, long humanWorkflowId, ref IDictionary<string, int> configuredOutcomes)
    {
        using (var command = new SqlCommand())
        {
            command.CommandText = "INSERT INTO HumanWorkflowApprovers (HumanWorkflowID, Username, EmailAddress, EntryTime, ExitTime, Comments, Outcome, AllowDelegation, IsDomainGroup, IsSPGroup, SPTaskID, TaskDeleted, NoLongerRequiredVariablesReplaced, NoLongerRequiredMessageTemplate, ApprovalRequiredMessageTemplate, CustomOutcome, ApprovalRequiredVariablesReplaced)\r\n                                    VALUES (@humanWorkflowId, @username, @emailAddress, @entryTime, @exitTime, @comments, @outcome, @allowDelegation, @isDomainGroup, @isSPGroup, @spTaskId, @taskDeleted, @noLongerRequiredVariablesReplaced, @noLongerRequiredMessageTemplate, @approvalRequiredMessageTemplate, @customOutcome, @approvalRequiredVariablesReplaced);\r\n                                    SELECT @@IDENTITY;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@humanWorkflowId", SqlDbType.BigInt).Value = humanWorkflowId;
            // Reads "UserName", the attribute name the export derives from "hwa.UserName".
            command.Parameters.Add("@username", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "UserName");
            command.Parameters.Add("@emailAddress", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "EmailAddress");
            command.Parameters.Add("@entryTime", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "EntryTime");
            command.Parameters.Add("@exitTime", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "ExitTime");
            command.Parameters.Add("@comments", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "Comments");
            command.Parameters.Add("@outcome", SqlDbType.TinyInt).Value = GetAttributeOrDefault<byte>(reader, "Outcome");
            command.Parameters.Add("@allowDelegation", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "AllowDelegation");
            command.Parameters.Add("@isDomainGroup", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "IsDomainGroup");
            command.Parameters.Add("@isSPGroup", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "IsSPGroup");
            command.Parameters.Add("@spTaskId", SqlDbType.Int).Value = GetAttributeOrDefault<int>(reader, "SPTaskId");
            command.Parameters.Add("@taskDeleted", SqlDbType.Bit).Value = GetAttributeOrDefault<bool>(reader, "TaskDeleted");
            command.Parameters.Add("@noLongerRequiredVariablesReplaced", SqlDbType.NText).Value = GetAttributeOrDefault<string>(reader, "NoLongerRequiredVariablesReplaced");
            command.Parameters.Add("@noLongerRequiredMessageTemplate", SqlDbType.NText).Value = GetAttributeOrDefault<string>(reader, "NoLongerRequiredMessageTemplate");
            command.Parameters.Add("@approvalRequiredMessageTemplate", SqlDbType.NText).Value = GetAttributeOrDefault<string>(reader, "ApprovalRequiredMessageTemplate");
            command.Parameters.Add("@customOutcome", SqlDbType.Int).Value = GetCustomOutcomeId(web, reader, "CustomOutcome", ref configuredOutcomes);
            command.Parameters.Add("@approvalRequiredVariablesReplaced", SqlDbType.NText).Value = GetAttributeOrDefault<string>(reader, "ApprovalRequiredVariablesReplaced");

            return Convert.ToInt64(GetValue(web, command));
        }
    }

    /// <summary>
    /// Inserts one delegation row under the given approver key. The identity it selects is
    /// discarded.
    /// </summary>
    private static void InsertApproverDelegation(SPWeb web, XmlReader reader, long approverId)
    {
        using (var command = new SqlCommand())
        {
            command.CommandText = "INSERT INTO DelegationHistory (Username, Delegate, ApproverID, DatabaseID, DelegationDate, Comment)\r\n                                    VALUES (@username, @delegate, @approverId, @databaseId, @delegationDate, @comment);\r\n                                    SELECT @@IDENTITY;";
            command.CommandType = CommandType.Text;
            command.Parameters.Add("@username", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "UserName");
            command.Parameters.Add("@delegate", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "Delegate");
            command.Parameters.Add("@approverId", SqlDbType.BigInt).Value = approverId;
            // DatabaseID is not exported. It is taken from the content database of the target web.
            command.Parameters.Add("@databaseId", SqlDbType.Int).Value = ContentDatabase.GetContentDatabase(web).DatabaseId;
            command.Parameters.Add("@delegationDate", SqlDbType.DateTime).Value = GetAttributeOrDefault<DateTime>(reader, "DelegationDate");
            command.Parameters.Add("@comment", SqlDbType.NVarChar).Value = GetAttributeOrDefault<string>(reader, "Comment");

            GetValue(web, command);
        }
    }

    /// <summary>
    /// Returns the named attribute converted to T, boxed, so it can be assigned straight to a
    /// parameter value.
    /// </summary>
    private static object GetAttributeOrDefault<T>(XmlReader reader, string attributeName)
    {
        var value = reader.GetAttribute(attributeName);

        if (value == null)
        {
            // A missing attribute becomes DBNull, which the insert stores as NULL.
            return DBNull.Value;
        }

        if (typeof(T) == typeof(string))
        {
            return value;
        }

        // Guids are parsed with the Guid constructor, which accepts the text the export writes.
        if (typeof(T) == typeof(Guid))
        {
            return new Guid(value);
        }

        // Other types go through Convert.ChangeType with the invariant culture: "42" gives 42 for
        // int, and "True" gives true for bool. Text that does not parse throws FormatException.
        return Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps an outcome name to its id in ConfiguredOutcomes, first through the cached name map,
    /// then through a select-or-insert in the database. The result is added to the cache.
    /// </summary>
    private static object GetCustomOutcomeId(SPWeb web, XmlReader reader, string attributeName, ref IDictionary<string, int> configuredOutcomes)
    {
        var name = reader.GetAttribute(attributeName);

        // A missing or empty name stores NULL, matching export, which writes no attribute for a
        // missing outcome.
        if (string.IsNullOrEmpty(name))
        {
            return DBNull.Value;
        }

        // Loaded once per import and shared by every human workflow and approver through the ref
        // parameter.
        if (configuredOutcomes == null)
        {
            configuredOutcomes = GetConfiguredOutcomesReversed(web);
        }

        int customOutcomeId;

        // Lookup ignores case, so "Approved" and "approved" resolve to the same id.
        if (configuredOutcomes.TryGetValue(name, out customOutcomeId))
        {
            return customOutcomeId;
        }

        using (var command = new SqlCommand())
        {
            command.CommandType = CommandType.Text;
            // Inside one transaction the batch selects the id by name and inserts the name only
            // when no row exists, which also covers a row added after the cache was loaded. On
            // error it rolls back and raises the error at severity 20 with logging, so the call
            // fails instead of returning an id.
            command.CommandText = "BEGIN TRANSACTION\r\n                                        BEGIN TRY\r\n                                            DECLARE @id int\r\n                                            SELECT @id = Id FROM ConfiguredOutcomes WHERE Name = @name\r\n                        \r\n                                            IF @id IS NULL\r\n                                            BEGIN\r\n                                                INSERT INTO ConfiguredOutcomes (Name) VALUES (@name)\r\n                                                SELECT @id = @@IDENTITY\r\n                                            END\r\n\r\n                                            COMMIT TRANSACTION\r\n\r\n                                            SELECT @id AS 'Id'\r\n                                        END TRY\r\n                                        BEGIN CATCH                                            \r\n                                            ROLLBACK TRANSACTION\r\n                                            DECLARE @msg NVARCHAR(MAX)\r\n                                            SELECT @msg = ERROR_MESSAGE()\r\n                                            RAISERROR('Error Occured: %s', 20, 101, @msg) WITH LOG\r\n                                        END CATCH";
            command.Parameters.Add("@name", SqlDbType.NVarChar, 255).Value = name;

            customOutcomeId = Convert.ToInt32(GetValue(web, command));
            // Cached, so later uses of the same name in this import skip the database.
            configuredOutcomes[name] = customOutcomeId;
        }

        return customOutcomeId;
    }
    
    /// <summary>
    /// Builds the id-to-name map that export uses to write outcome names.
    /// </summary>
    private static IDictionary<int, string> GetConfiguredOutcomes(SPWeb web)
    {
        var configuredOutcomes = new Dictionary<int, string>();
        using (var command = new SqlCommand())
        {
            command.CommandText = "SELECT Id, Name FROM ConfiguredOutcomes";
            command.CommandType = CommandType.Text;

            using (var reader = GetReader(web, command))
            {
                while (reader.Read())
                {
                    // Both casts require Id to be stored as int and Name as a string. A NULL Name
                    // would throw here.
                    configuredOutcomes[(int)reader["Id"]] = (string)reader["Name"];
                }
            }

            command.Connection.Close();
        }

        return configuredOutcomes;
    }
    
    /// <summary>
    /// Builds the name-to-id map that import uses. Names that differ only by case collapse into one
    /// entry, keeping the last one read.
    /// </summary>
    private static IDictionary<string, int> GetConfiguredOutcomesReversed(SPWeb web)
    {
        var configuredOutcomes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (var command = new SqlCommand())
        {
            command.CommandText = "SELECT Id, Name FROM ConfiguredOutcomes";
            command.CommandType = CommandType.Text;

            using (var reader = GetReader(web, command))
            {
                while (reader.Read())
                {
                    configuredOutcomes[(string)reader["Name"]] = (int)reader["Id"];
                }
            }

            command.Connection.Close();
        }

        return configuredOutcomes;
    }
    
    /// <summary>
    /// Executes the PurgeWorkflowData stored procedure for one WorkflowInstanceId.
    /// </summary>
    private static void PurgeWorkflowData(SPWeb web, Guid instanceId)
    {
        using (var command = new SqlCommand())
        {
            command.CommandText = "PurgeWorkflowData";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@instanceid", SqlDbType.UniqueIdentifier).Value = instanceId;
            NonQuery(web, command);
        }
    }

    /// <summary>
    /// Executes a command that returns no rows against the web's content database.
    /// </summary>
    private static void NonQuery(SPWeb web, SqlCommand sqlCommand)
    {
        ContentDatabase.GetContentDatabase(web).ExecuteNonQuery(sqlCommand);
    }

    private static object GetValue(SPWeb web, SqlCommand sqlCommand)
    {
        return ContentDatabase.GetContentDatabase(web).ExecuteScalar(sqlCommand);
    }

    /// <summary>
    /// Opens a reader on the web's content database. Callers close the command's connection after
    /// reading.
    /// </summary>
    private static SqlDataReader GetReader(SPWeb web, SqlCommand sqlCommand)
    {
        return ContentDatabase.GetContentDatabase(web).ExecuteReader(sqlCommand);
    }
}
