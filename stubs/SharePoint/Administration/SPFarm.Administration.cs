// Stands in for the farm-wide administration parts of SharePoint's SPFarm (Microsoft.SharePoint.Administration): Central
// Administration, BDC systems and record restrictions, read from the farm file when SPFarm.Load (Core/Farm.cs) loads it:
//   <CentralAdministration Id="guid" Name="..."> <AlternateUrl Url="http://ca:10000/"/> <SmsAccount .../> </CentralAdministration>
//   <LobSystem ...> (see Office/MetadataModel.cs)   <RecordRestrictions Site="/sites/a" Value="BlockEdit, BlockDelete"/>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.ApplicationRegistry.MetadataModel;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFarm
    {
        internal readonly List<LobSystemInstance> LobSystemInstances = new List<LobSystemInstance>();

        private readonly Dictionary<string, string> _recordRestrictions = new Dictionary<string, string>();

        internal SPAdministrationWebApplication AdministrationWebApplication { get; private set; }

        internal string GetRecordRestrictions(SPSite site)
        {
            string restrictions;
            return _recordRestrictions.TryGetValue(site.ServerRelativeUrl, out restrictions) ? restrictions : "";
        }

        partial void LoadAdministration(XElement farmElement)
        {
            foreach (XElement system in farmElement.Elements("LobSystem"))
                LobSystemInstances.AddRange(LobSystemInstance.Load(system));
            foreach (XElement restrictions in farmElement.Elements("RecordRestrictions"))
                _recordRestrictions[(string)restrictions.Attribute("Site")] = (string)restrictions.Attribute("Value");
            AdministrationWebApplication = new SPAdministrationWebApplication(this, farmElement.Element("CentralAdministration") ?? new XElement("CentralAdministration"));
        }
    }
}
