using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class WorkflowTests
{
    private static readonly Guid Requests = new Guid("30000000-0000-4000-8000-000000000001");
    private static readonly Guid WebFlow = new Guid("10000000-0000-4000-8000-000000000001");
    private static readonly Guid ListFlow = new Guid("10000000-0000-4000-8000-000000000002");

    [Fact]
    public void GetListWorkflowAssociationsGivesSoapXml()
    {
        // Requests is the list whose association XML comes back as a single WorkflowTemplate with
        // an InstantiationUrl, a TemplateId and AssociationData.
        var template = XElement.Parse(TestFarm.Open("workflows").GetListWorkflowAssociations(Requests)).Elements("WorkflowTemplate").Single();
        Assert.Equal("http://localhost/_layouts/IniWrkflIP.aspx", (string)template.Attribute("InstantiationUrl"));
        Assert.Equal("10000000-0000-4000-8000-000000000003", (string)template.Element("WorkflowTemplateIdSet").Attribute("TemplateId"));
        Assert.Equal("<Data/>", (string)template.Element("AssociationData").Element("string"));
    }

    [Fact]
    public void GetListWorkflowAssociationsBuildsXmlWhenSoapXmlFails()
    {
        // The test name says the SOAP XML fails for this second list, so the XML is built:
        // templates come in list order, and an attribute or element is left out when it has no
        // value.
        var xml = TestFarm.Open("workflows").GetListWorkflowAssociations(new Guid("30000000-0000-4000-8000-000000000002"));
        var templates = XElement.Parse(xml).Elements("WorkflowTemplate").ToList();
        Assert.Equal(new[] { "Publish", "Archive" }, templates.Select(t => (string)t.Attribute("Name")));
        Assert.Null(templates[0].Attribute("InstantiationUrl"));
        Assert.Equal("20000000-0000-4000-8000-000000000004", (string)templates[0].Element("WorkflowTemplateIdSet").Attribute("BaseId"));
        Assert.Equal("<Data/>", (string)templates[0].Element("AssociationData").Element("string"));
        Assert.Equal("_layouts/Archive.aspx", (string)templates[1].Attribute("InstantiationUrl"));
        Assert.Null(templates[1].Element("AssociationData"));
    }

    [Fact]
    public void GetContentTypeWorkflowAssociationDataReadsWebOrListContentType()
    {
        var service = TestFarm.Open("workflows");
        // A null list id and Guid.Empty both read the web's content type.
        Assert.Equal("web data", service.GetContentTypeWorkflowAssociationData(WebFlow, "0x0100AA", null));
        Assert.Equal("web data", service.GetContentTypeWorkflowAssociationData(WebFlow, "0x0100AA", Guid.Empty));
        Assert.Equal("list data", service.GetContentTypeWorkflowAssociationData(ListFlow, "0x0100AA01", Requests));
    }

    [Fact]
    public void GetContentTypeWorkflowAssociationDataRefusesMissingListContentTypeOrAssociation()
    {
        var service = TestFarm.Open("workflows");
        var list = Guid.NewGuid();
        // An unknown list id fails, and the message names that list.
        Assert.Contains(list.ToString(), Assert.Throws<KeyNotFoundException>(() => service.GetContentTypeWorkflowAssociationData(ListFlow, "0x0100AA01", list)).Message);
        // With no list given, the list-only content type id is looked up in the web, and the
        // message quotes the id.
        Assert.Contains("'0x0100AA01'", Assert.Throws<KeyNotFoundException>(() => service.GetContentTypeWorkflowAssociationData(ListFlow, "0x0100AA01", null)).Message);
        // The web content type exists but has no ListFlow association, so the message names the
        // workflow id.
        Assert.Contains(ListFlow.ToString(), Assert.Throws<KeyNotFoundException>(() => service.GetContentTypeWorkflowAssociationData(ListFlow, "0x0100AA", null)).Message);
    }
}
