using System;
using Microsoft.Office.RecordsManagement.RecordsRepository;
using Microsoft.SharePoint;
using Xunit;

public class RecordTests
{
    private static SPListItem Declare(string webUrl, string listId)
    {
        TestFarm.Open("permissions", webUrl).DeclareItemAsRecord(new Guid(listId), 1, new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc));
        var item = SPContext.Current.Web.Lists[new Guid(listId)].GetItemById(1);
        Assert.True(Records.IsRecord(item));
        Assert.Equal(1, item.Versions.Count);
        return item;
    }

    // The user's Paris time; edit and delete both blocked.
    [Fact]
    public void DeclareItemAsRecordStoresUserLocalDateAndLocks()
    {
        var item = Declare("/", "37000000-0000-4000-8000-000000000001");
        Assert.Equal(new DateTime(2026, 1, 15, 13, 0, 0), item["_vti_ItemDeclaredRecord"]);
        Assert.Equal("lockoverlay.png", item.IconOverlay);
    }

    // A user without settings takes the web's Toronto time; edit blocked alone leaves the overlay.
    [Fact]
    public void DeclareItemAsRecordFallsBackToWebTimeWithoutLockWhenOnlyEditBlocked()
    {
        var item = Declare("/sites/edit", "37000000-0000-4000-8000-000000000004");
        Assert.Equal(new DateTime(2026, 1, 15, 7, 0, 0), item["_vti_ItemDeclaredRecord"]);
        Assert.Null(item.IconOverlay);
    }
}
