/// <summary>
/// Writes list item metadata (author, editor, created and modified values, plain field values and
/// approval status) while trying to keep the recorded editor and modification time. Several public
/// methods end in SetEditorAndModified, which calls UpdateItem to work out the flags, then
/// InvokeUpdateInternal, which calls a non-public SPListItem.UpdateInternal overload found by
/// reflection. The static constructor looks up the eleven-, ten- and nine-parameter overloads once,
/// and the longest one found is the one used. Dates that arrive in UTC are converted to the
/// regional time zone and clamped into the range set in the static constructor.
/// </summary>
public static class ListItemUpdater
{
    /// <summary>
    /// Lower bound for ClampToSharePointRange, set in the static constructor.
    /// </summary>
    private static readonly System.DateTime MinimumDate;

    /// <summary>
    /// Upper bound for ClampToSharePointRange, set in the static constructor.
    /// </summary>
    private static readonly System.DateTime MaximumDate;

    /// <summary>
    /// Null when the overload is absent, and checked first by InvokeUpdateInternal.
    /// </summary>
    private static readonly System.Reflection.MethodInfo UpdateInternalWithElevenArguments;

    /// <summary>
    /// Used only when the eleven-parameter overload is null.
    /// </summary>
    private static readonly System.Reflection.MethodInfo UpdateInternalWithTenArguments;

    /// <summary>
    /// Last fallback, and the only overload whose call is retried.
    /// </summary>
    private static readonly System.Reflection.MethodInfo UpdateInternalWithNineArguments;

    /// <summary>Updates the metadata of the supplied list item.</summary>
    public static void SetUserAndDates(Microsoft.SharePoint.SPListItem item, System.Nullable<int> authorId, System.Nullable<System.DateTime> created, System.Nullable<int> editorId, System.Nullable<System.DateTime> modified)
    {
        // The current user's regional settings are preferred, and the web's settings are used when
        // the user has none.
        Microsoft.SharePoint.SPRegionalSettings regionalSettings = item.Web.CurrentUser.RegionalSettings;
        if (regionalSettings == null)
        {
            regionalSettings = item.Web.RegionalSettings;
        }
        // Only values of kind Utc are converted and clamped. Local or Unspecified values are
        // passed on unchanged and are not clamped.
        if (created.HasValue && created.Value.Kind == System.DateTimeKind.Utc)
        {
            created = regionalSettings.TimeZone.UTCToLocalTime(created.Value);
            // Clamping comes after conversion, so the bounds apply to the local time.
            created = ListItemUpdater.ClampToSharePointRange(created.Value);
        }
        if (modified.HasValue && modified.Value.Kind == System.DateTimeKind.Utc)
        {
            modified = regionalSettings.TimeZone.UTCToLocalTime(modified.Value);
            modified = ListItemUpdater.ClampToSharePointRange(modified.Value);
        }
        // Null arguments keep the item's current values, as SetAuthorAndCreated shows.
        ListItemUpdater.SetAuthorAndCreated(item, authorId, created, editorId, modified);
    }

    /// <summary>Sets the approval status of the supplied list item.</summary>
    public static void ApplyModerationStatus(Microsoft.SharePoint.SPListItem item, Microsoft.SharePoint.SPModerationStatusType status, string comment, bool preserveModifiedBy)
    {
        // Holding the item, status and comment in an object lets RefreshModeration run later
        // through SharePointRetry.Run without arguments.
        ListItemUpdater.ModerationUpdate update = new ListItemUpdater.ModerationUpdate();
        update.Item = item;
        update.Status = status;
        update.Comment = comment;
        if (update.Item.ModerationInformation == null)
        {
            throw new System.InvalidOperationException("Moderation is not enabled on this list.");
        }
        // The editor and modified time are read from the passed instance before it is replaced by
        // a fresh copy, so they can be written back after the approval update changes them.
        Microsoft.SharePoint.SPFieldUserValue editor = update.Item.Fields.GetFieldByInternalName("Editor").GetFieldValue(System.Convert.ToString(update.Item["Editor"])) as Microsoft.SharePoint.SPFieldUserValue;
        System.Nullable<System.DateTime> modified = update.Item["Modified"] as System.Nullable<System.DateTime>;
        // The item is reloaded by ID, so the updates below work on a fresh copy rather than the
        // caller's instance.
        update.Item = update.Item.ParentList.GetItemById(update.Item.ID);
        if (update.Item.ParentList.BaseType != Microsoft.SharePoint.SPBaseType.DocumentLibrary)
        {
            update.Item.ModerationInformation.Status = update.Status;
            update.Item.ModerationInformation.Comment = update.Comment;
            // For lists, the status is saved first with Update. When preserveModifiedBy is set,
            // the same status plus the saved editor and modified time are then written again and
            // saved with UpdateOverwriteVersion.
            update.Item.Update();
            if (preserveModifiedBy)
            {
                update.Item["_ModerationStatus"] = (int)update.Status;
                update.Item["_ModerationComments"] = update.Comment;
                update.Item["Modified"] = modified;
                update.Item["Editor"] = editor;
                update.Item.UpdateOverwriteVersion();
            }
            return;
        }
        // Document libraries first store either Approved or Denied. For example, a request for
        // Pending is saved as Denied here, and RefreshModeration later writes Pending.
        Microsoft.SharePoint.SPModerationStatusType initialStatus;
        if (update.Status == Microsoft.SharePoint.SPModerationStatusType.Approved)
        {
            initialStatus = Microsoft.SharePoint.SPModerationStatusType.Approved;
        }
        else
        {
            initialStatus = Microsoft.SharePoint.SPModerationStatusType.Denied;
        }
        update.Item.ModerationInformation.Status = initialStatus;
        update.Item.ModerationInformation.Comment = update.Comment;
        update.Item.Update();
        if (preserveModifiedBy)
        {
            System.Nullable<int> editorId = editor != null ? new System.Nullable<int>(editor.LookupId) : null;
            // A null author and created date keep their current values, so only the captured
            // editor and modified time are restored.
            ListItemUpdater.SetAuthorAndCreated(update.Item, null, null, editorId, modified);
        }
        if (update.Status != Microsoft.SharePoint.SPModerationStatusType.Approved)
        {
            // Only statuses other than Approved need this second pass, which reloads the item and
            // writes the requested status with SystemUpdate.
            SharePointRetry.Run(update.RefreshModeration);
        }
    }

    /// <summary>Updates the metadata of the supplied list item.</summary>
    public static void SetFieldValues(System.Collections.Generic.IDictionary<string, string> values, Microsoft.SharePoint.SPListItem item)
    {
        // An empty dictionary returns before any reload or save. A null dictionary makes
        // Enumerable.Any throw ArgumentNullException.
        if (!System.Linq.Enumerable.Any<System.Collections.Generic.KeyValuePair<string, string>>(values))
        {
            return;
        }
        // The item is reloaded by ID first, so only these values and the item's saved state are
        // written, not unsaved changes on the caller's instance.
        item = item.ParentList.GetItemById(item.ID);
        foreach (System.Collections.Generic.KeyValuePair<string, string> pair in values)
        {
            // Values are assigned as raw strings under the keys as given, and a later
            // duplicate-insensitive key is not merged.
            item[pair.Key] = pair.Value;
        }
        if (item.ModerationInformation == null)
        {
            // When the list has no moderation, a single SystemUpdate is the whole save.
            item.SystemUpdate(false);
            return;
        }
        // For moderated lists, the editor and modified time are captured before SystemUpdate and
        // then written back through SetEditorAndModified.
        Microsoft.SharePoint.SPFieldUserValue editor = item.Fields.GetFieldByInternalName("Editor").GetFieldValue(System.Convert.ToString(item["Editor"])) as Microsoft.SharePoint.SPFieldUserValue;
        System.Nullable<System.DateTime> modified = item["Modified"] as System.Nullable<System.DateTime>;
        item.SystemUpdate(false);
        System.Nullable<int> editorId = editor != null ? new System.Nullable<int>(editor.LookupId) : null;
        ListItemUpdater.SetEditorAndModified(item, editorId, modified);
    }

    /// <summary>
    /// Returns the nearest bound for values outside MinimumDate to MaximumDate. For example,
    /// 1899-12-31 becomes 1900-01-01, and a value inside the range is returned unchanged.
    /// </summary>
    public static System.DateTime ClampToSharePointRange(System.DateTime value)
    {
        if (value < ListItemUpdater.MinimumDate)
        {
            return ListItemUpdater.MinimumDate;
        }
        if (value > ListItemUpdater.MaximumDate)
        {
            return ListItemUpdater.MaximumDate;
        }
        return value;
    }

    /// <summary>Updates the metadata of the supplied list item.</summary>
    public static void SetAuthorAndCreated(Microsoft.SharePoint.SPListItem item, System.Nullable<int> authorId, System.Nullable<System.DateTime> created, System.Nullable<int> editorId, System.Nullable<System.DateTime> modified)
    {
        // A null argument assigns the field its own current value, so that field stays as it is
        // while the others change.
        item[Microsoft.SharePoint.SPBuiltInFieldId.Author] = authorId.HasValue ? authorId.GetValueOrDefault() : item[Microsoft.SharePoint.SPBuiltInFieldId.Author];
        item[Microsoft.SharePoint.SPBuiltInFieldId.Created] = created.HasValue ? created.GetValueOrDefault() : item[Microsoft.SharePoint.SPBuiltInFieldId.Created];
        ListItemUpdater.SetEditorAndModified(item, editorId, modified);
    }

    /// <summary>Updates the metadata of the supplied list item.</summary>
    public static void SetEditorAndModified(Microsoft.SharePoint.SPListItem item, System.Nullable<int> editorId, System.Nullable<System.DateTime> modified)
    {
        // Same keep-on-null rule as SetAuthorAndCreated, and every value ends up saved through
        // UpdateItem.
        item[Microsoft.SharePoint.SPBuiltInFieldId.Editor] = editorId.HasValue ? editorId.GetValueOrDefault() : item[Microsoft.SharePoint.SPBuiltInFieldId.Editor];
        item[Microsoft.SharePoint.SPBuiltInFieldId.Modified] = modified.HasValue ? modified.GetValueOrDefault() : item[Microsoft.SharePoint.SPBuiltInFieldId.Modified];
        ListItemUpdater.UpdateItem(item);
    }

    private static void UpdateItem(Microsoft.SharePoint.SPListItem item)
    {
        bool publish = false;
        bool hasModeration = false;
        bool keepStatus = false;
        // Any base type other than DocumentLibrary counts as a list here.
        bool isList = item.ParentList.BaseType != Microsoft.SharePoint.SPBaseType.DocumentLibrary;
        if (item.ModerationInformation != null)
        {
            hasModeration = true;
            item.ModerationInformation.Comment = item.ModerationInformation.Comment;
            // With moderation, publish follows the current status: Approved gives true, and
            // anything else gives false.
            publish = item.ModerationInformation.Status == Microsoft.SharePoint.SPModerationStatusType.Approved;
        }
        else if (!isList)
        {
            // A library item without moderation is published when it has no file or its file's
            // minor version is 0. A minor version of 2, for example, leaves publish false.
            if (item.File == null || item.File.MinorVersion == 0)
            {
                publish = true;
            }
        }
        if (isList)
        {
            // Lists always publish, and keepStatus is true only when the list has no moderation.
            publish = true;
            keepStatus = !hasModeration;
        }
        ListItemUpdater.InvokeUpdateInternal(item, false, publish, isList, keepStatus);
    }

    private static void InvokeUpdateInternal(Microsoft.SharePoint.SPListItem item, bool system, bool publish, bool isList, bool keepStatus)
    {
        // All three argument arrays begin with the same nine values. The longer overloads only add
        // trailing false values.
        if (ListItemUpdater.UpdateInternalWithElevenArguments != null)
        {
            object[] arguments = new object[]
            {
                system,
                isList,
                System.Guid.Empty,
                true,
                publish,
                true,
                false,
                keepStatus,
                isList,
                false,
                false
            };
            ListItemUpdater.Invoke(ListItemUpdater.UpdateInternalWithElevenArguments, item, arguments);
            return;
        }
        if (ListItemUpdater.UpdateInternalWithTenArguments != null)
        {
            object[] arguments = new object[]
            {
                system,
                isList,
                System.Guid.Empty,
                true,
                publish,
                true,
                false,
                keepStatus,
                isList,
                false
            };
            ListItemUpdater.Invoke(ListItemUpdater.UpdateInternalWithTenArguments, item, arguments);
            return;
        }
        // Throws only when none of the three overloads was found in the static constructor.
        if (ListItemUpdater.UpdateInternalWithNineArguments == null)
        {
            throw new System.InvalidOperationException("Unable to find SPListItem.UpdateInternal method");
        }
        // Only the nine-argument call is retried. A failure is retried while attempts is below 5,
        // so UpdateInternal is called at most six times. After that the last failure is rethrown.
        int attempts = 0;
        bool retry;
        do
        {
            retry = false;
            try
            {
                object[] arguments = new object[]
                {
                    system,
                    isList,
                    System.Guid.Empty,
                    true,
                    publish,
                    true,
                    false,
                    keepStatus,
                    isList
                };
                ListItemUpdater.Invoke(ListItemUpdater.UpdateInternalWithNineArguments, item, arguments);
            }
            catch
            {
                if (attempts++ < 5)
                {
                    retry = true;
                }
                else
                {
                    throw;
                }
            }
        }
        while (retry);
    }

    /// <summary>
    /// Unwraps TargetInvocationException so that callers, including the retry loop, see the
    /// exception thrown inside UpdateInternal. The wrapper itself is rethrown when it has no inner
    /// exception.
    /// </summary>
    private static void Invoke(System.Reflection.MethodInfo method, Microsoft.SharePoint.SPListItem item, object[] arguments)
    {
        try
        {
            method.Invoke(item, arguments);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            throw ex.InnerException ?? ex;
        }
    }

    /// <summary>
    /// GetMethod returns null for an overload that does not exist, which leaves the matching field
    /// null for InvokeUpdateInternal to skip.
    /// </summary>
    static ListItemUpdater()
    {
        ListItemUpdater.MinimumDate = new System.DateTime(1900, 1, 1);
        ListItemUpdater.MaximumDate = new System.DateTime(8900, 12, 31, 23, 59, 59);
        ListItemUpdater.UpdateInternalWithElevenArguments = typeof(Microsoft.SharePoint.SPListItem).GetMethod("UpdateInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod, null, new System.Type[]
        {
            typeof(bool),
            typeof(bool),
            typeof(System.Guid),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool)
        }, null);
        ListItemUpdater.UpdateInternalWithTenArguments = typeof(Microsoft.SharePoint.SPListItem).GetMethod("UpdateInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod, null, new System.Type[]
        {
            typeof(bool),
            typeof(bool),
            typeof(System.Guid),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool)
        }, null);
        ListItemUpdater.UpdateInternalWithNineArguments = typeof(Microsoft.SharePoint.SPListItem).GetMethod("UpdateInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod, null, new System.Type[]
        {
            typeof(bool),
            typeof(bool),
            typeof(System.Guid),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool),
            typeof(bool)
        }, null);
    }

    /// <summary>
    /// Carries the state ApplyModerationStatus needs for its deferred status write.
    /// </summary>
    private sealed class ModerationUpdate
    {
        /// <summary>
        /// Replaced with a freshly loaded copy each time RefreshModeration runs.
        /// </summary>
        public Microsoft.SharePoint.SPListItem Item;

        public Microsoft.SharePoint.SPModerationStatusType Status;

        public string Comment;

        public ModerationUpdate()
        {
        }

        /// <summary>
        /// Reloads the item by ID on every call, so each attempt starts from the saved state. It
        /// then writes the stored status and comment without changing the editor or modified time
        /// through SystemUpdate(false).
        /// </summary>
        internal void RefreshModeration()
        {
            this.Item = this.Item.ParentList.GetItemById(this.Item.ID);
            this.Item.ModerationInformation.Status = this.Status;
            this.Item.ModerationInformation.Comment = this.Comment;
            this.Item.SystemUpdate(false);
        }
    }
}
