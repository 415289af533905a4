/*
 * Declares a list item as a record if it is not one already, then saves its declared date and,
 * when both delete and edit are blocked, a lock overlay icon, without creating a new version.
 */
using Microsoft.Office.RecordsManagement.RecordsRepository;
using Microsoft.SharePoint;
using Pelmetro.WebService.Connector;
using System;

public class ItemRecordDeclarer
{
	private const string DeclaredRecordField = "_vti_ItemDeclaredRecord";

	private const string HoldRecordStatusField = "_vti_ItemHoldRecordStatus";

	private const string LockOverlayIcon = "lockoverlay.png";

	[NonSerialized]
	internal string CachedTag;

	public static void DeclareRecordWithHold(SPList list, int itemId, DateTime declaredDate)
	{
		SPListItem item = list.GetItemById(itemId);
		SPRegionalSettings regionalSettings = item.Web.CurrentUser.RegionalSettings;
		if (regionalSettings == null)
		{
			regionalSettings = item.Web.RegionalSettings;
		}
		// Only UTC dates are converted, using the current user's time zone or else the web's;
		// Local and Unspecified dates are stored unchanged.
		if (declaredDate.Kind == DateTimeKind.Utc)
		{
			declaredDate = regionalSettings.TimeZone.UTCToLocalTime(declaredDate);
		}
		ItemHoldRecordStatus itemHoldRecordStatus;
		if (!Records.IsRecord(item))
		{
			Records.DeclareItemAsRecord(item);
			// The item is reloaded so it reflects the fields written by the record declaration.
			item = list.GetItemById(itemId);
		}
		using (IDisposable scope = EventFiringScope.Disable())
		{
			itemHoldRecordStatus = (ItemHoldRecordStatus)item[HoldRecordStatusField];
			// Both flags are required, so DeleteBlocked alone leaves the icon unchanged.
			if ((itemHoldRecordStatus & ItemHoldRecordStatus.DeleteBlocked) == ItemHoldRecordStatus.DeleteBlocked
				&& (itemHoldRecordStatus & ItemHoldRecordStatus.EditBlocked) == ItemHoldRecordStatus.EditBlocked)
			{
				item.IconOverlay = LockOverlayIcon;
			}
			item[DeclaredRecordField] = declaredDate;
			item.SystemUpdate(false);
		}
	}
}
