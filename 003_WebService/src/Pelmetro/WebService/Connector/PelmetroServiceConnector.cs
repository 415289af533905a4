using Pelmetro.WebService.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Nintex.Workflow;

namespace Pelmetro.WebService.Connector
{
	/// <summary>
	/// Classe #PelmetroServiceConnector.
	/// </summary>
	public class PelmetroServiceConnector : IPelmetroServiceConnector
	{
        #region Members

		/// <summary>
		/// This value is set only by the second constructor. When it is null or empty, OpenWeb is
		/// called without a URL.
		/// </summary>
		private readonly string _webServerRelativeUrl;

		#endregion


		#region Constructor

        /// <summary>
        /// Constructeur #PelmetroServiceConnector.
        /// </summary>
        public PelmetroServiceConnector()
        {
        }

        /// <summary>
        /// Constructeur #PelmetroServiceConnector.
        /// </summary>
        /// <param name="webServerRelativeUrl">
        /// L'URL du site Web relative au serveur.
        /// </param>
		public PelmetroServiceConnector(string webServerRelativeUrl)
		{
			// The value is stored as given and used on every call to open the web.
			_webServerRelativeUrl = webServerRelativeUrl;
		}

        #endregion


        #region Non-Static Methods

        /// <summary>
        /// Permet de créer une page wiki.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        public void CreateWikiPage(string fileUrl)
		{
			OpenWebAndExecuteUnsafe(web =>
			{
				// Everything before the last slash is the parent folder. For example,
				// "Pages/Home.aspx" gives folder "Pages". A URL with no slash is rejected with
				// ArgumentException.
				int lastIndex = fileUrl.LastIndexOf('/');
				if (lastIndex == -1)
					throw new ArgumentException("Malformed file URL");
				string folderPath = fileUrl.Substring(0, lastIndex);
				var folder = web.GetFolder(folderPath);
				// Throws ArgumentException when no folder exists at the path.
				if (!folder.Exists)
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No folder found at path '{0}'", folderPath));
				// Creates the file as a wiki page template inside the parent folder, under the
				// full given URL.
				folder.Files.Add(fileUrl, SPTemplateFileType.WikiPage);
			});
		}

        /// <summary>
        /// Permet d'obtenir les permissions d'un fichier.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <returns>
        /// Les permissions du fichier passé en paramètre.
        /// </returns>
		public ItemPermissions GetFilePermissions(string fileUrl)
		{
			// Limited-access permissions are left out of the returned set.
			return OpenWebAndExecuteUnsafe(web => PermissionSynchronizer.GetItemPermissions(GetItemFromFileOrFolder(web, fileUrl), LimitedAccessPermissionsMode.Ignore));
		}

        /// <summary>
        /// Permet d'obtenir la liste des associations de worklow d'une liste.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// Une chaine de caractère correspondant a 
        /// la liste d'association.
        /// </returns>
		public string GetListWorkflowAssociations(Guid listId)
		{
			// Indexing Lists with an unknown id throws before any XML is built.
			return OpenWebAndExecuteUnsafe(web => GetSoapXml(web.Lists[listId].WorkflowAssociations));
		}

        /// <summary>
        /// Permet d'obtenir les permissions d'un item.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <returns>
        /// Les permissions de l'item passé en paramètre.
        /// </returns>
		public ItemPermissions GetItemPermissions(string listId, int itemId)
		{
			// new Guid throws FormatException when the list id string is not a valid GUID.
			return OpenWebAndExecuteUnsafe(web => PermissionSynchronizer.GetItemPermissions(web.Lists.GetList(new Guid(listId), false).GetItemById(itemId), LimitedAccessPermissionsMode.Ignore));
		}

        /// <summary>
        /// Permet d'obtenir la version du service de connection
        /// </summary>
        /// <returns></returns>
        public string GetServiceVersion()
        {
            // Returns the version of the assembly that contains this class.
            return GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Permet de rechercher des entités.
        /// </summary>
        /// <param name="systemInstanceName">
        /// Le nom de l'instance du système.
        /// </param>
        /// <param name="entityName">
        /// Le nom de l'entité.
        /// </param>
        /// <param name="displayName">
        /// Le nom de l'affichage.
        /// </param>
        /// <param name="searchText">
        /// Le texte de recherche.
        /// </param>
        /// <param name="maxResultCount">
        /// Le nombre de résultats maximum.
        /// </param>
        /// <returns>
        /// Une liste d'entités.
        /// </returns>
        public EntitySearchResult SearchEntities(string systemInstanceName, string entityName, string displayName, string searchText, int maxResultCount)
        {
            return OpenWebAndExecuteUnsafe(web => BusinessDataUpdater.SearchEntities(systemInstanceName, entityName, displayName, searchText, maxResultCount));
        }

        /// <summary>
        /// Permet de définir si l'état d'un fichier est approuvé.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <param name="moderationStatus">
        /// Le statut de l'approbation du fichier.
        /// </param>
        /// <param name="comment">
        /// Le commentaire de l'approbation du fichier.
        /// </param>
        /// <param name="keepAuthorsAndTimestamps">
        /// Si les auteurs et les horodatages doivent 
        /// être conservés.
        /// </param>
        public void SetFileModerationStatus(string fileUrl, int moderationStatus, string comment, bool keepAuthorsAndTimestamps)
		{
			// The integer is cast to SPModerationStatusType without a range check, so any int
			// value passes the cast.
			OpenWebAndExecuteUnsafe(web => ListItemUpdater.ApplyModerationStatus(GetItemFromFileOrFolder(web, fileUrl), (SPModerationStatusType) moderationStatus, comment, keepAuthorsAndTimestamps));
		}

        /// <summary>
        /// Permet de définir les permissions d'un fichier.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <param name="permissions">
        /// Les permissions du fichier.
        /// </param>
        public void SetFilePermissions(string fileUrl, ItemPermissions permissions)
		{
			OpenWebAndExecuteUnsafe(web => PermissionSynchronizer.SetItemPermissions(GetItemFromFileOrFolder(web, fileUrl), permissions));
		}

        /// <summary>
        /// Permet de définir si l'état d'un item est approuvé.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <param name="moderationStatus">
        /// Le statut de l'approbation de l'item.
        /// </param>
        /// <param name="comment">
        /// Le commentaire de l'approbation de l'item.
        /// </param>
        /// <param name="keepAuthorsAndTimestamps">
        /// Si les auteurs et les horodatages doivent 
        /// être conservés.
        /// </param>
        public void SetItemModerationStatus(Guid listId, int itemId, int moderationStatus, string comment, bool keepAuthorsAndTimestamps)
		{
			// GetList looks the list up by id. An unknown item id makes GetItemById throw.
			OpenWebAndExecuteUnsafe(web => ListItemUpdater.ApplyModerationStatus(web.Lists.GetList(listId, false).GetItemById(itemId), (SPModerationStatusType) moderationStatus, comment, keepAuthorsAndTimestamps));
		}

        /// <summary>
        /// Permet de définir les permissions d'un item.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <param name="permissions">
        /// Les permissions de l'item.
        /// </param>
		public void SetItemPermissions(string listId, int itemId, ItemPermissions permissions)
		{
			// The list id is parsed from a string here, while the moderation methods take a Guid
			// directly.
			OpenWebAndExecuteUnsafe(web => PermissionSynchronizer.SetItemPermissions(web.Lists.GetList(new Guid(listId), false).GetItemById(itemId), permissions));
		}

        /// <summary>
        /// Permet de mettre a jour un champ de données d'entreprise de 
        /// type fichier.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <param name="updates">
        /// Les valeurs de mise a jour.
        /// </param>
		public void UpdateFileBusinessDataField(string fileUrl, BusinessDataFieldUpdate[] updates)
		{
			OpenWebAndExecuteUnsafe(web => BusinessDataUpdater.UpdateBusinessDataFields(GetItemFromFileOrFolder(web, fileUrl), updates));
		}

        /// <summary>
        /// Permet de mettre a jour les informations systèmes d'un fichier.
        /// </summary>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <param name="author">
        /// L'identifiant de l'utilisateur qui a créé le fichier.
        /// </param>
        /// <param name="created">
        /// Le moment de la création du fichier.
        /// </param>
        /// <param name="editor">
        /// L'identifiant de l'utilisateur qui a édité le fichier.
        /// </param>
        /// <param name="modified">
        /// Le moment de la modification du fichier.
        /// </param>
        public void UpdateFileSystemProperties(string fileUrl, int? author, DateTime? created, int? editor, DateTime? modified)
		{
			OpenWebAndExecuteUnsafe(web =>
			{
				var item = GetItemFromFileOrFolder(web, fileUrl);
                // SpecifyKind marks the incoming times as UTC without converting them. A caller
                // sending 10:00 gets 10:00 UTC stored. Null values are left null and passed on
                // unchanged.
                if (created.HasValue)
                    created = DateTime.SpecifyKind(created.Value, DateTimeKind.Utc);
                if (modified.HasValue)
                    modified = DateTime.SpecifyKind(modified.Value, DateTimeKind.Utc);
                ListItemUpdater.SetUserAndDates(item, author, created, editor, modified);
			});
		}

        /// <summary>
        /// Permet de mettre a jour un champ de données d'entreprise de 
        /// type item de liste.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <param name="updates">
        /// Les informations devant être modifiées.
        /// </param>
		public void UpdateListItemBusinessDataField(string listId, int itemId, BusinessDataFieldUpdate[] updates)
		{
			OpenWebAndExecuteUnsafe(web => BusinessDataUpdater.UpdateBusinessDataFields(web.Lists.GetList(new Guid(listId), false).GetItemById(itemId), updates));
		}

        /// <summary>
        /// Permet de mettre a jour les informations systèmes d'un item.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <param name="author">
        /// L'identifiant de l'utilisateur qui a créé l'item.
        /// </param>
        /// <param name="created">
        /// Le moment de la création de l'item.
        /// </param>
        /// <param name="editor">
        /// L'identifiant de l'utilisateur qui a édité l'item.
        /// </param>
        /// <param name="modified">
        /// Le moment de la modification de l'item.
        /// </param>
        public void UpdateListItemSystemProperties(Guid listId, int itemId, int? author, DateTime? created, int? editor, DateTime? modified)
		{
			OpenWebAndExecuteUnsafe(web =>
			{
				var list = web.Lists.GetList(listId, false);
				var item = list.GetItemById(itemId);

				// The query is deferred. It only keeps multi-line fields marked append-only whose
				// current value is not null or empty, so empty fields are never rewritten.
				var multiLineFieldsToPreserve = from field in item.Fields.OfType<SPFieldMultiLineText>()
					where field.AppendOnly && !string.IsNullOrEmpty((string) item[field.InternalName])
					select field;

                // SpecifyKind only relabels the value and does not shift the clock. For example
                // 10:00 with an unspecified kind becomes 10:00 UTC, not 10:00 local converted to
                // UTC.
                if (created.HasValue)
                    created = DateTime.SpecifyKind(created.Value, DateTimeKind.Utc);
                if (modified.HasValue)
                    modified = DateTime.SpecifyKind(modified.Value, DateTimeKind.Utc);

                // ToDictionary runs the deferred query above and copies the text of the
                // append-only fields here, before SetUserAndDates changes the item. Moving this
                // after that call would capture values read after the update, not the ones to put
                // back.
                var dictionary = multiLineFieldsToPreserve.ToDictionary(field => field.InternalName, field => field.GetFieldValueAsText(item[field.InternalName]));
				ListItemUpdater.SetUserAndDates(item, author, created, editor, modified);
				// Writes the captured append-only texts back after the author and date update. If
				// no append-only field held text, the dictionary is empty.
				ListItemUpdater.SetFieldValues(dictionary, item);
			});
		}

        /// <summary>
        /// Permet d'obtenir les données d'association de workflow de type de contenu.
        /// </summary>
        /// <param name="workflowAssociationId">
        /// L'identifiant de l'association de workflow.
        /// </param>
        /// <param name="contentTypeId">
        /// L'identifiant du type de contenu.
        /// </param>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// Une chaine de caractère correspondant aux données d'association.
        /// </returns>
		public string GetContentTypeWorkflowAssociationData(Guid workflowAssociationId, string contentTypeId, Guid? listId)
		{
		    // Resolution order: content type collection (web or list), then content type, then
		    // association. Each missing step raises KeyNotFoundException before AssociationData is
		    // read.
		    return
		        OpenWebAndExecuteUnsafe(
		            web =>
		                GetContentTypeWorkflowAssociation(GetContentTypeById(GetContentTypeCollection(web, listId), new SPContentTypeId(contentTypeId)),
                            workflowAssociationId)
                            .AssociationData
		        );
		}

        /// <summary>
        /// Permet d'obtenir les constantes Nintex.
        /// </summary>
        /// <returns>
        /// Une liste de constantes Nintex.
        /// </returns>
		public NintexConstant[] GetNintexConstants()
		{
		    return OpenWebAndExecuteUnsafe(web => WorkflowHistoryExporter.GetNintexConstants(web));
		}

        /// <summary>
        /// Permet d'ajouter une constante Nintex au site Web courant.
        /// </summary>
        /// <param name="constant">
        /// Une constante Nintex.
        /// </param>
        /// <returns>
        /// Une constante Nintex.
        /// </returns>
		public NintexConstant AddNintexConstant(NintexConstant constant)
		{
			return OpenWebAndExecuteUnsafe(web => WorkflowHistoryExporter.UpdateConstant(web, constant));
		}

        /// <summary>
        /// Permet d'obtenir l'historique d'exécution d'un workflow Nintex.
        /// </summary>
        /// <param name="workflowId">
        /// L'identifiant du workflow.
        /// </param>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="associationName">
        /// Le nom de l'association.
        /// </param>
        /// <returns>
        /// Une chaine de caractère contenant l'historique d'exécution.
        /// </returns>
		public string GetNintexWorkflowExecutionHistory(Guid workflowId, Guid listId, string associationName)
		{
			return OpenWebAndExecuteUnsafe(web => WorkflowHistoryExporter.BuildHistoryXml(web, workflowId, listId, associationName));
		}

        /// <summary>
        /// Permet d'importer l'historique d'exécution d'un workflow Nintex.
        /// </summary>
        /// <param name="historyXml">
        /// L'historique d'exécution sous forme de chaine de caractère XML.
        /// </param>
		public void ImportNintexWorkflowExecutionHistory(string historyXml)
		{
			OpenWebAndExecuteUnsafe(web => WorkflowHistoryExporter.ImportHistoryXml(web, historyXml));
		}

        /// <summary>
        /// Permet d'obtenir les alertes utilisateurs d'une liste.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// Une chaine de caractère correspondant aux 
        /// alertes utilisateurs de la liste.
        /// </returns>
		public string GetListUserAlerts(Guid listId)
		{
			return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.ExportListAlerts(web, listId));
		}

        /// <summary>
        /// Permet d'obtenir les alertes utilisateurs d'un item.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// Une chaine de caractère correspondant aux alertes 
        /// utilisateurs de l'item.
        /// </returns>
		public string GetListItemUserAlerts(Guid listId)
		{
			return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.ExportItemAlerts(web, listId));
		}

        /// <summary>
        /// Permet d'ajouter des alertes utilisateurs.
        /// </summary>
        /// <param name="alertsXml">
        /// Chaine de caractère correspondant aux alertes utilisateurs.
        /// </param>
        /// <returns>
        /// Une chaine de caractère.
        /// </returns>
		public string AddUserAlerts(string alertsXml)
		{
			return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.ImportAlerts(web, alertsXml));
		}

        /// <summary>
        /// Permet d'obtenir l'historique de version d'un item.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <returns>
        /// Une chaine de caractère.
        /// </returns>
		public string GetVersionHistory(Guid listId, int itemId)
		{
			return OpenWebAndExecuteUnsafe(web => ListItemXmlExporter.ExportListItem(web, listId, itemId));
		}

        /// <summary>
        /// Permet de désactiver des alertes utilisateurs.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// Une chaine de caractère.
        /// </returns>
        public string DisableUserAlerts(Guid listId)
		{
			return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.ExportAlertStatuses(web, listId));
		}

        /// <summary>
        /// Permet d'activer des alertes utilisateurs.
        /// </summary>
        /// <param name="alertChangeStatusXml">
        /// Chaine de caractère correspondant au changement de 
        /// statut des alertes utilisateurs.
        /// </param>
        /// <returns>
        /// Une chaine de caractère.
        /// </returns>
        public string EnableUserAlerts(string alertChangeStatusXml)
		{
			return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.ImportAlertStatusChanges(web, alertChangeStatusXml));
		}

        /// <summary>
        /// Permet de s'assurer qu'un job a été exécuté.
        /// </summary>
        /// <param name="jobId">
        /// L'identifiant du job.
        /// </param>
        /// <param name="clientTime">
        /// L'heure du client.
        /// </param>
        /// <param name="jobTime">
        /// L'heure du job.
        /// </param>
        public void EnsureJobRan(Guid jobId, DateTime clientTime, DateTime jobTime)
		{
			// The web opened here is not passed on. The call still runs inside the current
			// request's site context.
			OpenWebAndExecuteUnsafe(web => JobRunner.RunWhenDue(jobId, clientTime, jobTime));
		}

        /// <summary>
        /// Permet de vérifier si un utilisateur a le droit d'exécuter un job.
        /// </summary>
        /// <param name="jobName">
        /// Le nom du job.
        /// </param>
        /// <returns>
        /// Permission sous forme de résultat correspondant a un job.
        /// </returns>
		public JobRightsResult HasRightsToExecuteJob(string jobName)
		{
			return OpenWebAndExecuteUnsafe(web => JobRunner.GetJobRights(web, jobName));
		}

        /// <summary>
        /// Permet d'obtenir les urls de l'administration central possibles.
        /// </summary>
        /// <returns>
        /// La liste des urls possibles.
        /// </returns>
		public string[] GetCentralAdminPossibleUrls()
		{
		    // The delegate ignores the web and only needs the open context.
		    return OpenWebAndExecuteUnsafe(web => JobRunner.GetAlternateUrls());
		}

        /// <summary>
        /// Permet de définir si le service SMS possède un compte valide.
        /// </summary>
        /// <returns>
        /// Valeur indiquant si le service SMS est valide ou non.
        /// </returns>
        public bool HasSmsServiceValidAccount()
		{
		    return OpenWebAndExecuteUnsafe(web => AlertXmlSerializer.HasOutboundSmsAccount(web));
		}

        /// <summary>
        /// Permet de créer un nouvel item.
        /// </summary>
        /// <param name="metadata">
        /// Les metadata.
        /// </param>
        /// <param name="fileStream">
        /// Le flux du fichier.
        /// </param>
        /// <returns>
        /// Item résultant de la création.
        /// </returns>
		public CreateItemResult CreateItem(XmlDocument metadata, Stream fileStream)
		{
		    // The stream is passed as given. This class neither reads it nor disposes it.
		    return OpenWebAndExecuteUnsafe(web => CreateItemService.CreateItemFromXml(web, metadata, fileStream));
		}

        /// <summary>
        /// Permet de continuer la création de l'item.
        /// </summary>
        /// <param name="metadata">
        /// Les metadata.
        /// </param>
        /// <returns>
        /// Item résultant de la création.
        /// </returns>
		public CreateItemResult ContinueCreateItem(XmlDocument metadata)
		{
		    // Same creation path as CreateItem, but without a file stream.
		    return OpenWebAndExecuteUnsafe(web => CreateItemService.CreateItemWithoutStream(web, metadata));
		}

        /// <summary>
        /// Permet d'obtenir la plus grande taille de fichier autorisé.
        /// </summary>
        /// <returns>
        /// La plus grande taille de fichier autorisé.
        /// </returns>
		public long GetMaximumUploadFileSize()
		{
		    // MaximumFileSize is in megabytes, and 1048576 is 1024 × 1024 bytes. For example, 250
		    // gives 262144000 bytes. The long literal makes the product a long, so a limit such as
		    // 2048 does not overflow int.
		    return OpenWebAndExecuteUnsafe(web => web.Site.WebApplication.MaximumFileSize*1048576L);
		}

        /// <summary>
        /// Permet de rendre un item enregistré.
        /// </summary>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <param name="itemId">
        /// L'identifiant de l'item.
        /// </param>
        /// <param name="declareDate">
        /// La date à laquelle l'item a été rendu enregistré.
        /// </param>
		public void DeclareItemAsRecord(Guid listId, int itemId, DateTime declareDate)
	    {
	        // This uses the three-argument GetList overload, unlike the other methods.
	        OpenWebAndExecuteUnsafe(web => ItemRecordDeclarer.DeclareRecordWithHold(web.Lists.GetList(listId, false, false), itemId, declareDate));
	    }

        /// <summary>
        /// Permet d'obtenir les différentes applications web.
        /// </summary>
        /// <returns>
        /// Une liste d'applications web.
        /// </returns>
		public WebApplication[] GetWebApplications()
		{
		    // This does not open a web and does not read SPContext, unlike the wrapped methods
		    // above.
		    return WebApplicationUtilities.GetWebApplications();
		}

        /// <summary>
        /// Permet d'obtenir le nombre de collections de sites.
        /// </summary>
        /// <param name="webAppId">
        /// L'identifiant de l'application web.
        /// </param>
        /// <returns>
        /// Le nombre de collections de sites.
        /// </returns>
		public int GetSiteCollectionsCount(Guid webAppId)
		{
		    // Like the other web application queries, this skips the web-opening wrapper.
		    return WebApplicationUtilities.GetSiteCollectionsCount(webAppId);
		}

        /// <summary>
        /// Permet d'obtenir les collections de sites.
        /// </summary>
        /// <param name="webAppId">
        /// L'identifiant de l'application web.
        /// </param>
        /// <param name="includeSubSites">
        /// Valeur indiquant si les sous-sites ont été inclus.
        /// </param>
        /// <param name="offset">
        /// Offset.
        /// </param>
        /// <param name="count">
        /// Le compte.
        /// </param>
        /// <returns>
        /// Résultat des collections de sites.
        /// </returns>
		public GetSiteCollectionsResults GetSiteCollections(Guid webAppId, bool includeSubSites, int offset, int count)
		{
		    // Offset and count go through as given. No paging checks are made in this class.
		    return WebApplicationUtilities.GetSiteCollections(webAppId, includeSubSites, offset, count);
		}

        #endregion


        #region Static Methods

        /// <summary>
        /// Permet d'obtenir l'association d'un workflow a un type de contenu.
        /// </summary>
        /// <param name="contentType">
        /// Le type de contenu.
        /// </param>
        /// <param name="workflowAssociationId">
        /// L'identifiant de l'association du workflow.
        /// </param>
        /// <returns>
        /// L'association d'un workflow.
        /// </returns>
		internal static SPWorkflowAssociation GetContentTypeWorkflowAssociation(SPContentType contentType, Guid workflowAssociationId)
		{
			try
			{
				// Any failure of the indexer, or no association (the indexer answers null), is
				// turned into KeyNotFoundException naming the association id, with the cause kept as
				// the inner exception.
				return contentType.WorkflowAssociations[workflowAssociationId] ?? throw new ArgumentOutOfRangeException(nameof(workflowAssociationId));
			}
			catch (Exception exception)
			{
				throw new KeyNotFoundException("The content type workflow association with Id: '" + workflowAssociationId + "' cannot be found", exception);
			}
		}

        /// <summary>
        /// Permet d'obtenir le type de contenu en fonction de l'identifiant.
        /// </summary>
        /// <param name="contentTypeCollection">
        /// La collection de types de contenu.
        /// </param>
        /// <param name="contentTypeId">
        /// L'identifiant du type de contenu.
        /// </param>
        /// <returns>
        /// Le type de contenu.
        /// </returns>
		internal static SPContentType GetContentTypeById(SPContentTypeCollection contentTypeCollection, SPContentTypeId contentTypeId)
		{
			try
			{
				// Any failure of the indexer, or no content type (the indexer answers null), is
				// rethrown as KeyNotFoundException naming the id, with the cause kept as the inner
				// exception.
				return contentTypeCollection[contentTypeId] ?? throw new ArgumentOutOfRangeException(nameof(contentTypeId));
			}
			catch (Exception exception)
			{
				throw new KeyNotFoundException("The content type with Id: '" + contentTypeId + "' cannot be found", exception);
			}
		}

        /// <summary>
        /// Permet d'obtenir la collection de type de contenu.
        /// </summary>
        /// <param name="web">
        /// Le site Web courant.
        /// </param>
        /// <param name="listId">
        /// L'identifiant de la liste.
        /// </param>
        /// <returns>
        /// La collection de types de contenu.
        /// </returns>
		internal static SPContentTypeCollection GetContentTypeCollection(SPWeb web, Guid? listId)
		{
			// A null list id or Guid.Empty selects the content types of the web instead of those
			// of a list.
			if (listId == null || listId.Value == Guid.Empty)
				return web.ContentTypes;
			try
			{
				// A list id that is not found is reported as KeyNotFoundException carrying the id,
				// with the original exception kept as the inner one.
				return web.Lists[listId.Value].ContentTypes;
			}
			catch (Exception exception)
			{
				throw new KeyNotFoundException("The list with Id: '" + listId + "' cannot be found", exception);
			}
		}

        /// <summary>
        /// Permet d'obtenir la chaine de caractère XML SOAP.
        /// </summary>
        /// <param name="workflowAssociations">
        /// La collection d'association de workflows.
        /// </param>
        /// <returns>
        /// La chaine de caractère SOAP.
        /// </returns>
		private static string GetSoapXml(SPWorkflowAssociationCollection workflowAssociations)
		{
			string soapXml;
			try
			{
				// Reading SoapXml can throw NullReferenceException on some associations. In that
				// case a similar document is built by hand from each association.
				soapXml = workflowAssociations.SoapXml;
			}
			catch (NullReferenceException)
			{
				var xml = new StringBuilder("<WorkflowTemplates>");
				foreach (SPWorkflowAssociation workflowAssociation in workflowAssociations)
				{
				    // Each template is written to its own buffer and added to the result only once
				    // its elements are closed.
				    StringBuilder sb = new StringBuilder();
				    XmlTextWriter xmlTextWriter = new XmlTextWriter(new StringWriter(sb, CultureInfo.InvariantCulture));
					xmlTextWriter.WriteStartElement("WorkflowTemplate");
					xmlTextWriter.WriteAttributeString("Name", workflowAssociation.Name);
					xmlTextWriter.WriteAttributeString("Description", workflowAssociation.Description);
					// The InstantiationUrl attribute is written only when a value is present. Name
					// and Description are always written.
					if (workflowAssociation.InstantiationUrl != null)
						xmlTextWriter.WriteAttributeString("InstantiationUrl", workflowAssociation.InstantiationUrl);
					xmlTextWriter.WriteStartElement("WorkflowTemplateIdSet");
					xmlTextWriter.WriteAttributeString("TemplateId", workflowAssociation.Id.ToString());
					xmlTextWriter.WriteAttributeString("BaseId", workflowAssociation.BaseId.ToString());
					xmlTextWriter.WriteEndElement();
					// With no association data, the template element is closed and appended
					// without an AssociationData child.
					if (string.IsNullOrEmpty(workflowAssociation.AssociationData))
					{
					    xmlTextWriter.WriteEndElement();
						xml.Append(sb);
						continue;
					}
					xmlTextWriter.WriteStartElement("AssociationData");
					try
					{
						// XmlSerializer writes the string wrapped in its own string element inside
						// AssociationData.
						new XmlSerializer(typeof (string)).Serialize(xmlTextWriter, workflowAssociation.AssociationData);
					}
					catch
					{
					}
					finally
					{
						// The finally block closes AssociationData even when serialization fails,
						// so the start and end elements stay balanced.
						xmlTextWriter.WriteEndElement();
					}
					xmlTextWriter.WriteEndElement();
					xml.Append(sb);
				}
				xml.Append("</WorkflowTemplates>");
				soapXml = xml.ToString();
			}
			return soapXml;
		}

		#endregion


		#region Methods

        /// <summary>
        /// Permet d'ouvrir un site Web et d'exécuter la méthode passe 
        /// en paramètres.
        /// </summary>
        /// <typeparam name="T">
        /// Type de retour de la méthode.
        /// </typeparam>
        /// <param name="methodToExecuteInUnsafeContext">
        /// La méthode a exécuter.
        /// </param>
        /// <returns>
        /// Valeur résultat de la méthode.
        /// </returns>
		private T OpenWebAndExecuteUnsafe<T>(Func<SPWeb, T> methodToExecuteInUnsafeContext)
		{
			// SPContext.Current exists only inside a request handled by the platform. Outside one,
			// this line fails before any web is opened.
			var site = SPContext.Current.Site;
			return OpenWebAndExecuteUnsafe(site, methodToExecuteInUnsafeContext);
		}

        /// <summary>
        /// Permet d'ouvrir un site Web et d'exécuter la méthode passe 
        /// en paramètres.
        /// </summary>
        /// <typeparam name="T">
        /// Type de retour de la méthode.
        /// </typeparam>
        /// <param name="site">
        /// Le site courant.
        /// </param>
        /// <param name="methodToExecuteInUnsafeContext">
        /// La méthode a exécuter.
        /// </param>
        /// <returns>
        /// Valeur résultat de la méthode.
        /// </returns>
		private T OpenWebAndExecuteUnsafe<T>(SPSite site, Func<SPWeb, T> methodToExecuteInUnsafeContext)
		{
			SPWeb web = null;
			// A null or empty relative URL opens the web through the parameterless OpenWeb
			// overload; any other value opens that web inside the current site collection.
			if (string.IsNullOrEmpty(_webServerRelativeUrl))
				web = site.OpenWeb();
			else
				web = site.OpenWeb(_webServerRelativeUrl);
			using (web)
			{
				// Allows writes through this web without a form digest check. The web is opened
				// here and disposed by the using block, so the flag does not outlive the call.
				web.AllowUnsafeUpdates = true;
				return methodToExecuteInUnsafeContext(web);
			}
		}

        /// <summary>
        /// Permet d'ouvrir un site Web et d'exécuter la méthode passe 
        /// en paramètres.
        /// </summary>
        /// <param name="methodToExecuteInUnsafeContext">
        /// La méthode a exécuter.
        /// </param>
		private void OpenWebAndExecuteUnsafe(Action<SPWeb> methodToExecuteInUnsafeContext)
		{
			// Same web-opening rules as the generic overload, for delegates that return nothing.
			var site = SPContext.Current.Site;
			SPWeb web = null;
			if (string.IsNullOrEmpty(_webServerRelativeUrl))
				web = site.OpenWeb();
			else
				web = site.OpenWeb(_webServerRelativeUrl);
			using (web)
			{
				// Allows writes without a form digest check. The using block disposes the web
				// opened above. The context site itself is not disposed here.
				web.AllowUnsafeUpdates = true;
				methodToExecuteInUnsafeContext(web);
			}
		}

        /// <summary>
        /// Permet d'obtenir l'item listé en fonction 
        /// d'un Web, et d'une URL de fichier ou dossier.
        /// </summary>
        /// <param name="web">
        /// Le site Web courant.
        /// </param>
        /// <param name="fileUrl">
        /// L'URL du fichier.
        /// </param>
        /// <returns>
        /// L'item listé.
        /// </returns>
		private static SPListItem GetItemFromFileOrFolder(SPWeb web, string fileUrl)
		{
			SPListItem item = null;
			// The URL is tried as a file first and then as a folder. If neither exists,
			// ArgumentException is thrown. The same happens when the file or folder has no list
			// item.
			SPFile fileFromUrl = web.GetFile(fileUrl);

			if (fileFromUrl.Exists)
				item = fileFromUrl.Item;
		    else
		    {
		        SPFolder folderFromUrl = web.GetFolder(fileUrl);
		        if (folderFromUrl.Exists)
		            item = folderFromUrl.Item;
		    }
		    if (item == null)
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The file or folder '{0}' could not be found", fileUrl));
		    return item;
		}

		#endregion

	}
}
