using System;
using Microsoft.SharePoint;
using Xunit;
using static ModerationTests;

public class SystemPropertiesTests
{
    [Fact]
    public void UpdateFileSystemPropertiesSetsUsersAndUtcTimesInWebZone()
    {
        TestFarm.Open("updates").UpdateFileSystemProperties("Docs/a.txt", 2, new DateTime(2026, 3, 1, 12, 0, 0), 1, new DateTime(2026, 7, 1, 12, 0, 0));
        var item = Item(Docs);
        Assert.Equal("2;#Ben", item["Author"]);
        Assert.Equal("1;#Ann", item["Editor"]);
        // Given times are UTC and are stored in the web's zone. It is five hours behind in March
        // and four in July, so 12:00 becomes 07:00 and 08:00.
        Assert.Equal(new DateTime(2026, 3, 1, 7, 0, 0), item["Created"]);
        Assert.Equal(new DateTime(2026, 7, 1, 8, 0, 0), item["Modified"]);
    }

    [Fact]
    public void UpdateFileSystemPropertiesClampsDatesAndLeavesNullsAlone()
    {
        TestFarm.Open("updates").UpdateFileSystemProperties("Docs/a.txt", null, new DateTime(1850, 1, 1), null, new DateTime(9500, 1, 1));
        var item = Item(Docs);
        Assert.Equal("1;#Ann", item["Author"]);
        Assert.Equal("2;#Ben", item["Editor"]);
        // Out-of-range dates are stored at the bounds, 1900-01-01 and 8900-12-31 23:59:59. Null
        // user ids leave Ann and Ben in place.
        Assert.Equal(new DateTime(1900, 1, 1), item["Created"]);
        Assert.Equal(new DateTime(8900, 12, 31, 23, 59, 59), item["Modified"]);
    }

    // A save that keeps failing (a folder named like the file already there) is not reported as done.
    [Fact]
    public void SetUserAndDatesRethrowsWhenSaveKeepsFailing()
    {
        TestFarm.Open("updates");
        // A folder named a.txt beside the file makes every save fail.
        var folder = SPContext.Current.Web.Lists[Docs].Items.Add("Docs", SPFileSystemObjectType.Folder, "a.txt");
        Assert.Throws<SPException>(() => ListItemUpdater.SetUserAndDates(folder, 1, null, 1, null));
    }

    [Fact]
    public void UpdateListItemSystemPropertiesKeepsAppendOnlyText()
    {
        TestFarm.Open("updates").UpdateListItemSystemProperties(Tasks, 1, 2, null, 1, new DateTime(2026, 1, 5, 15, 0, 0));
        var item = Item(Tasks);
        // The append-only Notes text survives the system update.
        Assert.Equal("Keep me", item["Notes"]);
        Assert.Equal("2;#Ben", item["Author"]);
        // A null created date keeps the stored one; 15:00 UTC in January is stored as 10:00.
        Assert.Equal(new DateTime(2026, 1, 1, 9, 0, 0), item["Created"]);
        Assert.Equal("1;#Ann", item["Editor"]);
        Assert.Equal(new DateTime(2026, 1, 5, 10, 0, 0), item["Modified"]);
    }
}
