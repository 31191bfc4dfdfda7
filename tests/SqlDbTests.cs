/*
 * Tests SqlDb against the fixture's server: the connection check, scalar, table, data set and
 * reader queries, plain and row-counting statements, the IsShowErr switch, the "2" forms,
 * multi-statement batches, and explicit transactions. Tests that need data create their own table
 * name, because all tests in the collection share one database.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    /// <summary>
    /// SqlDb's query, statement and transaction jobs through the SQL Server stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class SqlDbTests
    {
        private readonly SqlServerFixture server;

        public SqlDbTests(SqlServerFixture server)
        {
            this.server = server;
        }

        private DataBase Table(string name)
        {
            DataBase db = this.server.Db();
            db.IsShowErr = true;
            db.ExecuteNonQuery("create table " + name + " (id integer primary key, name nvarchar(50), price float)");
            // Two statements in one call add pen at 1.5 and ink at 2. That gives 2 rows, a price
            // sum of 3.5 and "ink" first in descending id order.
            db.ExecuteNonQuery("insert into " + name + " (name, price) values ('pen', 1.5); insert into " + name + " (name, price) values ('ink', 2)");
            return db;
        }

        [Fact]
        public void IsCorrectConnTellsWhetherTheServerAnswers()
        {
            DataBase db = this.server.Db();
            Assert.True(db.IsCorrectConn());
            // The connection is expected to come back unopened, since the test opens it itself and
            // disposes it.
            using (SqlConnection conn = (SqlConnection)db.GetConnection())
            {
                conn.Open();
                Assert.Equal(ConnectionState.Open, conn.State);
            }
            // A one-second timeout and a port that nothing listens on make the check fail fast,
            // not after the usual wait.
            db.Timeout = 1;
            db.Server = "127.0.0.1," + SqlServerFixture.FreePort();
            Assert.False(db.IsCorrectConn());
        }

        [Fact]
        public void QueriesReturnTheRows()
        {
            DataBase db = this.Table("q_items");
            Assert.Equal("2", db.GetOneResult("select count(*) from q_items"));
            // A query that returns no row is expected to give an empty string, not null.
            Assert.Equal("", db.GetOneResult("select name from q_items where id = -1"));

            DataTable table = db.GetDataTable("select id, name, price from q_items order by id");
            Assert.Equal(2, table.Rows.Count);
            // The column declared integer is expected to come back as int, and the price 1.5 as a
            // double.
            Assert.Equal(typeof(int), table.Columns["id"].DataType);
            Assert.Equal("pen", table.Rows[0]["name"]);
            Assert.Equal(1.5, table.Rows[0]["price"]);

            DataSet set = db.GetDataSet("select name from q_items; select sum(price) as total from q_items");
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal(3.5, set.Tables[1].Rows[0]["total"]);

            using (SqlDataReader reader = db.GetDataReader("select name from q_items order by id desc"))
            {
                Assert.True(reader.Read());
                Assert.Equal("ink", reader.GetString(0));
            }
            // Disposing the reader is expected to close the connection that GetDataReader opened.
            Assert.Equal(ConnectionState.Closed, SqlServerFixture.LastConnectionState(db));
        }

        [Fact]
        public void StatementsReportWhetherTheyRan()
        {
            DataBase db = this.Table("s_items");
            // A statement that runs but changes 0 rows still counts as success here. The ByQty
            // form returns true only when at least one row changed.
            Assert.True(db.ExecuteNonQuery("update s_items set price = 3 where id = -1"));
            Assert.False(db.ExecuteNonQueryByQty("update s_items set price = 3 where id = -1"));
            Assert.True(db.ExecuteNonQueryByQty("update s_items set price = 3 where name = 'pen'"));
            Assert.Equal("3", db.GetOneResult("select price from s_items where name = 'pen'"));
        }

        [Fact]
        public void BadSqlFollowsIsShowErr()
        {
            DataBase db = this.server.Db();
            // With IsShowErr off, each method returns its failure value: false, "", a null table,
            // an empty DataSet or a null reader. With it on, the SqlException reaches the caller.
            db.IsShowErr = false;
            Assert.False(db.ExecuteNonQuery("update no_such_table set x = 1"));
            Assert.False(db.ExecuteNonQueryByQty("update no_such_table set x = 1"));
            Assert.Equal("", db.GetOneResult("select x from no_such_table"));
            Assert.Null(db.GetDataTable("select x from no_such_table"));
            Assert.Empty(db.GetDataSet("select x from no_such_table").Tables);
            Assert.Null(db.GetDataReader("select x from no_such_table"));
            Assert.False(db.ExecuteNonQueryMulti("update no_such_table set x = 1"));

            db.IsShowErr = true;
            Assert.Throws<SqlException>(() => db.ExecuteNonQuery("update no_such_table set x = 1"));
            Assert.Throws<SqlException>(() => db.GetDataTable("select x from no_such_table"));
            Assert.Throws<SqlException>(() => db.GetDataReader("select x from no_such_table"));
        }

        [Fact]
        public void SecondFormsUseTheSeparateSettings()
        {
            DataBase db = this.Table("n_items");
            // The second forms reach the same table as the first forms here, and a bad statement
            // throws SqlException.
            Assert.True(db.ExecuteNonQuery2("update n_items set price = 9"));
            Assert.Equal("9", db.GetOneResult2("select max(price) from n_items"));
            Assert.Throws<SqlException>(() => db.ExecuteNonQuery2("update no_such_table set x = 1"));
        }

        [Fact]
        public void ExecuteNonQueryMultiCommitsAllOrNone()
        {
            DataBase db = this.Table("m_items");
            // Two rows plus a and b make 4, and deleting a leaves 3. Both the params form and the
            // ArrayList form are checked.
            Assert.True(db.ExecuteNonQueryMulti("insert into m_items (name) values ('a')", "insert into m_items (name) values ('b')"));
            Assert.True(db.ExecuteNonQueryMulti(new ArrayList { "delete from m_items where name = 'a'" }));
            Assert.Equal("3", db.GetOneResult("select count(*) from m_items"));

            db.IsShowErr = false;
            // A failing statement undoes the earlier ones in its batch, so the insert of c and the
            // delete-all are both lost and the count stays 3.
            Assert.False(db.ExecuteNonQueryMulti("insert into m_items (name) values ('c')", "insert into no_such_table values (1)"));
            Assert.False(db.ExecuteNonQueryMulti(new ArrayList { "delete from m_items", "delete from no_such_table" }));
            Assert.Equal("3", db.GetOneResult("select count(*) from m_items"));
        }

        [Fact]
        public void TransactionCommandCommitsOrRollsBack()
        {
            DataBase db = this.Table("t_items");
            SqlCommand cmd = db.GetCmdWithTran();
            Assert.True(db.ExecuteNonQuery(cmd, "insert into t_items (name) values ('a')"));
            Assert.True(db.ExecuteNonQueryByQty(cmd, "update t_items set price = 5 where name = 'a'"));
            Assert.True(db.ExecuteNonQueryMulti(cmd, "insert into t_items (name) values ('b')", "insert into t_items (name) values ('c')"));
            // The two seeded rows plus a, b and c make 5, all still uncommitted.
            Assert.Equal("5", db.GetOneResult(cmd, "select count(*) from t_items"));
            Assert.Equal(5, db.GetDataTable(cmd, "select * from t_items").Rows.Count);
            Assert.Single(db.GetDataSet(cmd, "select * from t_items").Tables);
            // The reader on the same command sees the uncommitted row a with its updated price 5.
            using (SqlDataReader reader = db.GetDataReader(cmd, "select name from t_items where price = 5"))
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader.GetString(0));
            }
            db.CommitWithTran(cmd);
            Assert.Equal("5", db.GetOneResult("select count(*) from t_items"));

            cmd = db.GetCmdWithTran();
            // Inside the transaction the table reads as empty, and the rollback brings the count
            // back to 5.
            Assert.True(db.ExecuteNonQuery(cmd, "delete from t_items"));
            Assert.Equal("0", db.GetOneResult(cmd, "select count(*) from t_items"));
            db.RollBackAndClose(cmd);
            Assert.Equal("5", db.GetOneResult("select count(*) from t_items"));
        }
    }
}
