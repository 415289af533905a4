using System;
using Microsoft.SharePoint;
using Xunit;

public class ModerationTests
{
    /// <summary>
    /// Lists of the "updates" farm, also used by SystemPropertiesTests.
    /// </summary>
    internal static readonly Guid Tasks = new Guid("d0000000-0000-4000-8000-000000000001"), Docs = new Guid("d0000000-0000-4000-8000-000000000002");

    /// <summary>
    /// Reads item 1 again from the current request's web, so it only works after Open.
    /// </summary>
    internal static SPListItem Item(Guid list) => SPContext.Current.Web.Lists.GetList(list, false).GetItemById(1);

    // A list item approved; a library file set Pending (first written as Denied).
    [Fact]
    public void SetItemAndFileModerationStatusKeepEditorAndModified()
    {
        var service = TestFarm.Open("updates");
        service.SetItemModerationStatus(Tasks, 1, SPModerationStatusType.Approved, "ok", true);
        service.SetFileModerationStatus("Docs/a.txt", SPModerationStatusType.Pending, "wait", true);
        Assert.Equal(new object[] { SPModerationStatusType.Approved, "ok", SPModerationStatusType.Pending, "wait" },
            new object[] { Item(Tasks).ModerationInformation.Status, Item(Tasks).ModerationInformation.Comment, Item(Docs).ModerationInformation.Status, Item(Docs).ModerationInformation.Comment });
        foreach (var item in new[] { Item(Tasks), Item(Docs) })
        {
            // Both items keep Ben, user 2, as editor and keep the modified time from the farm
            // file, neither of which is the caller's.
            Assert.Equal("2;#Ben", item["Editor"]);
            Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), item["Modified"]);
        }
    }

    [Fact]
    public void SetFileModerationStatusWithoutKeepingMakesCurrentUserEditor()
    {
        TestFarm.Open("updates").SetFileModerationStatus("Docs/a.txt", SPModerationStatusType.Approved, "", false);
        var item = Item(Docs);
        Assert.Equal(SPModerationStatusType.Approved, item.ModerationInformation.Status);
        // Only the login after ";#" is checked; the current user is DEV\admin.
        Assert.EndsWith(";#DEV\\admin", (string)item["Editor"]);
    }

    [Fact]
    public void SetItemModerationStatusRefusesListWithoutModeration()
    {
        // List ...0003 has moderation off, so setting a status is refused.
        Assert.Throws<InvalidOperationException>(() => TestFarm.Open("updates").SetItemModerationStatus(new Guid("d0000000-0000-4000-8000-000000000003"), 1, SPModerationStatusType.Approved, "", true));
    }
}
