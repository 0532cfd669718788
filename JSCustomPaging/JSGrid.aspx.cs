/*
 * Serves one page of user rows to client-side script. GetAllUserData passes the requested start
 * index, page size and sort order to Users.GetAllUser, then copies each row of the returned
 * DataTable into an AllUsers object. Every row also carries the paging totals, so the caller can
 * build its pager from any single row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SELVEREN.Services.ServiceClasses;
using System.Data;

namespace JSCustomPaging
{
    public partial class JSGrid : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Marking a static page method as a WebMethod lets page script call it without a postback;
        /// the returned array is serialized for the client.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static AllUsers[] GetAllUserData(int StartIndex, int PageSize, string SortingOrder)
        {
            List<AllUsers> resultList = new List<AllUsers>();
            Users objUsers = new Users();
            DataTable dt = objUsers.GetAllUser(StartIndex, PageSize, SortingOrder);
            // A null table gives an empty array instead of an error.
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    AllUsers user = new AllUsers();
                    // A missing column throws here; DBNull in an integer column makes
                    // Convert.ToInt32 throw, while the string columns turn DBNull into an empty
                    // string.
                    user.User_id = Convert.ToInt32(dr["User_id"]);
                    user.Name = Convert.ToString(dr["Name"]);
                    user.City = Convert.ToString(dr["City"]);
                    user.email = Convert.ToString(dr["email"]);
                    // These three paging values repeat on each row rather than being returned
                    // once.
                    user.CountData = Convert.ToInt32(dr["CountData"]);
                    user.TotalRecords = Convert.ToInt32(dr["TotalRecords"]);
                    user.NumberOfPage = Convert.ToInt32(dr["NumberOfPage"]);
                    resultList.Add(user);
                   
                }
            }
            return resultList.ToArray();

        }


        /// <summary>
        /// Property names, including the lowercase email, become the field names the client script
        /// reads.
        /// </summary>
        public class AllUsers
        {
            private int user_id;
            private string name;
            private string city;
            private string Email;
            private int countData;
            private int totalRecords;
            private int numberOfPage;

            public int User_id
            {
                get { return user_id; }
                set { user_id = value; }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }
            public string City
            {
                get { return city; }
                set { city = value; }
            }

            public string email
            {
                get{ return Email;}
                set{ Email = value;}
            }

            public int CountData
            {
                get { return countData; }
                set { countData = value; }
            }
            public int TotalRecords
            {
                get { return totalRecords; }
                set { totalRecords = value; }
            }
            public int NumberOfPage
            {
                get { return numberOfPage; }
                set { numberOfPage = value; }
            }
        }
    }
}
