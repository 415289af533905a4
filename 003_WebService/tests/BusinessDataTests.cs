using System;
using System.Linq;
using Microsoft.Office.Server.ApplicationRegistry.Infrastructure;
using Pelmetro.WebService.Entities;
using Xunit;
using static ModerationTests;

public class BusinessDataTests
{
    /// <summary>
    /// The encoded identity of an entity instance with a single key.
    /// </summary>
    private static string Id(object key) => EntityInstanceIdEncoder.EncodeEntityInstanceId(new[] { key });

    /// <summary>
    /// Arguments come in pairs, e.g. ("Customer", id) gives one update for the Customer field.
    /// </summary>
    private static BusinessDataFieldUpdate[] Updates(params string[] fieldAndIds) => Enumerable.Range(0, fieldAndIds.Length / 2).Select(i => new BusinessDataFieldUpdate { FieldName = fieldAndIds[2 * i], NewId = fieldAndIds[2 * i + 1] }).ToArray();

    [Fact]
    public void UpdateListItemBusinessDataFieldSetsValueIdAndSecondaryFieldInOneSave()
    {
        TestFarm.Open("updates").UpdateListItemBusinessDataField(Tasks, 1, Updates("Customer", Id(3)));
        var item = Item(Tasks);
        Assert.Equal("Contoso West", item["Customer"]);
        Assert.Equal(Id(3), item["CustomerId"]);
        Assert.Equal("Lyon", item["City"]);
        // A single version shows that the value, its id and City were saved in one update.
        Assert.Equal(1, item.Versions.Count);
    }

    [Fact]
    public void UpdateFileBusinessDataFieldKeepsFileVersion()
    {
        TestFarm.Open("updates").UpdateFileBusinessDataField("Docs/a.txt", Updates("Customer", Id(2)));
        var item = Item(Docs);
        Assert.Equal("Fabrikam", item["Customer"]);
        Assert.Equal(Id(2), item["CustomerId"]);
        // The version string stays 1.1, so no new file version was made.
        Assert.Equal("1.1", item["_UIVersionString"]);
    }

    [Fact]
    public void UpdateListItemBusinessDataFieldWithEmptyIdClearsShownValues()
    {
        TestFarm.Open("updates").UpdateListItemBusinessDataField(Tasks, 1, Updates("Customer", ""));
        var item = Item(Tasks);
        Assert.Null(item["Customer"]);
        // An empty id is stored as "", while the shown values become null.
        Assert.Equal("", item["CustomerId"]);
        Assert.Null(item["City"]);
    }

    [Fact]
    public void UpdateListItemBusinessDataFieldRefusesUnknownFieldSystemOrEntityAndSavesNothing()
    {
        var service = TestFarm.Open("updates");
        // The first update is valid, but the second names a missing field, so the whole call is
        // refused.
        Assert.Throws<ArgumentException>(() => service.UpdateListItemBusinessDataField(Tasks, 1, Updates("Customer", Id(2), "Missing", Id(2))));
        Assert.Equal("System instance not found", Assert.Throws<ArgumentException>(() => service.UpdateListItemBusinessDataField(Tasks, 1, Updates("Erp", Id(2)))).Message);
        Assert.Equal("Entity not found", Assert.Throws<ArgumentException>(() => service.UpdateListItemBusinessDataField(Tasks, 1, Updates("Vendor", Id(2)))).Message);
        // The Customer value is unchanged, so nothing from the refused calls was saved.
        Assert.Equal("Contoso", Item(Tasks)["Customer"]);
    }

    [Fact]
    public void SearchEntitiesGivesFinderColumnsAndWildcardMatchesUpToMax()
    {
        var result = TestFarm.Open("updates").SearchEntities("Crm", "Customer", "Name", "contoso", 2);
        Assert.Equal(new[] { "Id", "Name", "City", "Zip" }, result.Columns.Select(c => c.Name));
        Assert.Equal(new[] { "Id", "Name", "Ville", "Zip" }, result.Columns.Select(c => c.DisplayName));
        Assert.Equal(new[] { false, true, true, false }, result.Columns.Select(c => c.ShowInPicker));
        // "contoso" matches Contoso and Contoso West. With a maximum of 2, exactly those two come
        // back.
        Assert.Equal(new[] { Id(1), Id(3) }, result.Results.Select(r => r.Id));
        Assert.Equal(new[] { "Contoso", "Contoso West" }, result.Results.Select(r => r.DisplayName));
        // Values are strings in column order, and the empty Zip comes back as "".
        Assert.Equal(new[] { "3", "Contoso West", "Lyon", "" }, result.Results[1].Values);
    }

    [Fact]
    public void SearchEntitiesPutsTextInStringEqualsFilterOnly()
    {
        var result = TestFarm.Open("updates").SearchEntities("Crm", "Country", "Code", "FR", 10);
        // Only the exact code comes back.
        Assert.Equal(new[] { "FR" }, result.Results.Select(r => r.DisplayName));
    }

    [Fact]
    public void SearchEntitiesRefusesUnknownSystemOrEntityAndEntityWithoutFinder()
    {
        var service = TestFarm.Open("updates");
        Assert.Equal("System instance not found", Assert.Throws<ArgumentException>(() => service.SearchEntities("Erp", "Customer", "Name", "", 1)).Message);
        Assert.Equal("Entity not found", Assert.Throws<ArgumentException>(() => service.SearchEntities("Crm", "Vendor", "Name", "", 1)).Message);
        Assert.Equal("Entity has no finder", Assert.Throws<ArgumentException>(() => service.SearchEntities("Crm", "Tag", "Code", "", 1)).Message);
    }
}
