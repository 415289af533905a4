// Stands in for SharePoint's principals and permissions (Microsoft.SharePoint: SPUser, SPGroup, role definitions and
// assignments, securable objects with inheritance). Webs, lists and items inherit their parent's assignments until
// inheritance is broken; in the farm file an element with <RoleAssignment> children (or Unique="true") has its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
}

namespace Microsoft.SharePoint
{
    public enum SPRoleType { None, Guest, Reader, Contributor, WebDesigner, Administrator, Editor }

    public partial class SPMember
    {
        public int ID { get; internal set; }
    }

    public partial class SPPrincipal : SPMember
    {
        public string Name { get; internal set; }
    }

    public partial class SPUser : SPPrincipal
    {
        internal SPSite site;
        public string LoginName { get; internal set; }
        public bool IsDomainGroup { get; internal set; }
        /// <summary>The user's own regional settings; null when the user has none.</summary>
        public SPRegionalSettings RegionalSettings { get; internal set; }
        public SPAlertCollection Alerts => new SPAlertCollection(site.webs.SelectMany(w => w.alerts).Where(a => a.User == this).ToList(), this);
    }

    public partial class SPGroup : SPPrincipal { }

    public partial class SPUserCollection : SPBaseCollection<SPUser>
    {
        internal SPUserCollection(List<SPUser> users) : base(users) { }
        public SPUser GetByID(int id) => this.FirstOrDefault(u => u.ID == id) ?? throw new SPException("User cannot be found: " + id);
    }

    public partial class SPGroupCollection : SPBaseCollection<SPGroup>
    {
        internal SPGroupCollection(List<SPGroup> groups) : base(groups) { }
        public SPGroup GetByID(int id) => this.FirstOrDefault(g => g.ID == id) ?? throw new SPException("Group cannot be found: " + id);
    }

    public partial class SPRoleDefinition
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public SPRoleType Type { get; internal set; }
        public int Order { get; internal set; }
        public string Description { get; internal set; }
        public bool Hidden { get; internal set; }
    }

    public partial class SPRoleDefinitionCollection : SPBaseCollection<SPRoleDefinition>
    {
        internal SPRoleDefinitionCollection(List<SPRoleDefinition> definitions) : base(definitions) { }
        public SPRoleDefinition GetById(int id) => this.FirstOrDefault(r => r.Id == id) ?? throw new SPException("Role definition cannot be found: " + id);
    }

    public partial class SPRoleDefinitionBindingCollection : SPBaseCollection<SPRoleDefinition>
    {
        internal SPRoleDefinitionBindingCollection(IEnumerable<SPRoleDefinition> definitions) : base(definitions.ToList()) { }
        public bool Contains(SPRoleDefinition definition) => this.Any(r => r.Id == definition.Id);
        public void Add(SPRoleDefinition definition) { if (!Contains(definition)) All.Add(definition); }
        public void Remove(SPRoleDefinition definition) => All.RemoveAll(r => r.Id == definition.Id);
    }

    /// <summary>A principal's roles on a securable object; changes to the bindings are saved by Update (or by adding it).</summary>
    public partial class SPRoleAssignment
    {
        internal SPSecurableObject owner;
        public SPRoleAssignment(SPPrincipal principal) { Member = principal; RoleDefinitionBindings = new SPRoleDefinitionBindingCollection(new SPRoleDefinition[0]); }
        public SPPrincipal Member { get; private set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; internal set; }

        public void Update()
        {
            if (owner == null) throw new InvalidOperationException("The role assignment is not on an object.");
            owner.Own().RemoveAll(a => a.Member.ID == Member.ID);
            owner.Own().Add(Copy());
        }

        internal SPRoleAssignment Copy() => new SPRoleAssignment(Member) { RoleDefinitionBindings = new SPRoleDefinitionBindingCollection(RoleDefinitionBindings) };
    }

    public partial class SPRoleAssignmentCollection : SPBaseCollection<SPRoleAssignment>
    {
        readonly SPSecurableObject owner;
        internal SPRoleAssignmentCollection(SPSecurableObject owner) : base(() => owner.Effective.Select(a => { var c = a.Copy(); c.owner = owner; return c; }).ToList()) { this.owner = owner; }

        /// <summary>Adds the assignment, or merges its roles into the principal's existing one.</summary>
        public void Add(SPRoleAssignment assignment)
        {
            var existing = owner.Own().FirstOrDefault(a => a.Member.ID == assignment.Member.ID);
            if (existing == null) owner.Own().Add(assignment.Copy());
            else foreach (var role in assignment.RoleDefinitionBindings) existing.RoleDefinitionBindings.Add(role);
        }

        public void Remove(SPPrincipal principal) => owner.Own().RemoveAll(a => a.Member.ID == principal.ID);
    }

    /// <summary>Holds an object's own role assignments (null while it inherits them).</summary>
    internal sealed class Acl
    {
        public List<SPRoleAssignment> Own;
    }

    public partial class SPSecurableObject
    {
        internal Acl acl = new Acl();
        internal virtual SPSecurableObject ParentSecurable => null;
        internal List<SPRoleAssignment> Effective => acl.Own ?? ParentSecurable?.Effective ?? new List<SPRoleAssignment>();

        internal List<SPRoleAssignment> Own() => acl.Own ?? throw new SPException("This operation is not allowed on an object that inherits permissions.");

        public bool HasUniqueRoleAssignments => acl.Own != null;
        public SPRoleAssignmentCollection RoleAssignments => new SPRoleAssignmentCollection(this);

        /// <summary>Gives the object its own assignments, copies of the parent's when copyRoleAssignments is true.</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (acl.Own == null) acl.Own = copyRoleAssignments ? Effective.Select(a => a.Copy()).ToList() : new List<SPRoleAssignment>();
        }

        public void ResetRoleInheritance()
        {
            if (ParentSecurable != null) acl.Own = null;
        }

        internal static Acl LoadAcl(SPSite site, XElement e, bool unique)
        {
            var assignments = e.Elements("RoleAssignment").ToList();
            if (assignments.Count == 0 && !unique && !X.B(e, "Unique")) return new Acl();
            return new Acl
            {
                Own = assignments.Select(a => new SPRoleAssignment(site.FindPrincipal(X.S(a, "Principal")))
                {
                    RoleDefinitionBindings = new SPRoleDefinitionBindingCollection(X.S(a, "Roles").Split(';').Select(r => site.roleDefinitions.First(d => d.Name == r.Trim())))
                }).ToList()
            };
        }
    }
}
