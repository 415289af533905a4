// Stands in for SharePoint's web service and Central Administration (Microsoft.SharePoint.Administration: SPWebService,
// SPWebApplicationCollection, SPAdministrationWebApplication). The content service holds the farm's web applications;
// Central Administration is the farm file's <CentralAdministration> (a web application: Id, Name, <AlternateUrl>, <SmsAccount>).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebService
    {
        internal SPWebService(SPFarm farm)
        {
            Farm = farm;
        }

        public static SPWebService ContentService
        {
            get { return new SPWebService(SPFarm.Local); }
        }

        public SPFarm Farm { get; private set; }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(Farm.WebApplications); }
        }
    }

    public partial class SPWebApplicationCollection : SPBaseCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(List<SPWebApplication> list)
            : base(list)
        {
        }

        public SPWebApplication this[Guid id]
        {
            get { return this.FirstOrDefault(w => w.Id == id); }
        }
    }

    public partial class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPFarm farm, XElement element)
            : base(farm, element)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return SPFarm.Local.AdministrationWebApplication; }
        }
    }
}
