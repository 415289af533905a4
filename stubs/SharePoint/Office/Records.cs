// Stands in for records management (Microsoft.Office.RecordsManagement.RecordsRepository.Records): declaring a list
// item as a record. The item keeps its declaration time in "_vti_ItemDeclaredRecord" and its hold and record status
// flags in "_vti_ItemHoldRecordStatus" (Record 16, EditBlocked 1, DeleteBlocked 256, Hold 4096); the blocks come from
// the site collection's record restrictions, farm file: <RecordRestrictions Site="/sites/a" Value="BlockEdit, BlockDelete"/>.
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.RecordsManagement.RecordsRepository
{
    public static class Records
    {
        private const string DeclaredRecordField = "_vti_ItemDeclaredRecord";
        private const string HoldRecordStatusField = "_vti_ItemHoldRecordStatus";
        private const int Record = 16, EditBlocked = 1, DeleteBlocked = 256;

        public static bool IsRecord(SPListItem item)
        {
            object status = item[HoldRecordStatusField];
            return status != null && (Convert.ToInt32(status) & Record) != 0;
        }

        /// <summary>Declares the item a record now, without a new version.</summary>
        public static void DeclareItemAsRecord(SPListItem item)
        {
            string restrictions = SPFarm.Local.GetRecordRestrictions(item.Web.Site);
            object status = item[HoldRecordStatusField];
            item[HoldRecordStatusField] = (status == null ? 0 : Convert.ToInt32(status)) | Record
                | (restrictions.Contains("BlockEdit") ? EditBlocked : 0) | (restrictions.Contains("BlockDelete") ? DeleteBlocked : 0);
            item[DeclaredRecordField] = item.Web.Now;
            item.SystemUpdate(false);
        }
    }
}
