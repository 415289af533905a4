using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Pelmetro.WebService.Connector;
using Xunit;

/// <summary>
/// Each test reloads a farm file by name ("admin", "user") and opens the service at a web URL, "/"
/// by default.
/// </summary>
public class FarmJobTests
{
    private static readonly Guid Portal = new Guid("a0000000-0000-4000-8000-000000000001");
    private static readonly Guid Cleanup = new Guid("b0000000-0000-4000-8000-000000000001");

    [Fact]
    public void GetServiceVersionIsTheServiceAssemblyVersion()
    {
        // The reported version is that of the assembly holding PelmetroServiceConnector.
        Assert.Equal(typeof(PelmetroServiceConnector).Assembly.GetName().Version.ToString(), TestFarm.Open("admin").GetServiceVersion());
    }

    [Fact]
    public void TestConnectionAnswersServerTime()
    {
        // Taken before the call, so the answer must fall between the two local times.
        var before = DateTime.Now;
        var answer = TestFarm.Open("admin").TestConnection();
        Assert.InRange(answer, before, DateTime.Now);
    }

    [Fact]
    public void GetMaximumUploadFileSizeIsTheRequestWebApplicationLimitInBytes()
    {
        // 10 × 1024 × 1024 = 10,485,760 bytes, the limit of the web application serving "/my", not
        // the root's.
        Assert.Equal(10L * 1024 * 1024, TestFarm.Open("admin", "/my").GetMaximumUploadFileSize());
    }

    [Fact]
    public void GetWebApplicationsListsFarmWebApplications()
    {
        var apps = TestFarm.Open("admin").GetWebApplications();
        Assert.Equal(new[] { "Portal", "My Sites" }, apps.Select(a => a.Name));
        Assert.Equal(Portal, apps[0].Id);
        Assert.Equal(new[] { "http://portal/", "https://portal.example.com/" }, apps[0].AlternateUrls);
    }

    [Fact]
    public void GetSiteCollectionsCountCountsWebApplicationSites()
    {
        Assert.Equal(3, TestFarm.Open("admin").GetSiteCollectionsCount(Portal));
    }

    [Fact]
    public void GetSiteCollectionsGivesPageWithSubSites()
    {
        // There are three site collections. Starting at 1 and taking 1 skips the first and leaves
        // only Teams.
        var page = TestFarm.Open("admin").GetSiteCollections(Portal, true, 1, 1);
        var teams = Assert.Single(page.SiteCollections);
        Assert.False(page.HasError);
        Assert.Equal(new Guid("c0000000-0000-4000-8000-000000000002"), teams.Id);
        Assert.Equal("Teams", teams.Title);
        Assert.Equal(1036u, teams.LCID);
        Assert.Equal("http://portal/sites/teams", teams.Address);
        // Webs starts with the site collection's own root web, then its sub-sites.
        Assert.Equal(new[] { "http://portal/sites/teams", "http://portal/sites/teams/hr" }, teams.Webs.Select(w => w.Url));
    }

    [Fact]
    public void GetSiteCollectionsWithoutSubSitesGivesNoWebs()
    {
        // Starting at 1 and taking up to 5 gives the two left after the first.
        var page = TestFarm.Open("admin").GetSiteCollections(Portal, false, 1, 5);
        Assert.Equal(new[] { "Teams", "Projects" }, page.SiteCollections.Select(s => s.Title));
        // Without sub-sites, Webs stays null rather than empty.
        Assert.All(page.SiteCollections, s => Assert.Null(s.Webs));
    }

    [Fact]
    public void GetCentralAdminPossibleUrlsListsCentralAdministrationUrls()
    {
        Assert.Equal(new[] { "http://ca:10000/", "https://ca.example.com/" }, TestFarm.Open("admin").GetCentralAdminPossibleUrls());
    }

    [Fact]
    public void HasRightsToExecuteJobGivesRightsToFarmAdministratorOnly()
    {
        var admin = TestFarm.Open("admin").HasRightsToExecuteJob("job-cleanup");
        var other = TestFarm.Open("user").HasRightsToExecuteJob("job-cleanup");
        // The job id is found for both users; only the rights differ.
        Assert.Equal(new object[] { Cleanup, true, Cleanup, false }, new object[] { admin.JobId, admin.HasRights, other.JobId, other.HasRights });
    }

    [Fact]
    public void HasRightsToExecuteJobGivesNoJobForUnknownName()
    {
        var rights = TestFarm.Open("admin").HasRightsToExecuteJob("job-missing");
        // An unknown job name gives an empty id rather than an exception.
        Assert.Equal(Guid.Empty, rights.JobId);
        Assert.False(rights.HasRights);
    }

    // The client's clock is an hour behind: its 09:30 is the server's 10:30, after the job's last success at 10:00.
    [Fact]
    public void EnsureJobRanRunsJobWithoutSuccessSinceJobTime()
    {
        TestFarm.Open("admin", "/sites/teams").EnsureJobRan(Cleanup, DateTime.UtcNow.AddHours(-1), new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc));
        // The run adds a third history entry, on the content database of the request's site.
        var history = Job().HistoryEntries.ToList();
        Assert.Equal(3, history.Count);
        Assert.Equal(SPRunningJobStatus.Succeeded, history[2].Status);
        Assert.Equal("WSS_Content_Teams", history[2].DatabaseName);
    }

    [Fact]
    public void EnsureJobRanLeavesJobThatRanSinceJobTime()
    {
        // Here 08:30 is the server's 09:30, before the 10:00 success, so no run is added.
        TestFarm.Open("admin", "/sites/teams").EnsureJobRan(Cleanup, DateTime.UtcNow.AddHours(-1), new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc));
        Assert.Equal(2, Job().HistoryEntries.Count());
        // That run was on the teams site's database, not on the root site's.
        TestFarm.Open("admin").EnsureJobRan(Cleanup, DateTime.UtcNow.AddHours(-1), new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc));
        Assert.Equal("WSS_Content", Job().HistoryEntries.Last().DatabaseName);
    }

    [Fact]
    public void HasSmsServiceValidAccountUsesWebApplicationAccountFirst()
    {
        // The root web application has an account of its own that is not valid, and no fallback is
        // tried.
        Assert.False(TestFarm.Open("admin").HasSmsServiceValidAccount());
    }

    [Fact]
    public void HasSmsServiceValidAccountFallsBackToCentralAdministration()
    {
        // The "/my" web application has no account of its own, so Central Administration's valid
        // one decides.
        Assert.True(TestFarm.Open("admin", "/my").HasSmsServiceValidAccount());
    }

    [Fact]
    public void HasSmsServiceValidAccountIsFalseWithoutAccount()
    {
        Assert.False(TestFarm.Open("user").HasSmsServiceValidAccount());
    }

    private static SPJobDefinition Job()
    {
        // Single throws if the job is missing from, or repeated in, Portal's job definitions.
        return SPWebService.ContentService.WebApplications[Portal].JobDefinitions.Single(j => j.Id == Cleanup);
    }
}
