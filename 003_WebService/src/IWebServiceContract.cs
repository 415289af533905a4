/*
 * Declares the service operations for SharePoint content: file and list item permissions,
 * moderation status, business data fields and system properties, workflow associations, Nintex
 * constants and history, user alerts, jobs, records, and listing of web applications and site
 * collections. Results come back as the XML-serializable structs of the Entities namespace, while
 * the alert and workflow methods exchange plain strings instead. A file is addressed by its URL,
 * and a list item by a list Guid plus an integer item id.
 */
using System;
using Pelmetro.WebService.Entities;
using Microsoft.SharePoint;

/// <summary>
/// The service contract. Its members must keep matching IPelmetroServiceConnector in name and order
/// of parameters, or connector calls will not map onto it.
/// </summary>
public interface IWebServiceContract
{
    void CreateWikiPage(string fileUrl);
    ItemPermissions GetFilePermissions(string fileUrl);
    ItemPermissions GetItemPermissions(Guid listId, Int32 itemId);
    string GetServiceVersion();
    EntitySearchResult SearchEntities(string systemInstanceName, string entityName, string displayName, string searchText, Int32 maxResultCount);
    void SetFileModerationStatus(string fileUrl, SPModerationStatusType moderationStatus, string comment, bool keepAuthorsAndTimestamps);
    void SetFilePermissions(string fileUrl, ItemPermissions permissions);
    void SetItemModerationStatus(Guid listId, Int32 itemId, SPModerationStatusType moderationStatus, string comment, bool keepAuthorsAndTimestamps);
    void SetItemPermissions(Guid listId, Int32 itemId, ItemPermissions permissions);
    DateTime TestConnection();
    void UpdateFileBusinessDataField(string fileUrl, BusinessDataFieldUpdate[] updates);
    /// <summary>
    /// Each of the four values is nullable, so a caller may pass null for any of them.
    /// </summary>
    void UpdateFileSystemProperties(string fileUrl, int? author, DateTime? created, int? editor, DateTime? modified);
    void UpdateListItemBusinessDataField(Guid listId, Int32 itemId, BusinessDataFieldUpdate[] updates);
    string GetContentTypeWorkflowAssociationData(Guid workflowAssociationId, string contentTypeId, Guid? listId);

    void UpdateListItemSystemProperties(Guid listId, Int32 itemId, int? author, DateTime? created, int? editor, DateTime? modified);

    string GetListWorkflowAssociations(Guid listId);

    NintexConstant[] GetNintexConstants();
    NintexConstant AddNintexConstant(NintexConstant constant);
    string GetNintexWorkflowExecutionHistory(Guid workflowId, Guid listId, string associationName);
    void ImportNintexWorkflowExecutionHistory(string historyXml);

    string GetListUserAlerts(Guid listId);
    string GetListItemUserAlerts(Guid listId);
    string AddUserAlerts(string alertsXml);
    string DisableUserAlerts(Guid listId);
    string EnableUserAlerts(string alertChangeStatusXml);

    void EnsureJobRan(Guid jobId, DateTime clientTime, DateTime jobTime);
    JobRightsResult HasRightsToExecuteJob(string jobName);

    string[] GetCentralAdminPossibleUrls();
    bool HasSmsServiceValidAccount();
    string GetVersionHistory(Guid listId, Int32 itemId);
    long GetMaximumUploadFileSize();
    void DeclareItemAsRecord(Guid listId, Int32 itemId, DateTime declareDate);
    CreateItemResult ContinueCreateItem(string metadata);
    WebApplication[] GetWebApplications();
    Int32 GetSiteCollectionsCount(Guid webAppId);
    /// <summary>
    /// Offset and count sit alongside the separate GetSiteCollectionsCount call, and
    /// includeSubSites concerns each SiteCollection's Webs array. The result carries HasError and a
    /// string array of Exceptions next to the collections themselves.
    /// </summary>
    GetSiteCollectionsResults GetSiteCollections(Guid webAppId, bool includeSubSites, Int32 offset, Int32 count);
}
