/*
 * Calls the JSGrid page's GetAllUserData page method over HTTP and checks paging, sorting, totals
 * and concurrent calls. It also checks that the rendered page holds the grid's hidden fields and
 * script URL.
 */
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

namespace JSCustomPaging.Tests
{
    [Collection("Site")]
    public class JSGridTests
    {
        /// <summary>
        /// The page method's JSON wraps its rows in a property named d.
        /// </summary>
        private class Answer
        {
            public JSGrid.AllUsers[] d { get; set; }
        }

        private static JSGrid.AllUsers[] GetAllUserData(int startIndex, int pageSize, string sortingOrder)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            // SortingOrder is spliced into the JSON text as is.
            string json = client.UploadString(SiteFixture.PageUrl + "/GetAllUserData",
                "{\"StartIndex\":" + startIndex + ",\"PageSize\":" + pageSize + ",\"SortingOrder\":\"" + sortingOrder + "\"}");
            return new JavaScriptSerializer().Deserialize<Answer>(json).d;
        }

        [Fact]
        public void PageMethodReturnsOneSortedPageWithTotals()
        {
            var users = GetAllUserData(11, 10, "Name DESC");

            Assert.Equal(new[] { 12, 21, 20, 19, 14, 17, 18, 11, 10, 4 }, users.Select(u => u.User_id));
            Assert.Equal("Lars Berg", users[0].Name);
            Assert.Equal("Oslo", users[0].City);
            Assert.Equal("berg.lars@example.com", users[0].email);
            // Each row repeats the totals: 10 rows in this page, 23 in all, and 23 over pages of
            // 10 rounds up to 3 pages.
            Assert.All(users, u => Assert.Equal(new[] { 10, 23, 3 }, new[] { u.CountData, u.TotalRecords, u.NumberOfPage }));

            // Eight simultaneous calls must return the same ids, so concurrent requests do not
            // disturb each other's page.
            var atTheSameTime = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8).Select(_ => GetAllUserData(11, 10, "Name DESC")).ToArray();
            Assert.All(atTheSameTime, page => Assert.Equal(users.Select(u => u.User_id), page.Select(u => u.User_id)));
        }

        [Fact]
        public void LastPageIsShortPastTheEndIsEmptyAndUnknownOrderSortsByUserId()
        {
            // StartIndex counts from 1: starting at 21 with 23 users leaves rows 21 to 23, so the
            // page holds 3 and CountData is 3.
            var lastPage = GetAllUserData(21, 10, "City ASC");
            Assert.Equal(new[] { 15, 22, 20 }, lastPage.Select(u => u.User_id));
            Assert.All(lastPage, u => Assert.Equal(3, u.CountData));

            Assert.Empty(GetAllUserData(31, 10, "City ASC"));
            // An order the page does not accept falls back to User_id order, giving ids 1 to 5.
            Assert.Equal(Enumerable.Range(1, 5), GetAllUserData(1, 5, "1; DROP TABLE Users").Select(u => u.User_id));
        }

        [Fact]
        public void PageCarriesTheGridScriptAndHiddenFields()
        {
            string page = new WebClient().DownloadString(SiteFixture.PageUrl);

            foreach (string id in new[] { "hdnStartingIndex", "hdnEndingIndex", "hdnCurrentPage", "hdnLastPage", "hdnSortingOrder" })
                Assert.Contains("id=\"" + id + "\"", page);
            Assert.Contains("JSGrid.aspx/GetAllUserData", page);
        }
    }
}
