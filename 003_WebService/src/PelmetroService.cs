// The web service that SharePoint hosts under _vti_bin (site/PelmetroService.asmx): each call hands on to
// PelmetroServiceConnector, which works on the web of the request (SPContext).
using System;
using System.Web.Services;
using System.Xml;
using Microsoft.SharePoint;
using Pelmetro.WebService.Connector;
using Pelmetro.WebService.Entities;

/// <summary>
/// This namespace is the SOAP contract. ItemPermissions XML sent by clients carries it, so changing
/// it breaks existing callers.
/// </summary>
[WebService(Namespace = "http://www.vendor.example/WebService/Version/1.0")]
public class PelmetroService : WebService, IWebServiceContract
{
    /// <summary>
    /// ASP.NET makes a service instance per request, so each request gets its own connector.
    /// </summary>
    private readonly PelmetroServiceConnector _connector = new PelmetroServiceConnector();

    [WebMethod]
    public void CreateWikiPage(string fileUrl)
    {
        _connector.CreateWikiPage(fileUrl);
    }

    [WebMethod]
    public ItemPermissions GetFilePermissions(string fileUrl)
    {
        return _connector.GetFilePermissions(fileUrl);
    }

    [WebMethod]
    public ItemPermissions GetItemPermissions(Guid listId, Int32 itemId)
    {
        // The connector takes the list id as text, so the Guid goes through ToString.
        return _connector.GetItemPermissions(listId.ToString(), itemId);
    }

    [WebMethod]
    public string GetServiceVersion()
    {
        return _connector.GetServiceVersion();
    }

    [WebMethod]
    public EntitySearchResult SearchEntities(string systemInstanceName, string entityName, string displayName, string searchText, Int32 maxResultCount)
    {
        return _connector.SearchEntities(systemInstanceName, entityName, displayName, searchText, maxResultCount);
    }

    [WebMethod]
    public void SetFileModerationStatus(string fileUrl, SPModerationStatusType moderationStatus, string comment, bool keepAuthorsAndTimestamps)
    {
        // The connector takes the moderation status as its integer value.
        _connector.SetFileModerationStatus(fileUrl, (int)moderationStatus, comment, keepAuthorsAndTimestamps);
    }

    [WebMethod]
    public void SetFilePermissions(string fileUrl, ItemPermissions permissions)
    {
        _connector.SetFilePermissions(fileUrl, permissions);
    }

    [WebMethod]
    public void SetItemModerationStatus(Guid listId, Int32 itemId, SPModerationStatusType moderationStatus, string comment, bool keepAuthorsAndTimestamps)
    {
        _connector.SetItemModerationStatus(listId, itemId, (int)moderationStatus, comment, keepAuthorsAndTimestamps);
    }

    [WebMethod]
    public void SetItemPermissions(Guid listId, Int32 itemId, ItemPermissions permissions)
    {
        _connector.SetItemPermissions(listId.ToString(), itemId, permissions);
    }

    [WebMethod]
    public DateTime TestConnection()
    {
        // Gives the server's local time, with no conversion to UTC.
        return DateTime.Now;
    }

    [WebMethod]
    public void UpdateFileBusinessDataField(string fileUrl, BusinessDataFieldUpdate[] updates)
    {
        _connector.UpdateFileBusinessDataField(fileUrl, updates);
    }

    [WebMethod]
    public void UpdateFileSystemProperties(string fileUrl, int? author, DateTime? created, int? editor, DateTime? modified)
    {
        _connector.UpdateFileSystemProperties(fileUrl, author, created, editor, modified);
    }

    [WebMethod]
    public void UpdateListItemBusinessDataField(Guid listId, Int32 itemId, BusinessDataFieldUpdate[] updates)
    {
        _connector.UpdateListItemBusinessDataField(listId.ToString(), itemId, updates);
    }

    [WebMethod]
    public string GetContentTypeWorkflowAssociationData(Guid workflowAssociationId, string contentTypeId, Guid? listId)
    {
        return _connector.GetContentTypeWorkflowAssociationData(workflowAssociationId, contentTypeId, listId);
    }

    [WebMethod]
    public void UpdateListItemSystemProperties(Guid listId, Int32 itemId, int? author, DateTime? created, int? editor, DateTime? modified)
    {
        _connector.UpdateListItemSystemProperties(listId, itemId, author, created, editor, modified);
    }

    [WebMethod]
    public string GetListWorkflowAssociations(Guid listId)
    {
        return _connector.GetListWorkflowAssociations(listId);
    }

    [WebMethod]
    public NintexConstant[] GetNintexConstants()
    {
        return _connector.GetNintexConstants();
    }

    [WebMethod]
    public NintexConstant AddNintexConstant(NintexConstant constant)
    {
        return _connector.AddNintexConstant(constant);
    }

    [WebMethod]
    public string GetNintexWorkflowExecutionHistory(Guid workflowId, Guid listId, string associationName)
    {
        return _connector.GetNintexWorkflowExecutionHistory(workflowId, listId, associationName);
    }

    [WebMethod]
    public void ImportNintexWorkflowExecutionHistory(string historyXml)
    {
        _connector.ImportNintexWorkflowExecutionHistory(historyXml);
    }

    /// <summary>
    /// Returns XML, or on failure the exception text in its place, so callers must check before
    /// parsing. The same holds for the other alert methods.
    /// </summary>
    [WebMethod]
    public string GetListUserAlerts(Guid listId)
    {
        return _connector.GetListUserAlerts(listId);
    }

    [WebMethod]
    public string GetListItemUserAlerts(Guid listId)
    {
        return _connector.GetListItemUserAlerts(listId);
    }

    /// <summary>
    /// Each alert that fails is reported with its exception text, and the others are still added.
    /// </summary>
    [WebMethod]
    public string AddUserAlerts(string alertsXml)
    {
        return _connector.AddUserAlerts(alertsXml);
    }

    [WebMethod]
    public string DisableUserAlerts(Guid listId)
    {
        return _connector.DisableUserAlerts(listId);
    }

    /// <summary>
    /// Takes the report DisableUserAlerts returns. Ids that no longer match an alert are skipped.
    /// </summary>
    [WebMethod]
    public string EnableUserAlerts(string alertChangeStatusXml)
    {
        return _connector.EnableUserAlerts(alertChangeStatusXml);
    }

    [WebMethod]
    public void EnsureJobRan(Guid jobId, DateTime clientTime, DateTime jobTime)
    {
        // The difference between clientTime and the server clock moves jobTime onto the server's
        // clock before history is checked.
        _connector.EnsureJobRan(jobId, clientTime, jobTime);
    }

    [WebMethod]
    public JobRightsResult HasRightsToExecuteJob(string jobName)
    {
        return _connector.HasRightsToExecuteJob(jobName);
    }

    [WebMethod]
    public string[] GetCentralAdminPossibleUrls()
    {
        return _connector.GetCentralAdminPossibleUrls();
    }

    [WebMethod]
    public bool HasSmsServiceValidAccount()
    {
        return _connector.HasSmsServiceValidAccount();
    }

    [WebMethod]
    public string GetVersionHistory(Guid listId, Int32 itemId)
    {
        return _connector.GetVersionHistory(listId, itemId);
    }

    [WebMethod]
    public long GetMaximumUploadFileSize()
    {
        return _connector.GetMaximumUploadFileSize();
    }

    [WebMethod]
    public void DeclareItemAsRecord(Guid listId, Int32 itemId, DateTime declareDate)
    {
        _connector.DeclareItemAsRecord(listId, itemId, declareDate);
    }

    [WebMethod]
    public CreateItemResult ContinueCreateItem(string metadata)
    {
        var document = new XmlDocument();
        // Malformed metadata throws XmlException here, before the connector is called.
        document.LoadXml(metadata);
        return _connector.ContinueCreateItem(document);
    }

    [WebMethod]
    public WebApplication[] GetWebApplications()
    {
        return _connector.GetWebApplications();
    }

    [WebMethod]
    public Int32 GetSiteCollectionsCount(Guid webAppId)
    {
        return _connector.GetSiteCollectionsCount(webAppId);
    }

    [WebMethod]
    public GetSiteCollectionsResults GetSiteCollections(Guid webAppId, bool includeSubSites, Int32 offset, Int32 count)
    {
        // Pages by position in the web application's site collections: offset is zero-based and
        // count is the most returned.
        return _connector.GetSiteCollections(webAppId, includeSubSites, offset, count);
    }
}
