/*
 * Wraps SQL Server access for the DataBase base class in two families of calls. The first family
 * builds a new SqlConnection from connectionString on every call; most of these close it before
 * returning, while GetDataReader hands the open connection to its reader. The second family takes
 * a caller's SqlCommand and runs on that command's connection and transaction without opening or
 * closing anything. GetCmdWithTran starts a RepeatableRead transaction on the shared conn field
 * and returns a command for the second family, which the caller later ends with CommitWithTran or
 * RollBackAndClose. Most methods rethrow a caught exception only when IsShowErr is set; otherwise
 * they return a default such as false, null, an empty DataSet or "-1".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace TELLEVAN.DataBase
{
    /// <summary>
    /// SqlDb 包含对Sql Server数据库操作的方法。
    /// </summary>
    public class SqlDb : DataBase
    {
        /// <summary>
        /// Connection shared by the whole instance; most methods overwrite it with a fresh
        /// connection, so after GetCmdWithTran it only stays the transaction's connection until
        /// another connection-creating method runs.
        /// </summary>
        SqlConnection conn;
        /// <summary>
        /// SqlDb 类构造函数。
        /// </summary>
        public SqlDb()
        {
        }

        #region 公共方法
        /// <summary>
        /// 判断是否正确连接数据库。
        /// </summary>
        /// <returns></returns>
        public override bool IsCorrectConn()
        {
            // Tests the connection string by opening and closing a throwaway connection; any
            // exception, not only SqlException, turns into false.
            conn = new SqlConnection(this.connectionString);
            try
            {
                conn.Open();
                conn.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取一个数据库连接。
        /// </summary>
        /// <returns></returns>
        public override System.Object GetConnection()
        {
            // The returned connection is new and not yet opened; the caller owns it and must open
            // and close it. When hasInitialCon() is false the caller gets null instead.
            if (hasInitialCon())
            {
                return new SqlConnection(this.connectionString);
            }
            return null;
        }

        /// <summary>
        /// 为已开始一个事务的数据库连接返回cmd。
        /// </summary>
        /// <returns></returns>
        public override SqlCommand GetCmdWithTran()
        {
            // Reuses the shared connection if one exists, so a connection left in conn by an
            // earlier call is opened again here rather than replaced.
            if (conn == null)
            {
                conn = new SqlConnection(this.connectionString);
            }
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            SqlCommand command = new SqlCommand();
            // The transaction is bound to the returned command; every cmd overload run with it
            // executes inside this transaction until CommitWithTran or RollBackAndClose ends it.
            SqlTransaction tran = conn.BeginTransaction(IsolationLevel.RepeatableRead);
            command.Connection = conn;
            command.Transaction = tran;
            return command;
        }

        /// <summary>
        /// 回滚并关闭。
        /// </summary>
        /// <param name="cmd"></param>
        public override void RollBackAndClose(SqlCommand cmd)
        {
            // A command without a transaction is not rolled back; only the shared connection is
            // closed.
            if (cmd.Transaction != null)
            {
                // Rollback comes before the close because the transaction can only be ended on an
                // open connection.
                cmd.Transaction.Rollback();
                cmd.Connection.Close();
            }
            // The shared field is closed as well, which also covers a connection that another
            // method put into conn after GetCmdWithTran.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 提交并关闭。
        /// </summary>
        /// <param name="cmd"></param>
        public override void CommitWithTran(SqlCommand cmd)
        {
            // Mirrors RollBackAndClose: commit on the command's own transaction and connection
            // first, then close whatever connection the shared field holds.
            if (cmd.Transaction != null)
            {
                cmd.Transaction.Commit();
                cmd.Connection.Close();
            }
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 执行SQL英即并返回含有一行一列的字符串。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override string GetOneResult(string sql)
        {
            // Empty string is the result for a null table, a table with no rows, or a first cell
            // holding DBNull or null. For example a query returning one row with the value 42 in
            // its first column yields "42".
            string result = "";
            DataTable tab = this.GetDataTable(sql);
            // The checks short-circuit left to right, so Rows[0] is only read once the table is
            // known to have at least one row.
            if ((tab != null) && tab.Rows.Count > 0 && !System.Object.Equals(tab.Rows[0][0], DBNull.Value) && tab.Rows[0][0] != null)
            {
                result = tab.Rows[0][0].ToString();
            }
            return result;
        }

        /// <summary>
        /// 执行SQL语句并返回DataTable。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override DataTable GetDataTable(string sql)
        {
            // Only the first result set is returned; when GetDataSet produced no table at all, for
            // example after a swallowed error or with hasInitialCon() false, the result is null.
            DataSet ds = GetDataSet(sql);
            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// 执行SQL语句并返回DataSet。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override DataSet GetDataSet(string sql)
        {
            // An empty DataSet is the fallback result whenever the connection is not initialised
            // or an error is swallowed.
            DataSet ds = new DataSet();
            if (hasInitialCon())
            {
                // The connection is not opened here; Fill opens a closed connection itself and
                // closes it again afterwards, so the explicit Close that follows has nothing left
                // to close.
                conn = new SqlConnection(this.connectionString);
                try
                {
                    SqlDataAdapter da = new SqlDataAdapter(sql, conn);
                    // The command timeout is taken from the connection's Connect Timeout setting
                    // rather than from the Timeout property the other methods use.
                    da.SelectCommand.CommandTimeout = conn.ConnectionTimeout;
                    // Each result set returned by the SQL becomes one table in the DataSet, in the
                    // order the server returns them.
                    da.Fill(ds);
                    conn.Close();
                }
                catch (SqlException Ex)
                {
                    // Only SqlException is caught; other exceptions from Fill reach the caller
                    // unchanged.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// 重新载入dataset。
        /// </summary>
        /// <param name="dt">要载入形成dataset的数据源</param>
        /// <param name="strSql">要执行的Sql语句</param>
        public override void updateDataset(DataTable dt, string strSql)
        {
            // The command builder attaches itself to the adapter and derives INSERT, UPDATE and
            // DELETE statements from the select text, so it must exist even though the variable is
            // never read again.
            System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter();
            System.Data.SqlClient.SqlCommandBuilder builder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
            conn = new SqlConnection(this.connectionString);
            System.Data.SqlClient.SqlCommand mycommand = conn.CreateCommand();
            // Unlike GetDataSet, this uses the Timeout property for the command.
            mycommand.CommandTimeout = this.Timeout;
            mycommand.CommandText = strSql;
            try
            {
                if (mycommand.Connection.State != ConnectionState.Open)
                {
                    mycommand.Connection.Open();
                }
                adapter.SelectCommand = mycommand;
                // Update writes each added, modified or deleted row of dt using the generated
                // statements; for example, with strSql "select * from T" and two added rows in dt,
                // two INSERTs run. The select has to return a key column for the builder to
                // generate UPDATE and DELETE.
                adapter.Update(dt);
                conn.Close();
            }
            catch (System.Data.SqlClient.SqlException Ex)
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
        }

        /// <summary>
        /// 执行SQL语句并返回SqlDataReader。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override System.Data.SqlClient.SqlDataReader GetDataReader(string sql)
        {
            // Stays null and is returned as null when a SqlException is swallowed because
            // IsShowErr is false.
            System.Data.SqlClient.SqlDataReader dr = null;
            conn = new SqlConnection(this.connectionString);
            System.Data.SqlClient.SqlCommand mycommand = conn.CreateCommand();
            mycommand.CommandTimeout = this.Timeout;
            mycommand.CommandText = sql;
            try
            {
                if (mycommand.Connection.State != ConnectionState.Open)
                {
                    mycommand.Connection.Open();
                }
                // The connection stays open while the reader is in use; the caller owns the reader
                // and must close it, which also closes this connection.
                dr = mycommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (System.Data.SqlClient.SqlException Ex)
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            return dr;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回第一行第一列的值。
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>string</returns>
        public override string GetOneResultByProcedure(string procedureName, params object[] parameters)
        {
            // "-1" is what the caller gets when hasInitialCon() is false or when an error is
            // swallowed.
            string ret = "-1";
            if (hasInitialCon())
            {
                // Reads the parameter names of the stored procedure from syscolumns. Single quotes
                // in the name are doubled so the name stays inside the string literal, e.g. O'x
                // becomes O''x, and a null name becomes an empty one.
                string getParaSql = "select [name],[type] from syscolumns where id=(select id from sysobjects where type='P' and name='" + (procedureName ?? "").Replace("'", "''") + "')";
                // This lookup runs through GetDataTable and so on its own connection, which it
                // assigns to conn; the next line then replaces conn again.
                DataTable dt = GetDataTable(getParaSql);
                conn = new SqlConnection(this.connectionString);
                System.Data.SqlClient.SqlCommand myCommand = conn.CreateCommand();
                myCommand.CommandTimeout = this.Timeout;
                myCommand.CommandText = procedureName;
                myCommand.CommandType = CommandType.StoredProcedure;
                // If the procedure is not found or has no parameters, nothing is bound and it is
                // called with only the return value parameter.
                if (dt != null && dt.Rows.Count > 0)
                {
                    int i, j = parameters.Length;
                    int c = dt.Rows.Count;
                    // Values are bound by position to names in the order the rows come back. Both
                    // counts limit the loop: with three procedure parameters and two values only
                    // the first two are bound, and with two parameters and three values the third
                    // value is dropped.
                    for (i = 0; i < j && i < c; i++)
                    {
                        myCommand.Parameters.AddWithValue(dt.Rows[i]["name"].ToString(), parameters[i]);
                    }
                }
                // A ReturnValue parameter receives the integer the procedure passes to RETURN; it
                // is read back as a string after execution.
                System.Data.SqlClient.SqlParameter outParam = myCommand.Parameters.Add("RetVal", SqlDbType.VarChar);
                outParam.Direction = ParameterDirection.ReturnValue;
                try
                {
                    conn.Open();
                    myCommand.ExecuteNonQuery();
                    conn.Close();
                    // The return value is read after the connection closes; output values stay on
                    // the parameter once the command has completed.
                    ret = myCommand.Parameters["RetVal"].Value.ToString();
                }
                catch (Exception Ex)
                {
                    // Catches every exception type, unlike the plain SQL methods that only catch
                    // SqlException.
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
                finally
                {
                    // The finally block closes the connection on the error path; on success it was
                    // already closed above.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回DataTable。
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>System.Data.DataTable</returns>
        public override DataTable GetDataTableByProcedure(string procedureName, params string[] parameters)
        {
            // Like GetDataTable, only the first table is returned, or null when no result set came
            // back.
            DataSet ds = GetDataSetByProcedure(procedureName, parameters);
            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回DataSet。
        /// </summary>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>System.Data.DataSet</returns>
        public override DataSet GetDataSetByProcedure(string procedureName, params string[] parameters)
        {
            // Stays empty when hasInitialCon() is false or an error is swallowed.
            System.Data.DataSet ds = new System.Data.DataSet();
            if (hasInitialCon())
            {
                string getParaSql = "select [name],[type] from syscolumns where id=(select id from sysobjects where type='P' and name='" + (procedureName ?? "").Replace("'", "''") + "')";
                DataTable dt = GetDataTable(getParaSql);
                conn = new SqlConnection(this.connectionString);
                System.Data.SqlClient.SqlCommand myCommand = conn.CreateCommand();
                myCommand.CommandTimeout = this.Timeout;
                myCommand.CommandText = procedureName;
                myCommand.CommandType = CommandType.StoredProcedure;
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Same positional binding as in GetOneResultByProcedure; the values here are
                    // strings, so each is sent as a string parameter whatever the procedure
                    // declares.
                    int i, j = parameters.Length;
                    int c = dt.Rows.Count;
                    for (i = 0; i < j && i < c; i++)
                    {
                        myCommand.Parameters.AddWithValue(dt.Rows[i]["name"].ToString(), parameters[i]);
                    }
                }
                // The return value parameter is added so the call matches the procedure signature,
                // but its value is never read here; only the result sets are kept.
                System.Data.SqlClient.SqlParameter outParam = myCommand.Parameters.Add("RetVal", SqlDbType.VarChar);
                outParam.Direction = ParameterDirection.ReturnValue;
                try
                {
                    conn.Open();
                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(myCommand);
                    da.Fill(ds);
                    conn.Close();
                }
                catch (Exception Ex)
                {
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return ds;
        }
        /// <summary>
        /// 执行SQL语句，如果有影响到数据库中的任何行数就返回True，反之则返回False。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override bool ExecuteNonQueryByQty(string sql)
        {
            // Stays 0 when the connection is not initialised or an error is swallowed, which then
            // reads as false.
            int iRow = 0;
            if (hasInitialCon())
            {
                conn = new SqlConnection(this.connectionString);
                try
                {
                    SqlCommand comm = new SqlCommand(sql, conn);
                    comm.CommandTimeout = this.Timeout;
                    conn.Open();
                    iRow = comm.ExecuteNonQuery();
                    conn.Close();
                }
                catch (SqlException Ex)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            // True only when at least one row was affected. ExecuteNonQuery returns -1 for
            // statements that report no row count, such as DDL or when NOCOUNT is on, so those
            // also give false.
            if (iRow > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 执行Sql语句，执行成功返回true，反之返回false。
        /// </summary>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override bool ExecuteNonQuery(string sql)
        {
            // Unlike ExecuteNonQueryByQty, success here means no exception, whatever the number of
            // affected rows.
            bool ret = false;
            if (hasInitialCon())
            {
                conn = new SqlConnection(this.connectionString);
                try
                {
                    SqlCommand comm = new SqlCommand(sql, conn);
                    comm.CommandTimeout = this.Timeout;
                    conn.Open();
                    comm.ExecuteNonQuery();
                    conn.Close();
                    ret = true;
                }
                catch (SqlException Ex)
                {
                    ret = false;
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs one statement with no time limit on a connection built from the server, database,
        /// username and password fields instead of connectionString. Any exception is rethrown
        /// regardless of IsShowErr, and false is returned only when hasInitialCon() is false.
        /// </summary>
        public override bool ExecuteNonQuery2(string sql)
        {
            bool ret = false;
            if (hasInitialCon())
            {
                conn = new SqlConnection();
                // Connect Timeout=0 makes opening wait without limit, and CommandTimeout 0 below
                // does the same for execution.
                conn.ConnectionString = "Persist Security Info=False;Integrated Security=False;Data Source=" + this.server +
                    ";Initial Catalog=" + this.database + ";User ID=" + this.username + ";Password=" + this.password + ";Connect Timeout=0;";
                SqlCommand comm = conn.CreateCommand();
                comm.CommandTimeout = 0;
                comm.CommandText = sql;
                try
                {
                    conn.Open();
                    comm.ExecuteNonQuery();
                    ret = true;
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the first column of the first row as a string using the same field-built
        /// connection and unlimited timeouts as ExecuteNonQuery2. It neither checks hasInitialCon()
        /// nor touches the shared conn field, since the local variable hides it, and every
        /// exception is rethrown.
        /// </summary>
        public override string GetOneResult2(string sql)
        {
            string ret = "";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = "Persist Security Info=False;Integrated Security=False;Data Source=" + this.server +
                 ";Initial Catalog=" + this.database + ";User ID=" + this.username + ";Password=" + this.password + ";Connect Timeout=0;";
            SqlCommand comm = conn.CreateCommand();
            comm.CommandTimeout = 0;
            comm.CommandText = sql;
            try
            {
                conn.Open();
                object result = comm.ExecuteScalar();
                // ExecuteScalar gives null when the query returns no rows, leaving the empty
                // string; a DBNull cell converts to an empty string as well.
                if (result != null)
                {
                    ret = result.ToString();
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return ret;
        }
        /// <summary>
        /// 执行多条Sql语句，支持事务。
        /// </summary>
        /// <param name="sqls">sql数组</param>
        /// <returns></returns>
        public override bool ExecuteNonQueryMulti(params string[] sqls)
        {
            // Runs every statement on one command inside a single RepeatableRead transaction, so
            // they either all commit or, on a SqlException, all roll back.
            bool ret = false;
            if (hasInitialCon())
            {
                conn = new SqlConnection(this.connectionString);
                SqlCommand comm = new SqlCommand();
                SqlTransaction tran = null;
                try
                {
                    conn.Open();
                    tran = conn.BeginTransaction(IsolationLevel.RepeatableRead);
                    comm.Connection = conn;
                    comm.Transaction = tran;
                    comm.CommandTimeout = this.Timeout;
                    // An empty array commits an empty transaction and returns true.
                    int j = sqls.Length;
                    for (int i = 0; i < j; i++)
                    {
                        comm.CommandText = sqls[i];
                        comm.ExecuteNonQuery();
                    }
                    tran.Commit();
                    conn.Close();
                    ret = true;
                }
                catch (SqlException Ex)
                {
                    ret = false;
                    if (conn.State == ConnectionState.Open)
                    {
                        // tran is still null when Open or BeginTransaction failed, and then there
                        // is nothing to roll back.
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        conn.Close();
                    }
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 执行多条Sql语句，支持事务。
        /// </summary>
        /// <param name="sqls">sql数组</param>
        /// <returns></returns>
        public override bool ExecuteNonQueryMulti(ArrayList sqls)
        {
            // Same transaction handling as the array overload; each list element is turned into
            // SQL text with ToString.
            bool ret = false;
            if (hasInitialCon())
            {
                conn = new SqlConnection(this.connectionString);
                SqlCommand comm = new SqlCommand();
                SqlTransaction tran = null;
                try
                {
                    conn.Open();
                    tran = conn.BeginTransaction(IsolationLevel.RepeatableRead);
                    comm.Connection = conn;
                    comm.Transaction = tran;
                    comm.CommandTimeout = this.Timeout;
                    int j = sqls.Count;
                    for (int i = 0; i < j; i++)
                    {
                        comm.CommandText = sqls[i].ToString();
                        comm.ExecuteNonQuery();
                    }
                    tran.Commit();
                    conn.Close();
                    ret = true;
                }
                catch (SqlException Ex)
                {
                    ret = false;
                    if (conn.State == ConnectionState.Open)
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        conn.Close();
                    }
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 执行SQL英即并返回含有一行一列的字符串。
        /// </summary>
        /// <param name="cmd">备用的SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override string GetOneResult(SqlCommand cmd, string sql)
        {
            // Same conversion as GetOneResult(string), but the query runs on the caller's command,
            // so it sees that command's transaction.
            string result = "";
            DataTable tab = this.GetDataTable(cmd, sql);
            if ((tab != null) && tab.Rows.Count > 0 && !System.Object.Equals(tab.Rows[0][0], DBNull.Value) && tab.Rows[0][0] != null)
            {
                result = tab.Rows[0][0].ToString();
            }
            return result;
        }

        /// <summary>
        /// 执行SQL语句并返回DataTable。
        /// </summary>
        /// <param name="cmd">备用的SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override DataTable GetDataTable(SqlCommand cmd, string sql)
        {
            // Returns null when the caller's command produced no result set.
            DataSet ds = GetDataSet(cmd, sql);
            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// 执行SQL语句并返回DataSet。
        /// </summary>
        /// <param name="cmd">备用的SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override DataSet GetDataSet(SqlCommand cmd, string sql)
        {
            // The caller's command text is replaced; the connection and transaction stay as the
            // caller set them, and Fill opens and closes the connection only if it was closed.
            DataSet ds = new DataSet();
            try
            {
                cmd.CommandText = sql;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
            }
            catch (SqlException Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            return ds;
        }

        /// <summary>
        /// 执行SQL语句，如果有影响到数据库中的任何行数就返回True，反之则返回False。
        /// </summary>
        /// <param name="cmd">备用的SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override bool ExecuteNonQueryByQty(SqlCommand cmd, string sql)
        {
            // Returns true only when rows were affected; a swallowed SqlException leaves 0 and
            // gives false.
            int iRow = 0;
            try
            {
                cmd.CommandText = sql;
                iRow = cmd.ExecuteNonQuery();
            }
            catch (SqlException Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            if (iRow > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 执行SQL语句，有影响返回True，反之返回False。
        /// </summary>
        /// <param name="cmd">备用的SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override bool ExecuteNonQuery(SqlCommand cmd, string sql)
        {
            // Although its name matches ExecuteNonQuery(string), this overload returns true only
            // for a positive affected-row count, not for mere success.
            int iRow = 0;
            try
            {
                cmd.CommandText = sql;
                iRow = cmd.ExecuteNonQuery();
            }
            catch (SqlException Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            if (iRow > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 执行多条Sql语句，实现数据库事务。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="sqls">sql数组</param>
        /// <returns></returns>
        public override bool ExecuteNonQueryMulti(SqlCommand cmd, params string[] sqls)
        {
            // No transaction of its own is started or ended here; the statements share whatever
            // transaction the caller's command carries, and rolling back after a failure is left
            // to the caller, for example through RollBackAndClose.
            bool ret = false;
            if (hasInitialCon())
            {
                try
                {
                    // Statements run in order and stop at the first SqlException, so earlier ones
                    // have already executed within the caller's transaction.
                    int j = sqls.Length;
                    for (int i = 0; i < j; i++)
                    {
                        cmd.CommandText = sqls[i];
                        cmd.ExecuteNonQuery();
                    }
                    ret = true;
                }
                catch (SqlException Ex)
                {
                    ret = false;
                    if (this.IsShowErr)
                    {
                        throw Ex;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回第一行第一列的值。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>string</returns>
        public override string GetOneResultByProcedure(SqlCommand cmd, string procedureName, params object[] parameters)
        {
            // "-1" is returned when the call fails and the error is swallowed.
            string ret = "-1";

            string getParaSql = "select [name],[type] from syscolumns where id=(select id from sysobjects where type='P' and name='" + (procedureName ?? "").Replace("'", "''") + "')";
            // The parameter lookup runs on the caller's command, before its CommandText and
            // CommandType are switched to the procedure.
            DataTable dt = GetDataTable(cmd, getParaSql);

            cmd.CommandText = procedureName;
            cmd.CommandType = CommandType.StoredProcedure;
            if (dt != null && dt.Rows.Count > 0)
            {
                int i, j = parameters.Length;
                int c = dt.Rows.Count;
                for (i = 0; i < j && i < c; i++)
                {
                    cmd.Parameters.AddWithValue(dt.Rows[i]["name"].ToString(), parameters[i]);
                }
            }
            // Added after the positional parameters; the finally block below clears all of them
            // again.
            System.Data.SqlClient.SqlParameter outParam = cmd.Parameters.Add("RetVal", SqlDbType.VarChar);
            outParam.Direction = ParameterDirection.ReturnValue;
            try
            {
                cmd.ExecuteNonQuery();
                ret = cmd.Parameters["RetVal"].Value.ToString();
            }
            catch (Exception Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            finally
            {
                // The caller's command is left fit for its next statement or procedure call.
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Clear();
            }
            return ret;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回DataTable。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>System.Data.DataTable</returns>
        public override DataTable GetDataTableByProcedure(SqlCommand cmd, string procedureName, params string[] parameters)
        {
            DataSet ds = GetDataSetByProcedure(cmd, procedureName, parameters);
            if (ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// 执行带参数的Sql存储过程并返回DataSet。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="procedureName">存储过程名称</param>
        /// <param name="parameters">参数数组</param>
        /// <returns>System.Data.DataSet</returns>
        public override DataSet GetDataSetByProcedure(SqlCommand cmd, string procedureName, params string[] parameters)
        {
            // Stays empty when the call fails and the error is swallowed.
            System.Data.DataSet ds = new System.Data.DataSet();

            string getParaSql = "select [name],[type] from syscolumns where id=(select id from sysobjects where type='P' and name='" + (procedureName ?? "").Replace("'", "''") + "')";
            // The parameter lookup uses GetDataTable(string), which opens its own connection and
            // assigns it to conn, so it runs outside the caller's transaction.
            DataTable dt = GetDataTable(getParaSql);
            cmd.CommandText = procedureName;
            cmd.CommandType = CommandType.StoredProcedure;
            if (dt != null && dt.Rows.Count > 0)
            {
                int i, j = parameters.Length;
                int c = dt.Rows.Count;
                for (i = 0; i < j && i < c; i++)
                {
                    cmd.Parameters.AddWithValue(dt.Rows[i]["name"].ToString(), parameters[i]);
                }
            }
            System.Data.SqlClient.SqlParameter outParam = cmd.Parameters.Add("RetVal", SqlDbType.VarChar);
            outParam.Direction = ParameterDirection.ReturnValue;
            try
            {
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                da.Fill(ds);
            }
            catch (Exception Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            finally
            {
                // Restores the caller's command to plain text with no parameters, as
                // GetOneResultByProcedure does, whether Fill succeeded or not.
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Clear();
            }
            return ds;
        }

        /// <summary>
        /// 重新载入dataset。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="dt">要载入形成dataset的数据源</param>
        /// <param name="strSql">要执行的Sql语句</param>
        public override void updateDataset(SqlCommand cmd, DataTable dt, string strSql)
        {
            System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter();
            // The builder must be created for the adapter to get generated INSERT, UPDATE and
            // DELETE statements; here they run on the caller's command's connection.
            System.Data.SqlClient.SqlCommandBuilder builder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
            cmd.CommandText = strSql;
            try
            {
                // Update applies dt's pending row changes using the caller's command as the select
                // the statements are derived from.
                adapter.SelectCommand = cmd;
                adapter.Update(dt);
            }
            catch (System.Data.SqlClient.SqlException Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
        }

        /// <summary>
        /// 执行SQL语句并返回SqlDataReader。
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="sql">待执行的SQL语句</param>
        /// <returns></returns>
        public override System.Data.SqlClient.SqlDataReader GetDataReader(SqlCommand cmd, string sql)
        {
            // Returned as null when a SqlException is swallowed.
            System.Data.SqlClient.SqlDataReader dr = null;
           
            cmd.CommandText = sql;
            try
            {
                // Without CommandBehavior.CloseConnection the reader leaves the caller's
                // connection open after it is closed, and the reader must be closed before that
                // connection can run another command.
                dr = cmd.ExecuteReader();
            }
            catch (System.Data.SqlClient.SqlException Ex)
            {
                if (this.IsShowErr)
                {
                    throw Ex;
                }
            }
            return dr;
        }
        #endregion 公共方法

        /// <summary>
        /// 将日志写入数据库。
        /// </summary>
        /// <param name="sysUsercode">当前操作用户编号</param>
        /// <param name="cIP">当前操作用户IP</param>
        /// <param name="sysFunCode">操作对应的功能模块的编号</param>
        /// <param name="cDescription">操作说明</param>
        /// <param name="iLogType">日志类型</param>
        /// <returns></returns>
        public override int WriteToDbLog(decimal sysUsercode, string cIP, int sysFunCode, string cDescription, int iLogType)
        {
            // The id returned by the procedure is parsed as an integer; any failure, including a
            // non-numeric or null result, leaves -1.
            int iNewLogID = -1;//执行出错时返回-1
            // The procedure is called through a parameterised exec text, so the values travel as
            // parameters rather than as part of the SQL.
            string Sql = "exec spWriteToLog @sysUsercode=@sysUsercode,@cIP=@cIP,@sysFunCode=@sysFunCode,@cDescription=@cDescription,@iLogType=@iLogType";
            conn = new SqlConnection(this.connectionString);
            SqlCommand comm = new SqlCommand(Sql, conn);
            comm.Parameters.AddWithValue("@sysUsercode", sysUsercode);
            comm.Parameters.AddWithValue("@cIP", cIP ?? "");
            comm.Parameters.AddWithValue("@sysFunCode", sysFunCode);
            comm.Parameters.AddWithValue("@cDescription", cDescription);
            comm.Parameters.AddWithValue("@iLogType", iLogType);
            // A fixed 600-second limit is used here instead of the Timeout property.
            comm.CommandTimeout = 600;
            // Error display and log writing are switched off for the duration of the call and
            // restored afterwards, so a failing log write is never reported and cannot trigger
            // another log write.
            bool old = IsShowErr;
            IsShowErr = false;
            bool old2 = IsWriteToLog;
            IsWriteToLog = false;
            try
            {
                conn.Open();
                // ExecuteScalar reads the first column of the first row the procedure returns,
                // which is expected to be the new log id.
                iNewLogID = Int32.Parse(comm.ExecuteScalar().ToString());

            }
            catch
            {

            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            // The saved flags are restored after the finally block, which runs on both success and
            // the swallowed failure path.
            IsShowErr = old;
            IsWriteToLog = old2;
            return iNewLogID;
        }
    }
}
