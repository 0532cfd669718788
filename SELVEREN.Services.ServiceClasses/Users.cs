/*
 * Fetches one page of user rows by passing start index, page size and sort order, plus an
 * operation code, to the sp_User procedure through DataProvider.Instance.
 */
using System.Data;
using SELVEREN.Data;
namespace SELVEREN.Services.ServiceClasses
{
   public class Users
    {
        /// <summary>
        /// get details of all user
        /// </summary>
        public DataTable GetAllUser(int StartIndex, int PageSize, string SortingOrder)
        {
            System.Collections.Hashtable hashTable = new System.Collections.Hashtable();
            hashTable.Add("@operation", 1);
            hashTable.Add("@StartIndex", StartIndex);
            hashTable.Add("@PageSize", PageSize);
            // SortingOrder is passed unchanged, under the key @SortOrder.
            hashTable.Add("@SortOrder", SortingOrder);
            return DataProvider.Instance.GetDataTable("sp_User", hashTable);
        }
    }
}
