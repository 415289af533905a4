/*
 * Declares the connector through which callers reach the same operations as the service contract,
 * with the same names and parameter order. Some identifiers travel in simpler forms here. Several
 * list ids are strings rather than Guids, and the moderation status is a plain int rather than
 * SharePoint's SPModerationStatusType. The entity structs are shared unchanged with the contract.
 */
using System;
using Pelmetro.WebService.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Pelmetro.WebService.Connector
{
    public interface IPelmetroServiceConnector
    {
        void CreateWikiPage(string fileUrl);
        ItemPermissions GetFilePermissions(string fileUrl);
        /// <summary>
        /// The list id is a string here and in the other permission and business data item methods,
        /// while UpdateListItemSystemProperties and the workflow, alert and record methods take a
        /// Guid.
        /// </summary>
        ItemPermissions GetItemPermissions(string listId, Int32 itemId);
        string GetServiceVersion();
        EntitySearchResult SearchEntities(string systemInstanceName, string entityName, string displayName, string searchText, Int32 maxResultCount);
        /// <summary>
        /// The moderation status is a plain int here; the contract's matching method takes
        /// SPModerationStatusType.
        /// </summary>
        void SetFileModerationStatus(string fileUrl, int moderationStatus, string comment, bool keepAuthorsAndTimestamps);
        void SetFilePermissions(string fileUrl, ItemPermissions permissions);     
        void SetItemModerationStatus(System.Guid listId, Int32 itemId, int moderationStatus, string comment, bool keepAuthorsAndTimestamps);
        void SetItemPermissions(string listId, Int32 itemId, ItemPermissions permissions);
        void UpdateFileBusinessDataField(string fileUrl, BusinessDataFieldUpdate[] updates);
        void UpdateFileSystemProperties(string fileUrl, int? author, DateTime? created, int? editor, DateTime? modified);
        void UpdateListItemBusinessDataField(string listId, Int32 itemId, BusinessDataFieldUpdate[] updates);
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
        WebApplication[] GetWebApplications();
        Int32 GetSiteCollectionsCount(Guid webAppId);
        /// <summary>
        /// Pairs with GetSiteCollectionsCount for the same web application Guid; errors come back
        /// inside the result.
        /// </summary>
        GetSiteCollectionsResults GetSiteCollections(Guid webAppId, bool includeSubSites, Int32 offset, Int32 count);
    }
}
