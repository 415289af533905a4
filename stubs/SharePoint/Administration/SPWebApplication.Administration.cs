// Stands in for the administration parts of SharePoint's SPWebApplication (Microsoft.SharePoint.Administration): its timer
// job definitions, its SMS account and its parent web service; read, when SPFarm.Load (Core/Farm.cs) loads the web
// application, from <Job> (see SPJobDefinition.cs) and <SmsAccount> (see SPMobileMessagingAccount.cs) inside <WebApplication>.
using System;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.SharePoint.MobileMessage;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        private readonly SPJobDefinitionCollection _jobDefinitions = new SPJobDefinitionCollection();

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return _jobDefinitions; }
        }

        public SPMobileMessagingAccount OutboundSmsServiceAccount { get; set; }

        public SPWebService Parent
        {
            get { return new SPWebService(Farm); }
        }

        internal string GetContentDatabaseName(Guid contentDatabaseId)
        {
            SPContentDatabase database = ContentDatabases[contentDatabaseId];
            if (database == null)
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No content database {0} in web application '{1}'.", contentDatabaseId, Name));
            return database.Name;
        }

        partial void LoadAdministration(XElement webApplicationElement)
        {
            foreach (XElement job in webApplicationElement.Elements("Job"))
                _jobDefinitions.Add(new SPJobDefinition(this, job));
            XElement account = webApplicationElement.Element("SmsAccount");
            if (account != null)
                OutboundSmsServiceAccount = new SPMobileMessagingAccount(account);
        }
    }
}
