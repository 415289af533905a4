// Stands in for SharePoint's workflow associations (Microsoft.SharePoint.Workflow). Farm file, inside <List> or <ContentType>:
//  <WorkflowAssociation Id BaseId Name Description InstantiationUrl> <AssociationData>text</AssociationData> </WorkflowAssociation>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Workflow
{
    public partial class SPWorkflowAssociation
    {
        public Guid Id { get; internal set; }
        public Guid BaseId { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string InstantiationUrl { get; set; }
        public string AssociationData { get; set; }
    }

    public partial class SPWorkflowAssociationCollection : SPBaseCollection<SPWorkflowAssociation>
    {
        readonly SPWeb web;

        internal SPWorkflowAssociationCollection(SPWeb web, IEnumerable<XElement> associations) : base(associations.Select(a => new SPWorkflowAssociation
        {
            Id = X.G(a, "Id"), BaseId = X.G(a, "BaseId"), Name = X.S(a, "Name"), Description = X.S(a, "Description") ?? "",
            InstantiationUrl = X.S(a, "InstantiationUrl"), AssociationData = a.Element("AssociationData")?.Value
        }).ToList())
        {
            this.web = web;
        }

        public SPWorkflowAssociation this[Guid id] => this.FirstOrDefault(a => a.Id == id);

        /// <summary>The associations as WorkflowTemplates xml, instantiation URLs made absolute (an association without one fails with NullReferenceException).</summary>
        public string SoapXml => new XElement("WorkflowTemplates", this.Select(a => new XElement("WorkflowTemplate",
            new XAttribute("Name", a.Name), new XAttribute("Description", a.Description),
            new XAttribute("InstantiationUrl", web.Url + "/" + a.InstantiationUrl.TrimStart('/')),
            new XElement("WorkflowTemplateIdSet", new XAttribute("TemplateId", a.Id), new XAttribute("BaseId", a.BaseId)),
            string.IsNullOrEmpty(a.AssociationData) ? null : new XElement("AssociationData", new XElement("string", a.AssociationData))))).ToString(SaveOptions.DisableFormatting);
    }
}
