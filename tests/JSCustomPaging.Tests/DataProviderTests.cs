/*
 * Checks the DataProvider singleton on a live SQL Server. Writes return rows affected, an output
 * value or -1, and reads return a DataTable or DataSet, or null on failure. Scalar calls return
 * the first cell or throw, and transactions keep or drop writes. The constructor rebuilds Notes
 * and its procedures before each test.
 */
using System.Collections;
using System.Data.SqlClient;
using System.Linq;
using SELVEREN.Data;
using Xunit;

namespace JSCustomPaging.Tests
{
    /// <summary>
    /// The real DataProvider (Js_Connection from app.config) against the stand-in that start.sh runs.
    /// </summary>
    [Collection("Site")]
    public class DataProviderTests
    {
        /// <summary>
        /// Shared by every test in the Site collection, so a changed ConnectionString or an open
        /// transaction carries over into other tests unless undone.
        /// </summary>
        private readonly DataProvider db = DataProvider.Instance;

        /// <summary>
        /// xUnit makes a new instance per test, so Notes is dropped and recreated empty before each
        /// one.
        /// </summary>
        public DataProviderTests()
        {
            db.ExecuteNonQuery("DROP TABLE IF EXISTS Notes");
            db.ExecuteQuery("CREATE TABLE Notes (Id INT, Text NVARCHAR(50))");
            db.ExecuteNonQuery("CREATE PROCEDURE sp_AddNote @Id INT, @Text NVARCHAR(50) AS INSERT INTO Notes (Id, Text) VALUES (@Id, @Text)");
            db.ExecuteNonQuery("CREATE PROCEDURE sp_AddNoteOutput @Id INT, @Text NVARCHAR(50), @Output NVARCHAR(MAX) OUTPUT AS " +
                "INSERT INTO Notes (Id, Text) VALUES (@Id, @Text); SET @Output = (SELECT COUNT(*) FROM Notes)");
            db.ExecuteNonQuery("CREATE PROCEDURE sp_GetNotes @FromId INT AS SELECT Id, Text FROM Notes WHERE Id >= @FromId ORDER BY Id");
        }

        /// <summary>
        /// Keys carry the leading @ of the procedure parameters.
        /// </summary>
        private static Hashtable Note(int id, string text)
        {
            return new Hashtable { { "@Id", id }, { "@Text", text } };
        }

        private int Count()
        {
            // COUNT(*) yields INT, so the unboxing cast to int is exact.
            return (int)db.ExecuteScalarQuery("SELECT COUNT(*) FROM Notes");
        }

        [Fact]
        public void WritesGiveRowsAffectedOutputValueOrMinusOne()
        {
            db.ExecuteQuery("INSERT INTO Notes (Id, Text) VALUES (1, 'one')");
            Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO Notes (Id, Text) VALUES (2, 'two')"));
            Assert.Equal(1, db.ExecuteQuery("sp_AddNote", Note(3, "three")));
            Assert.Equal(1, db.ExecuteNonQuery("sp_AddNote", Note(4, "four")));

            var withOutput = Note(5, "five");
            // A null-valued key is the output slot, and with it both write methods return its
            // value as a string: five notes give "5", and the next call with id 6 gives "6".
            withOutput.Add("@Output", null);
            Assert.Equal("5", db.ExecuteQuery("sp_AddNoteOutput", withOutput));
            withOutput["@Id"] = 6;
            Assert.Equal("6", db.ExecuteNonQuery("sp_AddNoteOutput", withOutput));

            // Failed writes return -1 instead of throwing, and the count of 6 shows they added
            // nothing.
            Assert.Equal(-1, db.ExecuteNonQuery("INSERT INTO Missing (Id) VALUES (1)"));
            Assert.Equal(-1, db.ExecuteNonQuery("sp_Missing", Note(7, "seven")));
            Assert.Equal(6, Count());
        }

        [Fact]
        public void ReadsGiveRowsOrNullOnFailure()
        {
            db.ExecuteNonQuery("INSERT INTO Notes (Id, Text) VALUES (1, 'one'), (2, 'two'), (3, 'three')");

            Assert.Equal(new object[] { 3, "three" }, db.GetDataTable("SELECT Id, Text FROM Notes WHERE Id = 3").Rows[0].ItemArray);
            Assert.Equal(new[] { 2, 3 }, db.GetDataTable("sp_GetNotes", new Hashtable { { "@FromId", 2 } }).Rows.Cast<System.Data.DataRow>().Select(r => (int)r["Id"]));
            Assert.Equal(3, db.GetDataSet("SELECT * FROM Notes").Tables[0].Rows.Count);
            Assert.Equal("two", db.GetDataSet("sp_GetNotes", new Hashtable { { "@FromId", 2 } }).Tables[0].Rows[0]["Text"]);
            // No matching rows gives an empty table, since null is kept for failure.
            Assert.Empty(db.GetDataTable("SELECT * FROM Notes WHERE Id > 9").Rows);

            Assert.Null(db.GetDataTable("SELECT * FROM Missing"));
            Assert.Null(db.GetDataTable("sp_Missing", new Hashtable { { "@FromId", 1 } }));
            Assert.Null(db.GetDataSet("SELECT * FROM Missing"));
            Assert.Null(db.GetDataSet("sp_Missing", new Hashtable { { "@FromId", 1 } }));

            string configured = db.ConnectionString;
            // Connect Timeout=2 keeps the failing connection attempt to about two seconds.
            db.ConnectionString = "Data Source=127.0.0.1,1;Connect Timeout=2;User ID=sa;Password=stand-in";
            try
            {
                Assert.Null(db.GetDataTable("SELECT * FROM Notes"));
            }
            finally
            {
                // Restored in finally because the instance is shared, and a bad string left behind
                // would break later tests.
                db.ConnectionString = configured;
            }
        }

        [Fact]
        public void SingleValuesComeFromTheFirstCell()
        {
            db.ExecuteNonQuery("INSERT INTO Notes (Id, Text) VALUES (4, 'four'), (7, 'seven')");

            // Only Ids 4 and 7 exist, so @FromId 5 leaves one row whose first cell is 7.
            Assert.Equal(7, db.ExecuteScaler("sp_GetNotes", new Hashtable { { "@FromId", 5 } }));
            Assert.Equal("four", db.ExecuteScalarQuery("SELECT Text FROM Notes WHERE Id = 4"));
            // 3 is the note count after adding id 8 to the existing 4 and 7.
            Assert.Equal(3, db.ExecuteScaler("sp_AddNoteOutput", new Hashtable { { "@Id", 8 }, { "@Text", "eight" }, { "@Output", null } }));
            // Unlike the read methods, scalar calls let SqlException escape.
            Assert.Throws<SqlException>(() => db.ExecuteScalarQuery("SELECT * FROM Missing"));
            Assert.Throws<SqlException>(() => db.ExecuteScaler("sp_Missing", new Hashtable { { "@FromId", 1 } }));
        }

        [Fact]
        public void CommitKeepsWritesAndRollbackDropsThem()
        {
            db.StartTransaction();
            db.ExecuteQuery("INSERT INTO Notes (Id, Text) VALUES (1, 'one')");
            db.ExecuteNonQuery("sp_AddNote", Note(2, "two"));
            db.CommitTransaction();
            Assert.Equal(2, Count());

            db.StartTransaction();
            db.ExecuteNonQuery("INSERT INTO Notes (Id, Text) VALUES (3, 'three')");
            db.ExecuteQuery("sp_AddNote", Note(4, "four"));
            db.RollbackTransaction();
            Assert.Equal(2, Count());

            db.StartTransaction();
            db.ExecuteQuery("INSERT INTO Notes (Id, Text) VALUES (5, 'five')");
            // A read inside the open transaction already sees the uncommitted row 5, giving 2
            // committed plus 1.
            Assert.Equal(3, db.GetDataTable("SELECT * FROM Notes").Rows.Count);
            Assert.Equal(1, db.ExecuteNonQuery("sp_AddNote", Note(6, "six")));
            db.RollbackTransaction();
            Assert.Equal(2, Count());

            db.StartTransaction();
            // A write from another thread is not enrolled in the open transaction, so it survives
            // the rollback and the count goes from 2 to 3.
            var otherThread = new System.Threading.Thread(() => db.ExecuteNonQuery("INSERT INTO Notes (Id, Text) VALUES (7, 'seven')"));
            otherThread.Start();
            otherThread.Join();
            db.RollbackTransaction();
            Assert.Equal(3, Count());
        }
    }
}
