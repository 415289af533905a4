using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Pelmetro.WebService.Connector;
using Pelmetro.WebService.Entities;
using Xunit;

public class PermissionTests
{
    private static readonly Guid Tasks = new Guid("37000000-0000-4000-8000-000000000001");

    /// <summary>
    /// One line per permission set: the unique flag, then principals ordered by id as
    /// login/type=roles. Nothing after "=" means no roles are left.
    /// </summary>
    private static string Describe(ItemPermissions permissions)
    {
        return permissions.HasUniquePermissions + ": " + string.Join(", ", permissions.Permissions.OrderBy(p => p.Principal.Id)
            .Select(p => p.Principal.LoginName + "/" + p.Principal.PrincipalType + "=" + string.Join(";", p.Roles.Select(r => r.Name))));
    }

    private static PermissionInformation Wanted(int id, SPPrincipalType type, params int[] roles)
    {
        // Only ids are sent; the names shown in results come from the farm.
        return new PermissionInformation { Principal = new PrincipalInformation { Id = id, PrincipalType = type }, Roles = roles.Select(r => new RoleInformation { Id = r }).ToArray() };
    }

    [Fact]
    public void GetItemPermissionsGivesUniquePrincipalsWithoutLimitedAccess()
    {
        // Item 2 has unique permissions. Limited Access is left out, so sales stays listed with no
        // roles.
        Assert.Equal(@"True: DEV\bob/User=Read, DEV\sales/SecurityGroup=", Describe(TestFarm.Open("permissions").GetItemPermissions(Tasks, 2)));
    }

    [Fact]
    public void GetFilePermissionsReadsFileOrFolder()
    {
        var service = TestFarm.Open("permissions");
        Assert.Equal(@"False: DEV\bob/User=Contribute, DEV\sales/SecurityGroup=Read, Owners/SharePointGroup=Full Control", Describe(service.GetFilePermissions("Docs/a.txt")));
        // The folder has its own permissions, and the file inside it inherits them.
        Assert.Equal("True: Owners/SharePointGroup=Full Control", Describe(service.GetFilePermissions("Docs/Old")));
        Assert.Equal("False: Owners/SharePointGroup=Full Control", Describe(service.GetFilePermissions("Docs/Old/b.txt")));
    }

    [Fact]
    public void PermissionsRefuseMissingFileAndMalformedListId()
    {
        Assert.Throws<ArgumentException>(() => TestFarm.Open("permissions").GetFilePermissions("Docs/missing.txt"));
        // The connector takes the list id as a string and parses it as a Guid.
        Assert.Throws<FormatException>(() => new PelmetroServiceConnector().GetItemPermissions("Tasks", 2));
    }

    // Copied from the web: Owners kept, bob's Contribute becomes Read, sales dropped, alice added, Visitors without roles not added.
    [Fact]
    public void SetItemPermissionsBreaksInheritanceAndReconcilesCopy()
    {
        var service = TestFarm.Open("permissions");
        // Role 5 is Full Control, 2 is Read and 3 is Contribute, as the expected result shows;
        // Visitors (11) gets none.
        service.SetItemPermissions(Tasks, 1, new ItemPermissions { HasUniquePermissions = true, Permissions = new[]
        {
            Wanted(10, SPPrincipalType.SharePointGroup, 5), Wanted(2, SPPrincipalType.User, 2), Wanted(1, SPPrincipalType.User, 3), Wanted(11, SPPrincipalType.SharePointGroup)
        } });
        Assert.Equal(@"True: DEV\alice/User=Contribute, DEV\bob/User=Read, Owners/SharePointGroup=Full Control", Describe(service.GetItemPermissions(Tasks, 1)));
        // Breaking the item's inheritance leaves the library's own entries unchanged.
        Assert.Contains(@"DEV\bob/User=Contribute", Describe(service.GetFilePermissions("Docs/a.txt")));
    }

    [Fact]
    public void SetFilePermissionsToInheritRestoresInheritance()
    {
        var service = TestFarm.Open("permissions");
        // Leaving HasUniquePermissions false asks for inheritance back. The folder then matches
        // a.txt, which inherits from the library.
        service.SetFilePermissions("Docs/Old", new ItemPermissions { Permissions = new PermissionInformation[0] });
        Assert.Equal(Describe(service.GetFilePermissions("Docs/a.txt")), Describe(service.GetFilePermissions("Docs/Old")));
    }

    [Fact]
    public void CreateWikiPageAddsPageInItsFolder()
    {
        TestFarm.Open("permissions").CreateWikiPage("Pages/Home.aspx");
        var file = SPContext.Current.Web.GetFile("Pages/Home.aspx");
        Assert.True(file.Exists);
        Assert.Equal("0x010108", file.Item["ContentTypeId"]);
    }

    [Fact]
    public void CreateWikiPageRefusesUrlWithoutSlashOrFolder()
    {
        var service = TestFarm.Open("permissions");
        Assert.Throws<ArgumentException>(() => service.CreateWikiPage("Home.aspx"));
        // A missing folder is refused, not created.
        Assert.Throws<ArgumentException>(() => service.CreateWikiPage("Pages/Missing/Home.aspx"));
    }
}
