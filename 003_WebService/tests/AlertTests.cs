using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Xunit;

public class AlertTests
{
    private static readonly Guid Tasks = new Guid("d0000000-0000-4000-8000-000000000001");

    private static XElement[] Parse(string xml) => XDocument.Parse(xml).Root.Elements().ToArray();

    /// <summary>
    /// Keeps the last three characters of each 36-character id, e.g. one ending in 000000000001
    /// gives "001".
    /// </summary>
    private static string[] Ids(XElement[] alerts) => alerts.Select(a => ((string)a.Attribute("id")).Substring(33)).ToArray();

    [Fact]
    public void GetListUserAlertsExportsListAlertsOfRealUsers()
    {
        // Only three alerts of the list come out, in this order.
        var alerts = Parse(TestFarm.Open("alerts").GetListUserAlerts(Tasks));
        Assert.Equal(new[] { "001", "002", "005" }, Ids(alerts));
        Assert.Equal(new[] { "1", "Monday", "8", "1", "others", "browser" }, new[] { "af", "dow", "h", "adc", "fsn", "diom" }.Select(n => (string)alerts[0].Attribute(n)));
        Assert.Equal(new[] { "2", "Tuesday", "9", "2", "e0000000-0000-4000-8000-000000000001", "true" }, new[] { "af", "dow", "h", "adc", "vid", "hmu" }.Select(n => (string)alerts[1].Attribute(n)));
    }

    [Fact]
    public void GetListItemUserAlertsExportsItemAlerts()
    {
        var alert = Assert.Single(Parse(TestFarm.Open("alerts").GetListItemUserAlerts(Tasks)));
        Assert.Equal(new[] { "1", "2", "Plan" }, new[] { "iid", "uid", "t" }.Select(n => (string)alert.Attribute(n)));
    }

    [Fact]
    public void AddUserAlertsMakesExportedAlertsAgainOnTarget()
    {
        var exported = TestFarm.Open("alerts").GetListUserAlerts(Tasks);
        // The exported XML is fed unchanged into another site collection, /sites/target.
        var added = Parse(TestFarm.Open("alerts", "/sites/target").AddUserAlerts(exported));
        // sid carries the exported alert's id, and did carries the new alert's id on the target
        // web.
        Assert.Equal(new[] { "001", "002", "005" }, added.Select(a => ((string)a.Attribute("sid")).Substring(33)));
        Assert.Equal(new[] { @"DEV\bob", "Others change" }, new[] { "u", "t" }.Select(n => (string)added[0].Attribute(n)));
        var web = SPContext.Current.Web;
        var daily = web.Alerts[new Guid((string)added[0].Attribute("did"))];
        var weekly = web.Alerts[new Guid((string)added[1].Attribute("did"))];
        Assert.Equal("<Query><Neq><FieldRef Name=\"Editor/New\" /><Value Type=\"string\">Bob</Value></Neq></Query>", daily.Filter);
        Assert.Equal("<Query><Eq><FieldRef Name=\"Priority\" /><Value Type=\"Choice\">High</Value></Eq></Query>", weekly.Filter);
        Assert.Equal(new[] { "2", "browser", "http://portal:8080", "Lists/Tasks/DispForm.aspx" }, new[] { "FilterIndex", "defaultitemopen", "siteurl", "dispformurl" }.Select(n => daily.Properties[n]));
        Assert.Equal(new[] { "3", "/sites/target/_layouts/mobile/" }, new[] { "FilterIndex", "mobileurl" }.Select(n => weekly.Properties[n]));
        // The next send time falls within a day for the first alert and within a week for the
        // second.
        Assert.InRange(daily.AlertTime, DateTime.Now, DateTime.Now.AddDays(1));
        Assert.InRange(weekly.AlertTime, DateTime.Now, DateTime.Now.AddDays(7));
        // The hours 8 and 9 come from the exported h attributes.
        Assert.Equal(new[] { 8, 9 }, new[] { daily.AlertTime.Hour, weekly.AlertTime.Hour });
        Assert.Equal(DayOfWeek.Tuesday, weekly.AlertTime.DayOfWeek);
        // The SMS alert takes its user's mobile phone along.
        Assert.Equal("+15550101", web.SiteUserInfoList.GetItemById(1)["MobilePhone"]);
    }

    [Fact]
    public void AddUserAlertsReportsFailingAlertsAndImportsOthers()
    {
        const string Alert = "<alert id='{0}' lid='d0000000-0000-4000-8000-000000000001' iid='0' af='{1}' atn='{2}' aty='{3}' et='-1' s='0' t='A' uid='2' f='' dow='Monday' h='8' adc='1' hmu='false'/>";
        // Alert 1 has an aty the import refuses, alert 2 an unknown template name and alert 3 an
        // af that is not a number. Only alert 4 imports, so template names match regardless of
        // case.
        var xml = "<ArrayOfAlert>" + string.Format(Alert, 1, 0, "SPAlertTemplateType.GenericList", 2) + string.Format(Alert, 2, 0, "Unknown", 1)
            + string.Format(Alert, 3, "x", "SPAlertTemplateType.GenericList", 1) + string.Format(Alert, 4, 0, "spalerttemplatetype.genericlist", 1) + "</ArrayOfAlert>";
        var added = Parse(TestFarm.Open("alerts", "/sites/target").AddUserAlerts(xml));
        Assert.StartsWith("System.NotSupportedException", (string)added[0].Attribute("ex"));
        Assert.Contains("'Unknown' could not be found", (string)added[1].Attribute("ex"));
        Assert.Contains("'x' of the attribute af could not be parsed", (string)added[2].Attribute("ex"));
        Assert.Equal(new[] { "4" }, added.Where(a => a.Attribute("did") != null).Select(a => (string)a.Attribute("sid")));
        // The failures leave no partial alerts behind on the web.
        Assert.Single(SPContext.Current.Web.Alerts);
    }

    [Fact]
    public void DisableUserAlertsSwitchesActiveAlertsOff()
    {
        var service = TestFarm.Open("alerts");
        var changed = Parse(service.DisableUserAlerts(Tasks));
        Assert.Equal(new[] { "001", "002", "003" }, Ids(changed));
        // Every changed alert goes from status 0 to 1.
        Assert.All(changed, c => Assert.Equal("0>1", c.Attribute("bef").Value + ">" + c.Attribute("aft").Value));
        Assert.All(Parse(service.GetListUserAlerts(Tasks)), a => Assert.Equal("1", (string)a.Attribute("s")));
    }

    [Fact]
    public void EnableUserAlertsSwitchesReportedAlertsOnSkippingGoneOnes()
    {
        var service = TestFarm.Open("alerts");
        // An entry with a fresh Guid matches no alert, to show that gone alerts are skipped.
        var report = service.DisableUserAlerts(Tasks).Replace("</ArrayOfAlertStatusChanged>", "<AlertStatusChanged id='" + Guid.NewGuid() + "'/></ArrayOfAlertStatusChanged>");
        var changed = Parse(service.EnableUserAlerts(report));
        Assert.Equal(new[] { "001", "002", "003" }, Ids(changed));
        Assert.All(changed, c => Assert.Equal("1>0", c.Attribute("bef").Value + ">" + c.Attribute("aft").Value));
        // The alert ending 005 keeps status 1, since it was not in the disable report.
        Assert.Equal(new[] { "0", "0", "1" }, Parse(service.GetListUserAlerts(Tasks)).Select(a => (string)a.Attribute("s")));
    }

    [Fact]
    public void FailuresGiveErrorTextInPlaceOfXml()
    {
        var service = TestFarm.Open("alerts");
        // Failure text starts with the exception's type name, as ErrorFormatter gives it.
        Assert.StartsWith("System.FormatException", service.GetListUserAlerts(new Guid("d0000000-0000-4000-8000-000000000002")));
        // The id "x" is not a Guid.
        Assert.StartsWith("System.FormatException", service.EnableUserAlerts("<ArrayOfAlertStatusChanged><AlertStatusChanged id='x'/></ArrayOfAlertStatusChanged>"));
    }
}
