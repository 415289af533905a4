// Stands in for Nintex Workflow's workflow constants (Nintex.Workflow: WorkflowConstant, WorkflowConstantCollection,
// WorkflowConstantSecurity and its collection). Constants of the farm, a site collection or a web live in memory in
// the farm file's <Nintex> section (SPFarm.Local.Source):
//   <Constant Id="1" Title=".." Description=".." Value=".." Type="String" Sensitive="false" AdminOnly="false"
//             SiteId="(site collection; none for the farm)" WebId="(web; none above it)"> <User Name=".." IsDomainGroup="false" IsSPGroup="false"/>
// Values are kept plain; EncryptValueField and DecryptValueField use AES with the stand-in's own key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Nintex.Workflow
{
    public class WorkflowConstant
    {
        public enum WorkflowConstantType { Number, String, Date, Credential, SecureString }

        internal static readonly object Sync = new object();
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Nintex.Workflow stand-in constant key"));

        public WorkflowConstant(string title, string description, string value, bool sensitive, Guid siteId, Guid webId, WorkflowConstantType type, bool adminOnly)
        {
            Title = title;
            Description = description;
            Value = value;
            Sensitive = sensitive;
            SiteId = siteId;
            WebId = webId;
            Type = type;
            AdminOnly = adminOnly;
            UsageSecurity = new WorkflowConstantSecurityCollection(this);
        }

        private WorkflowConstant(XElement e)
            : this((string)e.Attribute("Title"), (string)e.Attribute("Description"), (string)e.Attribute("Value"), (bool?)e.Attribute("Sensitive") ?? false,
                (Guid?)e.Attribute("SiteId") ?? Guid.Empty, (Guid?)e.Attribute("WebId") ?? Guid.Empty,
                (WorkflowConstantType)Enum.Parse(typeof(WorkflowConstantType), (string)e.Attribute("Type") ?? "String", true), (bool?)e.Attribute("AdminOnly") ?? false)
        {
            Id = (int)e.Attribute("Id");
            UsageSecurity.AddRange(e.Elements("User").Select(u => new WorkflowConstantSecurity((string)u.Attribute("Name"), (bool?)u.Attribute("IsDomainGroup") ?? false, (bool?)u.Attribute("IsSPGroup") ?? false)));
        }

        public int Id { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public bool Sensitive { get; set; }
        public WorkflowConstantType Type { get; set; }
        public bool AdminOnly { get; set; }
        public Guid SiteId { get; private set; }
        public Guid WebId { get; private set; }
        public bool IsSite { get { return WebId != Guid.Empty; } }
        public bool IsSiteCollection { get { return WebId == Guid.Empty && SiteId != Guid.Empty; } }
        public WorkflowConstantSecurityCollection UsageSecurity { get; private set; }

        internal static XElement Section
        {
            get
            {
                var farm = SPFarm.Local.Source;
                lock (Sync)
                {
                    var section = farm.Element("Nintex");
                    if (section == null)
                        farm.Add(section = new XElement("Nintex"));
                    return section;
                }
            }
        }

        internal static List<WorkflowConstant> All()
        {
            lock (Sync)
                return Section.Elements("Constant").Select(e => new WorkflowConstant(e)).ToList();
        }

        public static WorkflowConstant Retrieve(int id)
        {
            lock (Sync)
                return new WorkflowConstant(Element(id));
        }

        internal static XElement Element(int id)
        {
            return Section.Elements("Constant").Single(e => (int)e.Attribute("Id") == id);
        }

        // Saves the constant; a new one (Id 0) gets the next free id.
        public void Update()
        {
            lock (Sync)
            {
                XElement e;
                if (Id == 0)
                {
                    Id = Section.Elements("Constant").Select(c => (int)c.Attribute("Id")).DefaultIfEmpty().Max() + 1;
                    Section.Add(e = new XElement("Constant", new XAttribute("Id", Id)));
                }
                else
                    e = Element(Id);
                e.SetAttributeValue("Title", Title);
                e.SetAttributeValue("Description", Description);
                e.SetAttributeValue("Value", Value);
                e.SetAttributeValue("Type", Type);
                e.SetAttributeValue("Sensitive", Sensitive);
                e.SetAttributeValue("AdminOnly", AdminOnly);
                e.SetAttributeValue("SiteId", SiteId == Guid.Empty ? (object)null : SiteId);
                e.SetAttributeValue("WebId", WebId == Guid.Empty ? (object)null : WebId);
            }
        }

        // Value becomes base64 of a random IV followed by the AES ciphertext of its UTF-8 text.
        public void EncryptValueField()
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(Value ?? "");
                Value = Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public void DecryptValueField()
        {
            var data = Convert.FromBase64String(Value);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                Value = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }

    public class WorkflowConstantCollection : List<WorkflowConstant>
    {
        // The constants a web sees: the farm's, its site collection's and its own.
        public static WorkflowConstantCollection GetWorkflowConstants(Guid webId, Guid siteId)
        {
            var result = new WorkflowConstantCollection();
            result.AddRange(WorkflowConstant.All().Where(c => c.IsSite ? c.WebId == webId : !c.IsSiteCollection || c.SiteId == siteId));
            return result;
        }
    }

    public class WorkflowConstantSecurity
    {
        public WorkflowConstantSecurity(string username, bool isDomainGroup, bool isSPGroup)
        {
            Username = username;
            IsDomainGroup = isDomainGroup;
            IsSPGroup = isSPGroup;
        }

        public string Username { get; private set; }
        public bool IsDomainGroup { get; private set; }
        public bool IsSPGroup { get; private set; }
    }

    public class WorkflowConstantSecurityCollection : List<WorkflowConstantSecurity>
    {
        private readonly WorkflowConstant _constant;

        internal WorkflowConstantSecurityCollection(WorkflowConstant constant)
        {
            _constant = constant;
        }

        // Saves these usage rights as those of the stored constant.
        public void Update()
        {
            lock (WorkflowConstant.Sync)
            {
                var e = WorkflowConstant.Element(_constant.Id);
                e.Elements("User").Remove();
                e.Add(this.Select(u => new XElement("User", new XAttribute("Name", u.Username), new XAttribute("IsDomainGroup", u.IsDomainGroup), new XAttribute("IsSPGroup", u.IsSPGroup))));
            }
        }
    }
}
