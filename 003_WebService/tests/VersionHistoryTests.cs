using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Pelmetro.WebService.Entities;
using Xunit;
using static TestFarm;

public class VersionHistoryTests
{
    private static readonly Guid Tasks = new Guid("f0000000-0000-4000-8000-000000000001"), Docs = new Guid("f0000000-0000-4000-8000-000000000002");

    private static string[] Attributes(XDocument history, string name)
    {
        // One entry per Version element in document order; a missing attribute gives null.
        return history.Descendants("Version").Select(v => (string)v.Attribute(name)).ToArray();
    }

    private static string[] Values(XDocument history, string field)
    {
        // Null when a version lacks the field; a repeated field throws.
        return history.Descendants("Version").Select(v => (string)v.Descendants("FieldValue").Where(f => (string)f.Attribute("Name") == field).Select(f => f.Attribute("Value")).SingleOrDefault()).ToArray();
    }

    [Fact]
    public void GetVersionHistoryGivesListItemVersionsWithFieldValues()
    {
        var history = XDocument.Parse(TestFarm.Open("creation").GetVersionHistory(Tasks, 1));
        // List item versions come newest first.
        Assert.Equal(new[] { "2.0", "1.0" }, Attributes(history, "Number"));
        Assert.Equal(new[] { "2026-07-01T08:00:00Z", "2026-01-01T09:00:00Z" }, Attributes(history, "Created"));
        Assert.Equal(new[] { @"DEV\bob", @"DEV\alice" }, Attributes(history, "CreatedBy"));
        // VersionNo is major × 512 + minor, so 1.0 is 512 and 2.0 is 1024.
        Assert.Equal(new[] { "Lists/Tasks/DispForm.aspx?ID=1&VersionNo=1024", "Lists/Tasks/DispForm.aspx?ID=1&VersionNo=512" }, Attributes(history, "Url"));
        Assert.Equal(new[] { "Plan v2", "Plan" }, Values(history, "Title"));
    }

    // The file's earlier versions come first, then the current one.
    [Fact]
    public void GetVersionHistoryGivesDocumentVersionsWithSizeAndComment()
    {
        var history = XDocument.Parse(TestFarm.Open("creation").GetVersionHistory(Docs, 1));
        // Unlike list items, document versions run oldest first.
        Assert.Equal(new[] { "1.0", "1.1" }, Attributes(history, "Number"));
        Assert.Equal(new[] { "2026-01-03T08:00:00Z", "2026-01-04T10:15:00Z" }, Attributes(history, "Created"));
        Assert.Equal(new[] { @"DEV\alice", @"DEV\bob" }, Attributes(history, "CreatedBy"));
        Assert.Equal(new[] { "3", "10" }, Attributes(history, "Size"));
        Assert.Equal(new[] { "First", "Typo" }, Attributes(history, "Comment"));
        // Version 1.0 has no Summary field.
        Assert.Equal(new[] { null, "Fixed" }, Values(history, "Summary"));
        // Past the file's second store version, an earlier version links to its own history URL.
        history = XDocument.Parse(TestFarm.Open("creation").GetVersionHistory(Docs, 3));
        // 512 and 513 are versions 1.0 and 1.1; the current version has the plain file URL.
        Assert.Equal(new[] { "_vti_history/512/Docs/plan.txt", "_vti_history/513/Docs/plan.txt", "Docs/plan.txt" }, Attributes(history, "Url"));
    }

    [Fact]
    public void GetVersionHistoryGivesErrorTextForMissingListItemOrFile()
    {
        var service = TestFarm.Open("creation");
        // Failures come back as the exception's text rather than being thrown.
        Assert.StartsWith("Microsoft.SharePoint.SPException: List does not exist", service.GetVersionHistory(Guid.Empty, 1));
        Assert.StartsWith("System.ArgumentException: Item does not exist", service.GetVersionHistory(Tasks, 9));
        // Item 2 is the folder Archive, which has no file.
        Assert.StartsWith("System.InvalidOperationException: There's is no file associated with the list item 'Archive'", service.GetVersionHistory(Docs, 2));
    }

    // On the sample farm: Team Tasks' item 1.0 is brought to 3.0 by Bob, then its history shows that one version.
    [Fact]
    public void ContinueCreateItemAndGetVersionHistoryAnswerOverSoap()
    {
        TestFarm.WithHost(host =>
        {
            var url = host + "/team/_vti_bin/PelmetroService.asmx";
            // Metadata travels as one XML string; Author and Editor 2 is Bob.
            var metadata = "<Item Author='2' Editor='2' Created='2026-03-01T08:00:00Z' Modified='2026-03-02T08:00:00Z' IsCurrentVersion='true' ListId='33333333-0000-4000-8000-000000000005' "
                + "AbsoluteUrl='http://localhost/team/Lists/TeamTasks/1_.000' Version='3.0' ListItemId='1' IsFolder='false' ModerationComments='' ModerationStatus='' CheckInComment=''/>";
            var result = Soap(url, "ContinueCreateItem", new XElement(XName.Get("metadata", Service), metadata));
            Assert.Equal(new[] { "1", "3.0", "Lists/TeamTasks/1_.000" }, new[] { "Id", "Version", "UrlRelativeToWeb" }.Select(n => (string)result.Element(XName.Get(n, Service))));
            // IsCompleted is left out of the reply, yet CreateItemResult reads back as completed,
            // so its unwritten value must be true.
            Assert.Null(result.Element(XName.Get("IsCompleted", Service)));
            Assert.True(((CreateItemResult)new XmlSerializer(typeof(CreateItemResult), new XmlRootAttribute("ContinueCreateItemResult") { Namespace = Service }).Deserialize(result.CreateReader())).IsCompleted);
            var history = XDocument.Parse((string)Soap(url, "GetVersionHistory", new XElement(XName.Get("listId", Service), "33333333-0000-4000-8000-000000000005"), new XElement(XName.Get("itemId", Service), 1)));
            // Only the one version 3.0 is listed, created at the item's Modified time by its
            // editor.
            Assert.Equal(new[] { "3.0", "2026-03-02T08:00:00Z", @"DEV\bob" }, new[] { "Number", "Created", "CreatedBy" }.Select(n => Attributes(history, n).Single()));
        });
    }
}
