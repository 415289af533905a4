using System;
using Microsoft.SharePoint;
using Xunit;

public class ModerationTests
{
    internal static readonly Guid Tasks = new Guid("d0000000-0000-4000-8000-000000000001"), Docs = new Guid("d0000000-0000-4000-8000-000000000002");

    internal static SPListItem Item(Guid list) => SPContext.Current.Web.Lists.GetList(list, false).GetItemById(1);

    [Fact]
    public void SetItemModerationStatusKeepsEditorAndModified()
    {
        TestFarm.Open("updates").SetItemModerationStatus(Tasks, 1, SPModerationStatusType.Approved, "ok", true);
        var item = Item(Tasks);
        Assert.Equal(SPModerationStatusType.Approved, item.ModerationInformation.Status);
        Assert.Equal("ok", item.ModerationInformation.Comment);
        Assert.Equal("2;#Ben", item["Editor"]);
        Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), item["Modified"]);
    }

    [Fact]
    public void SetFileModerationStatusSetsPendingAndKeepsEditorAndModified()
    {
        TestFarm.Open("updates").SetFileModerationStatus("Docs/a.txt", SPModerationStatusType.Pending, "wait", true);
        var item = Item(Docs);
        Assert.Equal(SPModerationStatusType.Pending, item.ModerationInformation.Status);
        Assert.Equal("wait", item.ModerationInformation.Comment);
        Assert.Equal("2;#Ben", item["Editor"]);
        Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), item["Modified"]);
    }

    [Fact]
    public void SetFileModerationStatusWithoutKeepingMakesCurrentUserEditor()
    {
        TestFarm.Open("updates").SetFileModerationStatus("Docs/a.txt", SPModerationStatusType.Approved, "", false);
        var item = Item(Docs);
        Assert.Equal(SPModerationStatusType.Approved, item.ModerationInformation.Status);
        Assert.EndsWith(";#DEV\\admin", (string)item["Editor"]);
    }

    [Fact]
    public void SetItemModerationStatusRefusesListWithoutModeration()
    {
        Assert.Throws<InvalidOperationException>(() => TestFarm.Open("updates").SetItemModerationStatus(new Guid("d0000000-0000-4000-8000-000000000003"), 1, SPModerationStatusType.Approved, "", true));
    }
}
