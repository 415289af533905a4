/*
 * Reads a SharePoint list item's role assignments into an ItemPermissions snapshot and writes such
 * a snapshot back onto an item. SetItemPermissions compares a wanted snapshot with one from
 * GetItemPermissions, adding, editing or removing role assignments matched by principal ID.
 * ToPrincipalInformation classifies each member as user, domain security group, SharePoint group
 * or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Pelmetro.WebService.Connector;
using Pelmetro.WebService.Entities;

public static class PermissionSynchronizer
{
	/// <summary>
	/// With Ignore, Guest-type (limited access) bindings are dropped from each principal's roles,
	/// so a principal holding only Guest still appears, with an empty Roles array.
	/// </summary>
	public static ItemPermissions GetItemPermissions(SPListItem item, LimitedAccessPermissionsMode mode)
	{
		return new ItemPermissions
		{
			HasUniquePermissions = item.HasUniqueRoleAssignments,
			Permissions = item.RoleAssignments.Cast<SPRoleAssignment>().Select((SPRoleAssignment assignment) => new PermissionInformation
			{
				Principal = ToPrincipalInformation(assignment.Member),
				Roles = assignment.RoleDefinitionBindings.Cast<SPRoleDefinition>().Where((SPRoleDefinition role) => mode == LimitedAccessPermissionsMode.Include || role.Type != SPRoleType.Guest)
					.Select((SPRoleDefinition role) => new RoleInformation(role))
					.ToArray()
			})
			.ToArray()
		};
	}

	public static void SetItemPermissions(SPListItem item, ItemPermissions permissions)
	{
		// This snapshot decides the inheritance steps below and, later, which principals count as
		// obsolete.
		ItemPermissions itemPermissions = GetItemPermissions(item, LimitedAccessPermissionsMode.Ignore);
		// Wanted inherited while the item is unique: inheritance is restored and no individual
		// assignments are applied.
		if (itemPermissions.HasUniquePermissions && !permissions.HasUniquePermissions)
		{
			item.ResetRoleInheritance();
			return;
		}
		if (!permissions.HasUniquePermissions)
		{
			return;
		}
		if (!itemPermissions.HasUniquePermissions)
		{
			// After the parent's assignments are copied, re-reading with Include makes every
			// copied principal, limited-access ones too, removable below unless the wanted list
			// names it.
			item.BreakRoleInheritance(true);
			item.Web.AllowUnsafeUpdates = true;
			itemPermissions = GetItemPermissions(item, LimitedAccessPermissionsMode.Include);
		}
		foreach (PermissionInformation permissionInformation in permissions.Permissions)
		{
			bool isNew = false;
			// Only the member ID is compared; the wanted principal type matters only when a
			// missing principal must be resolved.
			SPRoleAssignment roleAssignment = item.RoleAssignments.Cast<SPRoleAssignment>().FirstOrDefault((SPRoleAssignment candidate) => candidate.Member.ID == permissionInformation.Principal.Id);
			if (roleAssignment == null)
			{
				SPPrincipal principal;
				if (permissionInformation.Principal.PrincipalType == SPPrincipalType.SharePointGroup)
				{
					principal = item.ParentList.ParentWeb.SiteGroups.GetByID(permissionInformation.Principal.Id);
				}
				else
				{
					principal = item.ParentList.ParentWeb.AllUsers.GetByID(permissionInformation.Principal.Id);
				}
				roleAssignment = new SPRoleAssignment(principal);
				isNew = true;
			}
			// Bindings are copied to a list first, so edits don't change what is compared.
			// Example: existing {A, B} and wanted {B, C} add C, then remove A.
			List<SPRoleDefinition> existingDefinitions = roleAssignment.RoleDefinitionBindings.Cast<SPRoleDefinition>().ToList();
			foreach (RoleInformation wantedRole in permissionInformation.Roles)
			{
				if (!existingDefinitions.Any((SPRoleDefinition existing) => existing.Id == wantedRole.Id))
				{
					roleAssignment.RoleDefinitionBindings.Add(item.ParentList.ParentWeb.RoleDefinitions.GetById(wantedRole.Id));
				}
			}
			foreach (SPRoleDefinition existingDefinition in existingDefinitions)
			{
				if (!permissionInformation.Roles.Any((RoleInformation wanted) => wanted.Id == existingDefinition.Id))
				{
					roleAssignment.RoleDefinitionBindings.Remove(existingDefinition);
				}
			}
			if (isNew)
			{
				// A new assignment that ends with no roles is never added to the item.
				if (roleAssignment.RoleDefinitionBindings.Count > 0)
				{
					item.RoleAssignments.Add(roleAssignment);
				}
			}
			else
			{
				roleAssignment.Update();
			}
		}
		// Principals in the current snapshot but absent from the wanted list lose their whole
		// assignment.
		IEnumerable<PermissionInformation> obsoletePermissions = itemPermissions.Permissions.Where((PermissionInformation current) => !permissions.Permissions.Any((PermissionInformation wanted) => wanted.Principal.Id == current.Principal.Id));
		foreach (PermissionInformation obsoletePermission in obsoletePermissions)
		{
			SPRoleAssignment obsoleteAssignment = item.RoleAssignments.Cast<SPRoleAssignment>().FirstOrDefault((SPRoleAssignment candidate) => candidate.Member.ID == obsoletePermission.Principal.Id);
			if (obsoleteAssignment != null)
			{
				item.RoleAssignments.Remove(obsoleteAssignment.Member);
			}
		}
	}

	private static PrincipalInformation ToPrincipalInformation(SPPrincipal principal)
	{
		PrincipalInformation result = new PrincipalInformation
		{
			Id = principal.ID,
			DisplayName = principal.Name,
			LoginName = principal.Name
		};
		SPGroup group = principal as SPGroup;
		SPUser user = principal as SPUser;
		if (user != null)
		{
			// Domain groups come through as SPUser with IsDomainGroup set, so they become
			// SecurityGroup and take the user login name; for SharePoint groups, LoginName stays
			// equal to Name.
			result.PrincipalType = ((!user.IsDomainGroup) ? SPPrincipalType.User : SPPrincipalType.SecurityGroup);
			result.LoginName = user.LoginName;
		}
		else if (group != null)
		{
			result.PrincipalType = SPPrincipalType.SharePointGroup;
		}
		else
		{
			result.PrincipalType = SPPrincipalType.None;
		}
		return result;
	}
}
