using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Pelmetro.WebService.Connector;
using Pelmetro.WebService.Entities;
using Xunit;

public class CreateItemTests
{
    /// <summary>
    /// The connector takes list ids as text.
    /// </summary>
    private const string Tasks = "f0000000-0000-4000-8000-000000000001", Docs = "f0000000-0000-4000-8000-000000000002";

    // Mono's serializers read their settings from web.config while a request is current, which fails without a host.
    static CreateItemTests()
    {
        var context = HttpContext.Current;
        HttpContext.Current = null;
        // Deserializing once while no request is current prepares the serializer. The context is
        // then put back.
        new XmlSerializer(typeof(ItemPermissions)).Deserialize(new StringReader("<ItemPermissions/>"));
        HttpContext.Current = context;
    }

    // The metadata that CreateItemService parses: item attributes, Properties/Property, Attachments/Attachment, ItemPermissions.
    private static XmlDocument Metadata(string listId, string url, string version, string attributes = "", string properties = "", string rest = "")
    {
        var xml = new XmlDocument();
        xml.LoadXml("<Item Author='2' Editor='2' Created='2026-03-01T08:00:00Z' Modified='2026-03-02T08:00:00Z' IsCurrentVersion='true' ListId='" + listId
            + "' AbsoluteUrl='http://portal/" + url + "' Version='" + version + "' ListItemId='' IsFolder='false' ModerationComments='ok' ModerationStatus='0' CheckInComment='Imported'>"
            + "<Properties>" + properties + "</Properties>" + rest + "</Item>");
        var more = new XmlDocument();
        // Extra attributes are parsed on a throwaway element and then set on Item, replacing
        // same-named ones such as the empty ListItemId.
        more.LoadXml("<a " + attributes + "/>");
        foreach (XmlAttribute attribute in more.DocumentElement.Attributes)
            xml.DocumentElement.SetAttribute(attribute.Name, attribute.Value);
        return xml;
    }

    private static CreateItemResult Create(XmlDocument metadata, string content)
    {
        TestFarm.Open("creation");
        // Trickle makes the connector loop until each attachment is read in full.
        return new PelmetroServiceConnector().CreateItem(metadata, new Trickle(Encoding.UTF8.GetBytes(content)));
    }

    // Answers each read with one byte at most, as a network stream may.
    private sealed class Trickle : MemoryStream
    {
        public Trickle(byte[] buffer) : base(buffer) { }
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
    }

    private static SPListItem Item(string listId, int id)
    {
        return SPContext.Current.Web.Lists[new Guid(listId)].GetItemById(id);
    }

    [Fact]
    public void CreateItemMakesListItemWithAttachmentsVersionModerationAndPermissions()
    {
        var result = Create(Metadata(Tasks, "Lists/Tasks/x", "3.0", "", "<Property Name='Title' Value='New'/><Property Name='DueDate' Value='2026-03-05T12:00:00Z'/>"
            + "<Property Name='Comments' Value='Appended'/><Property Name='Parent' Value='-2;#New'/><Property Name='Link' Value='http://portal/Lists/Tasks/Attachments/7/a.txt'/>",
            "<Attachments><Attachment Name='a.txt' Length='2'/><Attachment Name='b.txt' Length='3'/></Attachments><ItemPermissions><HasUniquePermissions xmlns='http://www.vendor.example/WebService/Version/1.0'>true</HasUniquePermissions>"
            + "<Permissions xmlns='http://www.vendor.example/WebService/Version/1.0'><PermissionInformation><Principal><Id>2</Id><PrincipalType>User</PrincipalType></Principal>"
            + "<Roles><RoleInformation><Id>1073741826</Id></RoleInformation></Roles></PermissionInformation></Permissions></ItemPermissions>"), "a1b22");
        Assert.Equal(new object[] { 3, "3.0", "Lists/Tasks/3_.000", true }, new object[] { result.Id, result.Version, result.UrlRelativeToWeb, result.IsCompleted });
        var item = Item(Tasks, 3);
        Assert.Equal("3.0", Assert.Single(item.Versions).VersionLabel);
        // Created at 08:00Z reads back as 09:00, one hour ahead. Parent -2;#New and Link's
        // Attachments/7 are both rewritten to the new id 3.
        Assert.Equal(new object[] { "New", new DateTime(2026, 3, 5, 13, 0, 0), "3;#New", "http://portal/Lists/Tasks/Attachments/3/a.txt", "Appended", "2;#Bob", "2;#Bob", new DateTime(2026, 3, 1, 9, 0, 0), new DateTime(2026, 3, 2, 9, 0, 0), 0, "ok" },
            new[] { "Title", "DueDate", "Parent", "Link", "Comments", "Author", "Editor", "Created", "Modified", "_ModerationStatus", "_ModerationComments" }.Select(n => item[n]));
        Assert.Equal(new[] { "a.txt", "b.txt" }, item.Attachments.Cast<string>());
        Assert.Equal(@"DEV\bob", Assert.Single(new PelmetroServiceConnector().GetItemPermissions(Tasks, 3).Permissions).Principal.LoginName);
    }

    [Fact]
    public void CreateItemReusesExistingItemAndReplacesItsAttachments()
    {
        var result = Create(Metadata(Tasks, "Lists/Tasks/1_.000", "3.0", "ListItemId='1'", "<Property Name='Title' Value='Again'/>", "<Attachments><Attachment Name='c.txt' Length='1'/></Attachments>"), "c");
        Assert.Equal(new object[] { 1, "3.0" }, new object[] { result.Id, result.Version });
        Assert.Equal(new object[] { "Again", "c.txt" }, new[] { Item(Tasks, 1).Title, Item(Tasks, 1).Attachments.Cast<string>().Single() });
        // The list still holds two items, so the existing item was reused rather than added.
        Assert.Equal(2, SPContext.Current.Web.Lists[new Guid(Tasks)].ItemCount);
    }

    [Fact]
    public void CreateItemMakesFolderAndKeepsAllDayEventDates()
    {
        var result = Create(Metadata(Tasks, "Lists/Tasks/Archive/Sub", "1.0", "IsFolder='true'", "<Property Name='fAllDayEvent' Value='1'/><Property Name='EventDate' Value='2026-03-05T00:00:00Z'/>"), "");
        var item = Item(Tasks, result.Id);
        // An all-day EventDate keeps its midnight, with no time-zone shift.
        Assert.Equal(new object[] { "Lists/Tasks/Archive/Sub", SPFileSystemObjectType.Folder, new DateTime(2026, 3, 5) }, new object[] { result.UrlRelativeToWeb, item.FileSystemObjectType, item["EventDate"] });
    }

    [Fact]
    public void CreateItemRefusesStreamShorterThanAttachments()
    {
        // The attachments claim 9 bytes, but the stream holds 5.
        Assert.Throws<InvalidOperationException>(() => Create(Metadata(Tasks, "Lists/Tasks/x", "1.0", "", "", "<Attachments><Attachment Name='a.txt' Length='9'/></Attachments>"), "short"));
    }

    [Fact]
    public void ContinueCreateItemFinishesItemAndDocumentPastPendingVersionLimit()
    {
        // Before continuation, the item stops at 101.0 and the document at 100.0.
        foreach (var c in new[] { new[] { Tasks, "Lists/Tasks/x", "101.0" }, new[] { Docs, "Docs/new.txt", "100.0" } })
        {
            var first = Create(Metadata(c[0], c[1], "102.0", "SupportItemCreationContinuation='true'"), "");
            Assert.False(first.IsCompleted);
            Assert.Equal(c[2], first.Version);
            Assert.Equal(c[2], Item(c[0], first.Id).Versions[0].VersionLabel);
            var last = new PelmetroServiceConnector().ContinueCreateItem(Metadata(c[0], c[1], "102.0", "ListItemId='" + first.Id + "'"));
            Assert.Equal(new object[] { first.Id, "102.0", true }, new object[] { last.Id, last.Version, last.IsCompleted });
            // After continuation, only the final version remains.
            Assert.Equal("102.0", Item(c[0], first.Id).Versions.Cast<SPListItemVersion>().Single().VersionLabel);
        }
    }

    [Fact]
    public void CreateItemAddsDocumentApprovedAtMajorVersion()
    {
        var result = Create(Metadata(Docs, "Docs/new.txt", "2.0", "", "<Property Name='Title' Value='New'/>"), "hello");
        var file = Item(Docs, result.Id).File;
        // Version count 0 means the file has no history beside its current 2.0. A moderation
        // status of 0 is what the metadata sent.
        Assert.Equal(new object[] { "Docs/new.txt", "2.0", "hello", "Imported", 0, "New", "2;#Bob", 0 },
            new object[] { result.UrlRelativeToWeb, result.Version, Encoding.UTF8.GetString(file.OpenBinary()), file.CheckInComment, file.Versions.Count, file.Item.Title, file.Item["Author"], file.Item["_ModerationStatus"] });
    }

    // The check-in comment goes on the last minor check-in, as it goes on the last major one.
    [Fact]
    public void CreateItemOverwritesDocumentAsMinorVersionWithCheckInComment()
    {
        var result = Create(Metadata(Docs, "Docs/report.txt", "1.3", "", "<Property Name='Summary' Value='New'/>"), "hello");
        var file = Item(Docs, 1).File;
        Assert.Equal(new object[] { 1, "1.3", "hello", "Imported", "New" }, new object[] { result.Id, result.Version, Encoding.UTF8.GetString(file.OpenBinary()), file.CheckInComment, file.Item["Summary"] });
        // Earlier versions 1.0 and 1.1 stay in history, and 1.3 is current.
        Assert.Equal(new[] { "1.0", "1.1" }, file.Versions.Cast<SPFileVersion>().Select(v => v.VersionLabel));
        Assert.Equal("Fixed", file.Item.Versions.GetVersionFromLabel("1.1")["Summary"]);
    }

    [Fact]
    public void CreateItemGivesMappedPropertiesAtUploadWithValidationMetaInfo()
    {
        var result = Create(Metadata(Docs, "Docs/new.txt", "0.1", "IncludeValidationMetaInfo='true'", "<Property Name='Title' Value='New'/><Property Name='Summary' Value='Sum'/>"), "hello");
        var file = Item(Docs, result.Id).File;
        // The mapped Title is also found as the file property vti_title.
        Assert.Equal(new object[] { "0.1", "Imported", "New", "Sum" }, new[] { result.Version, file.CheckInComment, file.Properties["vti_title"], file.Properties["Summary"] });
    }
}
