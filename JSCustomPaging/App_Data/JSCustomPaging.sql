-- Database of the JSGrid page: table Users, its sample rows and the paging procedure sp_User.
-- Batches are split by GO; the same file runs on SQL Server and on the stand-in stubs/sqlserver.py.
CREATE TABLE Users (
    User_id INT PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL,
    City NVARCHAR(100) NOT NULL,
    email NVARCHAR(100) NOT NULL
)
GO
INSERT INTO Users (User_id, Name, City, email) VALUES
(1, 'Ravi Kumar', 'Pune', 'ravi.kumar@example.com'),
(2, 'Anita Shah', 'Mumbai', 'shah.anita@example.com'),
(3, 'Zoe Miller', 'Berlin', 'zmiller@example.com'),
(4, 'Carlos Diaz', 'Madrid', 'diaz.c@example.com'),
(5, 'Meera Nair', 'Kochi', 'nair.meera@example.com'),
(6, 'Brian Walsh', 'Dublin', 'walsh@example.com'),
(7, 'Yuki Tanaka', 'Osaka', 'tanaka.y@example.com'),
(8, 'Ahmed Khan', 'Lahore', 'khan.ahmed@example.com'),
(9, 'Sofia Rossi', 'Rome', 'rossi.s@example.com'),
(10, 'Deepak Rao', 'Chennai', 'deepak.rao@example.com'),
(11, 'Emma Brown', 'London', 'emma.b@example.com'),
(12, 'Lars Berg', 'Oslo', 'berg.lars@example.com'),
(13, 'Priya Singh', 'Delhi', 'psingh@example.com'),
(14, 'Hugo Martin', 'Paris', 'hugo.m@example.com'),
(15, 'Nina Petrova', 'Sofia', 'petrova@example.com'),
(16, 'Omar Haddad', 'Amman', 'omar.h@example.com'),
(17, 'Grace Lee', 'Seoul', 'glee@example.com'),
(18, 'Farid Aziz', 'Cairo', 'aziz.farid@example.com'),
(19, 'Isabel Costa', 'Lisbon', 'costa.i@example.com'),
(20, 'Jonas Weber', 'Vienna', 'jweber@example.com'),
(21, 'Kavya Iyer', 'Bangalore', 'iyer.k@example.com'),
(22, 'Tom Clark', 'Toronto', 'clark.tom@example.com'),
(23, 'Vera Novak', 'Prague', 'vnovak@example.com')
GO
-- @operation 1: rows @StartIndex to @StartIndex + @PageSize - 1 (1-based) in the order @SortOrder,
-- "<column> ASC|DESC"; any other value sorts by User_id.
CREATE PROCEDURE sp_User @operation INT, @StartIndex INT, @PageSize INT, @SortOrder NVARCHAR(50)
AS
SELECT User_id, Name, City, email, COUNT(*) OVER () AS CountData, TotalRecords,
    (TotalRecords + @PageSize - 1) / @PageSize AS NumberOfPage
FROM (
    SELECT User_id, Name, City, email, COUNT(*) OVER () AS TotalRecords,
        ROW_NUMBER() OVER (ORDER BY
            CASE WHEN @SortOrder = 'Name ASC' THEN Name END ASC,
            CASE WHEN @SortOrder = 'Name DESC' THEN Name END DESC,
            CASE WHEN @SortOrder = 'City ASC' THEN City END ASC,
            CASE WHEN @SortOrder = 'City DESC' THEN City END DESC,
            CASE WHEN @SortOrder = 'email ASC' THEN email END ASC,
            CASE WHEN @SortOrder = 'email DESC' THEN email END DESC,
            CASE WHEN @SortOrder = 'User_id DESC' THEN User_id END DESC,
            User_id ASC) AS RowNumber
    FROM Users
    WHERE @operation = 1
) AS Ordered
WHERE RowNumber BETWEEN @StartIndex AND @StartIndex + @PageSize - 1
ORDER BY RowNumber
GO
