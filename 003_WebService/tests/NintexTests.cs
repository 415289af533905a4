using System;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using Nintex.Workflow;
using Pelmetro.WebService.Entities;
using Xunit;

public class NintexTests
{
    [Fact]
    public void GetNintexConstantsGivesWebSiteCollectionAndFarmConstants()
    {
        // Opened at "/sub", the result holds the constants of that web, its site collection and
        // the farm, ordered by title.
        var constants = TestFarm.Open("nintex", "/sub").GetNintexConstants();
        Assert.Equal(new[] { "FarmUrl", "SitePassword", "SubLimit" }, constants.Select(c => c.Title));
        Assert.Equal(new[] { WorkflowConstantScope.Farm, WorkflowConstantScope.SiteCollection, WorkflowConstantScope.Web }, constants.Select(c => c.Scope).ToArray());
        Assert.Equal(NintexWorkflowPermissionType.AdminOnly, constants[2].PermissionType);
        Assert.Equal("http://farm", constants[0].Value);
        // The secure constant's value is never given out as plain text.
        Assert.NotEqual("s3cret", constants[1].Value);
    }

    // Added on another web at web and at farm scope.
    [Fact]
    public void AddNintexConstantStoresExportedSecureValuePlainAtItsScope()
    {
        // Index 1 is SitePassword, the secure one, whose value comes back masked.
        var exported = TestFarm.Open("nintex", "/sub").GetNintexConstants()[1];
        var service = TestFarm.Open("nintex", "/sites/other");
        exported.Scope = WorkflowConstantScope.Web;
        // The same exported object is added twice, with only its scope changed between the calls.
        var added = service.AddNintexConstant(exported);
        exported.Scope = WorkflowConstantScope.Farm;
        var farm = service.AddNintexConstant(exported);
        var stored = WorkflowConstant.Retrieve(added.Id);
        var storedFarm = WorkflowConstant.Retrieve(farm.Id);
        // Both stored values are plain again, so a masked export can be added back.
        Assert.Equal(new[] { "s3cret", "s3cret" }, new[] { stored.Value, storedFarm.Value });
        Assert.Equal(new Guid("f0000000-0000-4000-8000-000000000003"), stored.WebId);
        // A farm-scope constant keeps no site id.
        Assert.Equal(Guid.Empty, storedFarm.SiteId);
        Assert.Equal(new[] { WorkflowConstantScope.Web, WorkflowConstantScope.Farm }, new[] { added.Scope, farm.Scope });
        // The returned copy is masked like an export.
        Assert.NotEqual("s3cret", added.Value);
        Assert.Equal(NintexWorkflowPermissionType.Everyone, farm.PermissionType);
        Assert.Empty(storedFarm.UsageSecurity);
    }

    [Fact]
    public void AddNintexConstantGivesSpecificUsersRightsOnceEach()
    {
        var constant = new NintexConstant
        {
            Title = "Approvers", Value = "3", Type = NintexWorkflowConstantType.Number, Scope = WorkflowConstantScope.SiteCollection, PermissionType = NintexWorkflowPermissionType.SpecificUsers,
            UsageSecurity = new[] { Principal("dev\\alice", SPPrincipalType.User), Principal("DEV\\bob", SPPrincipalType.User), Principal("DEV\\Sales", SPPrincipalType.SecurityGroup), Principal("Owners", SPPrincipalType.SharePointGroup), Principal("dev\\BOB", SPPrincipalType.User) }
        };
        var added = TestFarm.Open("nintex", "/sub").AddNintexConstant(constant);
        Assert.Equal(NintexWorkflowPermissionType.SpecificUsers, added.PermissionType);
        // Logins compare without regard to case, so dev\BOB repeats DEV\bob and is dropped. Names
        // come back as the farm knows them, so dev\alice returns as DEV\ALICE.
        Assert.Equal(new[] { "DEV\\ALICE", "DEV\\bob", "DEV\\Sales", "Owners" }, added.UsageSecurity.Select(p => p.LoginName));
        Assert.Equal(new[] { SPPrincipalType.User, SPPrincipalType.User, SPPrincipalType.SecurityGroup, SPPrincipalType.SharePointGroup }, added.UsageSecurity.Select(p => p.PrincipalType).ToArray());
        var stored = WorkflowConstant.Retrieve(added.Id);
        Assert.True(stored.IsSiteCollection);
        // Site collection scope stores the site id of the "/sub" web's site collection.
        Assert.Equal(new Guid("e0000000-0000-4000-8000-000000000001"), stored.SiteId);
    }

    private static PrincipalInformation Principal(string login, SPPrincipalType type)
    {
        return new PrincipalInformation { LoginName = login, DisplayName = login, PrincipalType = type };
    }

    [Fact]
    public void ImportNintexWorkflowExecutionHistoryRefusesDtd()
    {
        // Even an empty internal DTD is refused.
        Assert.Throws<XmlException>(() => TestFarm.Open("nintex").ImportNintexWorkflowExecutionHistory("<!DOCTYPE WorkflowHistory []><WorkflowHistory/>"));
    }
}
