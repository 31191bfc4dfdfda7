/*
 * Each test makes its own table and procedure in the database of the SqlServerFixture passed to
 * the constructor. The tests check procedure calls with and without a caller's transaction, saving
 * a changed DataTable with updateDataset, and logging. Table names differ per test because all
 * tests in the SqlServer collection share one fixture. xUnit runs them one after another, not in
 * parallel.
 */
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace TELLEVAN.DataBase.Tests
{
    /// <summary>
    /// Stored procedures, updateDataset and WriteToDbLog through the SQL Server stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class ProcedureTests
    {
        private readonly SqlServerFixture server;

        public ProcedureTests(SqlServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// A table and a procedure that adds a row to it, selects it and the row count, and returns
        /// twice the quantity (7 when none is given).
        /// </summary>
        private DataBase Procedure(string name)
        {
            DataBase db = this.server.Db();
            db.IsShowErr = true;
            // The procedure's insert leaves id out, so the table is expected to number its rows
            // itself.
            db.ExecuteNonQuery("create table " + name + " (id integer primary key, name nvarchar(50), qty int)");
            // The procedure gives two result sets, the inserted row and then the count, which
            // GetDataSetByProcedure is expected to return as Tables[0] and Tables[1].
            db.ExecuteNonQuery("create procedure sp_" + name + " @name nvarchar(50), @qty int = 7 as " +
                "insert into " + name + " (name, qty) values (@name, @qty); select * from " + name + " where name = @name; " +
                "select count(*) as n from " + name + "; return @qty * 2");
            return db;
        }

        [Fact]
        public void GetOneResultByProcedureGivesTheReturnCode()
        {
            DataBase db = this.Procedure("p_one");
            // Quantity 3 returns 6. With the quantity left out, the default 7 returns 14, and the
            // next query reads the stored 7 back.
            Assert.Equal("6", db.GetOneResultByProcedure("sp_p_one", "a", 3));
            Assert.Equal("14", db.GetOneResultByProcedure("sp_p_one", "b"));
            Assert.Equal("7", db.GetOneResult("select qty from p_one where name = 'b'"));
            db.IsShowErr = false;
            // With IsShowErr off, a missing procedure is expected to give "-1" rather than throw.
            Assert.Equal("-1", db.GetOneResultByProcedure("sp_no_such_procedure", "a"));
        }

        [Fact]
        public void ProceduresGiveTheirResultSets()
        {
            DataBase db = this.Procedure("p_sets");
            // The quantity is passed as the string "4" and is expected back as the int 4 from the
            // int column.
            DataTable table = db.GetDataTableByProcedure("sp_p_sets", "a", "4");
            Assert.Equal(4, table.Rows[0]["qty"]);
            DataSet set = db.GetDataSetByProcedure("sp_p_sets", "b", "5");
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal("b", set.Tables[0].Rows[0]["name"]);
            // "a" and then "b" were added to this table, so the count in the second result set is
            // 2.
            Assert.Equal(2, set.Tables[1].Rows[0]["n"]);
        }

        [Fact]
        public void ProceduresRunInTheCallersTransaction()
        {
            DataBase db = this.Procedure("p_tran");
            // Every call below passes this command, so all work is expected to stay inside one
            // transaction until CommitWithTran or RollBackAndClose ends it.
            SqlCommand cmd = db.GetCmdWithTran();
            Assert.Equal("2", db.GetOneResultByProcedure(cmd, "sp_p_tran", "a", 1));
            Assert.Equal("4", db.GetOneResultByProcedure(cmd, "sp_p_tran", "b", 2));
            Assert.Equal("c", db.GetDataTableByProcedure(cmd, "sp_p_tran", "c", "3").Rows[0]["name"]);
            Assert.Equal(2, db.GetDataSetByProcedure(cmd, "sp_p_tran", "d", "4").Tables.Count);
            // Inside the transaction the four uncommitted rows a, b, c and d are already visible.
            Assert.Equal("4", db.GetOneResult(cmd, "select count(*) from p_tran"));
            db.CommitWithTran(cmd);
            Assert.Equal("4", db.GetOneResult("select count(*) from p_tran"));

            cmd = db.GetCmdWithTran();
            db.GetOneResultByProcedure(cmd, "sp_p_tran", "e", 1);
            db.GetDataSetByProcedure(cmd, "sp_p_tran", "f", "1");
            // Rolling back drops e and f, so the committed count stays 4.
            db.RollBackAndClose(cmd);
            Assert.Equal("4", db.GetOneResult("select count(*) from p_tran"));
        }

        /// <summary>
        /// Makes one change of each kind, an edit, a delete and an insert, so saving the table must
        /// update, delete and insert rows.
        /// </summary>
        private static void Change(DataTable table)
        {
            table.Rows[0]["name"] = "changed";
            table.Rows[1].Delete();
            DataRow row = table.NewRow();
            row["name"] = "added";
            row["qty"] = 9;
            table.Rows.Add(row);
        }

        [Fact]
        public void UpdateDatasetSavesTheTablesChanges()
        {
            DataBase db = this.Procedure("p_save");
            db.ExecuteNonQueryMulti("insert into p_save (name, qty) values ('a', 1)", "insert into p_save (name, qty) values ('b', 2)");
            DataTable table = db.GetDataTable("select * from p_save order by id");
            Change(table);
            // "a" becomes "changed", "b" is deleted and "added" is inserted, so the names read
            // back are "changed,added". Afterwards the connection is expected to be closed again.
            db.updateDataset(table, "select * from p_save");
            Assert.Equal(ConnectionState.Closed, SqlServerFixture.LastConnectionState(db));
            Assert.Equal("changed,added", db.GetOneResult("select group_concat(name) from p_save"));
        }

        [Fact]
        public void UpdateDatasetWithACommandFollowsItsTransaction()
        {
            DataBase db = this.Procedure("p_cmdsave");
            db.ExecuteNonQueryMulti("insert into p_cmdsave (name, qty) values ('a', 1)", "insert into p_cmdsave (name, qty) values ('b', 2)");
            DataTable table = db.GetDataTable("select * from p_cmdsave order by id");
            Change(table);
            SqlCommand cmd = db.GetCmdWithTran();
            // Saves a copy first. The copy keeps the rows' pending states, and the original is
            // left untouched, so it can still be saved after this rollback.
            db.updateDataset(cmd, table.Copy(), "select * from p_cmdsave");
            db.RollBackAndClose(cmd);
            Assert.Equal("a,b", db.GetOneResult("select group_concat(name) from p_cmdsave"));

            cmd = db.GetCmdWithTran();
            db.updateDataset(cmd, table, "select * from p_cmdsave");
            db.CommitWithTran(cmd);
            Assert.Equal("changed,added", db.GetOneResult("select group_concat(name) from p_cmdsave"));
        }

        [Fact]
        public void WriteToDbLogStoresTheEntry()
        {
            DataBase db = this.server.Db();
            // The description contains an apostrophe, to check that the text is stored unchanged.
            // The returned id is expected to be positive and to find the new row.
            int id = db.WriteToDbLog(12, "10.1.2.3", 5, "it's done", 3);
            Assert.True(id > 0);
            DataTable row = db.GetDataTable("select * from sysLog where iLogID = " + id);
            Assert.Equal("10.1.2.3", row.Rows[0]["cIP"]);
            // Compared as text, so the check does not depend on that column's type.
            Assert.Equal("12", row.Rows[0]["sysUsercode"].ToString());
            Assert.Equal(5, row.Rows[0]["sysFunCode"]);
            Assert.Equal("it's done", row.Rows[0]["cDescription"]);
            Assert.Equal(3, row.Rows[0]["iLogType"]);

            // In the fixture's "nolog" database logging is expected to fail. Even with IsShowErr
            // on, the failure shows only as the return value -1, with no exception.
            DataBase empty = this.server.Db("nolog");
            empty.IsShowErr = true;
            Assert.Equal(-1, empty.WriteToDbLog(12, "10.1.2.3", 5, "lost", 1));
        }
    }
}
