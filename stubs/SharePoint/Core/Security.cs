// Stands in for SharePoint's principals and permissions (Microsoft.SharePoint: SPUser, SPGroup, role definitions and
// assignments, securable objects with inheritance). Webs, lists and items inherit their parent's assignments until
// inheritance is broken; in the farm file an element with <RoleAssignment> children (or Unique="true") has its own.
using System;
using System.Collections;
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
        internal SPSite site;
    }

    public partial class SPUser : SPPrincipal
    {
        public string LoginName { get; internal set; }
        public string Email { get; internal set; }
        public bool IsDomainGroup { get; internal set; }
        public bool IsSiteAdmin { get; internal set; }
        /// <summary>The user's own regional settings; null when the user has none.</summary>
        public SPRegionalSettings RegionalSettings { get; internal set; }
        public SPAlertCollection Alerts => new SPAlertCollection(site.webs.SelectMany(w => w.alerts).Where(a => a.User == this).ToList(), this);
        public SPGroupCollection Groups => new SPGroupCollection(site.groups.Where(g => g.members.Contains(this)).ToList());
    }

    public partial class SPGroup : SPPrincipal
    {
        internal List<SPUser> members = new List<SPUser>();
        public SPUserCollection Users => new SPUserCollection(members);
    }

    public partial class SPUserCollection : IEnumerable<SPUser>
    {
        readonly List<SPUser> list;
        internal SPUserCollection(List<SPUser> users) { list = users; }
        public int Count => list.Count;
        public SPUser this[int index] => list[index];
        public SPUser this[string loginName] => list.FirstOrDefault(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("User cannot be found: " + loginName);
        public SPUser GetByID(int id) => list.FirstOrDefault(u => u.ID == id) ?? throw new SPException("User cannot be found: " + id);
        public IEnumerator<SPUser> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SPGroupCollection : IEnumerable<SPGroup>
    {
        readonly List<SPGroup> list;
        internal SPGroupCollection(List<SPGroup> groups) { list = groups; }
        public int Count => list.Count;
        public SPGroup this[string name] => list.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("Group cannot be found: " + name);
        public SPGroup GetByID(int id) => list.FirstOrDefault(g => g.ID == id) ?? throw new SPException("Group cannot be found: " + id);
        public IEnumerator<SPGroup> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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

    public partial class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        readonly List<SPRoleDefinition> list;
        internal SPRoleDefinitionCollection(List<SPRoleDefinition> definitions) { list = definitions; }
        public int Count => list.Count;
        public SPRoleDefinition this[string name] => list.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("Role definition cannot be found: " + name);
        public SPRoleDefinition GetById(int id) => list.FirstOrDefault(r => r.Id == id) ?? throw new SPException("Role definition cannot be found: " + id);
        public IEnumerator<SPRoleDefinition> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        internal readonly List<SPRoleDefinition> list;
        internal SPRoleDefinitionBindingCollection(IEnumerable<SPRoleDefinition> definitions) { list = definitions.ToList(); }
        public int Count => list.Count;
        public bool Contains(SPRoleDefinition definition) => list.Any(r => r.Id == definition.Id);
        public void Add(SPRoleDefinition definition) { if (!Contains(definition)) list.Add(definition); }
        public void Remove(SPRoleDefinition definition) => list.RemoveAll(r => r.Id == definition.Id);
        public IEnumerator<SPRoleDefinition> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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

    public partial class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        readonly SPSecurableObject owner;
        internal SPRoleAssignmentCollection(SPSecurableObject owner) { this.owner = owner; }
        List<SPRoleAssignment> Current => owner.Effective.Select(a => { var c = a.Copy(); c.owner = owner; return c; }).ToList();
        public int Count => owner.Effective.Count;
        public SPRoleAssignment this[int index] => Current[index];
        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal) => Current.FirstOrDefault(a => a.Member.ID == principal.ID) ?? throw new ArgumentException("No assignment for " + principal.Name);

        /// <summary>Adds the assignment, or merges its roles into the principal's existing one.</summary>
        public void Add(SPRoleAssignment assignment)
        {
            var existing = owner.Own().FirstOrDefault(a => a.Member.ID == assignment.Member.ID);
            if (existing == null) owner.Own().Add(assignment.Copy());
            else foreach (var role in assignment.RoleDefinitionBindings) existing.RoleDefinitionBindings.Add(role);
        }

        public void Remove(SPPrincipal principal) => owner.Own().RemoveAll(a => a.Member.ID == principal.ID);
        public IEnumerator<SPRoleAssignment> GetEnumerator() => Current.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
