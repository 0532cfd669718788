<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="JSGrid.aspx.cs" Inherits="JSCustomPaging.JSGrid" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Users</title>
    <style type="text/css">
        table { border-collapse: collapse; }
        th, td { border: 1px solid #999; padding: 4px 8px; }
        th { cursor: pointer; background: #eee; }
    </style>
</head>
<body>
    <form id="form1" runat="server">
        <asp:HiddenField ID="hdnStartingIndex" runat="server" />
        <asp:HiddenField ID="hdnEndingIndex" runat="server" />
        <asp:HiddenField ID="hdnCurrentPage" runat="server" />
        <asp:HiddenField ID="hdnLastPage" runat="server" />
        <asp:HiddenField ID="hdnSortingOrder" runat="server" Value="User_id ASC" />
        <table>
            <thead>
                <tr>
                    <th onclick="sortBy('User_id')">User_id</th>
                    <th onclick="sortBy('Name')">Name</th>
                    <th onclick="sortBy('City')">City</th>
                    <th onclick="sortBy('email')">email</th>
                </tr>
            </thead>
            <tbody id="gridBody"></tbody>
        </table>
        <p>
            <input type="button" value="First" onclick="goToPage('First')" />
            <input type="button" value="Previous" onclick="goToPage('Previous')" />
            <input type="button" value="Next" onclick="goToPage('Next')" />
            <input type="button" value="Last" onclick="goToPage('Last')" />
            <span id="pageInfo"></span>
            <span id="recordInfo"></span>
        </p>
    </form>
    <script type="text/javascript">
        var pageSize = 10;

        function field(id) {
            return document.getElementById(id);
        }

        // Asks the page method GetAllUserData for one page in the order kept in hdnSortingOrder.
        function loadPage(page) {
            var request = new XMLHttpRequest();
            request.open('POST', 'JSGrid.aspx/GetAllUserData', true);
            request.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
            request.onload = function () {
                if (request.status == 200)
                    showPage(page, JSON.parse(request.responseText).d);
            };
            request.send(JSON.stringify({
                StartIndex: (page - 1) * pageSize + 1,
                PageSize: pageSize,
                SortingOrder: field('hdnSortingOrder').value
            }));
        }

        // Every row carries the totals, so the first one gives the paging figures.
        function showPage(page, users) {
            var body = field('gridBody'), first = 0, last = 0, lastPage = 0, total = 0;
            body.innerHTML = '';
            if (users.length == 0) {
                body.insertRow().insertCell().textContent = 'No records found';
                body.rows[0].cells[0].colSpan = 4;
                page = 0;
            } else {
                users.forEach(function (user) {
                    var row = body.insertRow();
                    [user.User_id, user.Name, user.City, user.email].forEach(function (value) {
                        row.insertCell().textContent = value;
                    });
                });
                first = (page - 1) * pageSize + 1;
                last = first + users[0].CountData - 1;
                lastPage = users[0].NumberOfPage;
                total = users[0].TotalRecords;
            }
            field('hdnStartingIndex').value = first;
            field('hdnEndingIndex').value = last;
            field('hdnCurrentPage').value = page;
            field('hdnLastPage').value = lastPage;
            field('pageInfo').textContent = 'Page ' + page + ' of ' + lastPage;
            field('recordInfo').textContent = 'Records ' + first + ' to ' + last + ' of ' + total;
        }

        function goToPage(where) {
            var current = +field('hdnCurrentPage').value, lastPage = +field('hdnLastPage').value;
            var page = { First: 1, Previous: current - 1, Next: current + 1, Last: lastPage }[where];
            if (page >= 1 && page <= lastPage && page != current)
                loadPage(page);
        }

        // A click on the column already sorted turns the direction; any other starts ascending.
        function sortBy(column) {
            var order = field('hdnSortingOrder');
            order.value = column + (order.value == column + ' ASC' ? ' DESC' : ' ASC');
            loadPage(1);
        }

        loadPage(1);
    </script>
</body>
</html>
