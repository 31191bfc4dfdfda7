// Part of the SQL Server stand-in (see Program.cs): runs T-SQL batches in SQLite. Statements go
// to SQLite as they are; SET FMTONLY / NO_BROWSETABLE, EXEC, RETURN and CREATE PROCEDURE are
// handled here, procedures being kept in sysobjects, syscolumns and syscomments as in SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// An error that goes back to the client as an ERROR token.
    /// </summary>
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            this.Number = number;
        }
    }

    /// <summary>
    /// One result set; BaseTables, BaseColumns and Keys are filled in browse mode only.
    /// </summary>
    public class ResultSet
    {
        public string[] Names, DeclaredTypes, BaseTables, BaseColumns;
        public bool[] Keys;
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// The end of one statement: its row count (-1 when none), inside a procedure or not.
    /// </summary>
    public class Done
    {
        public long Count;
        public bool InProc, IsSelect;
    }

    /// <summary>
    /// The end of a procedure run by EXEC inside a batch, with its return status.
    /// </summary>
    public class ProcDone
    {
        public int Status;
    }

    public sealed class Engine : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly Regex ProcedureHeader = new Regex(@"^\s*create\s+proc(?:edure)?\s+([\w.\[\]]+)(.*?)(?<![@\w])as\b", Options);

        /// <summary>
        /// What the statements run so far have given: ResultSet, Done and ProcDone objects.
        /// </summary>
        public readonly List<object> Output = new List<object>();

        public bool FmtOnly, BrowseMode;

        private readonly SqliteConnection db;

        public Engine(string dataFolder, string catalog)
        {
            // A catalog with no file gets a new empty one, because SQLite creates the file on
            // open. So, unlike SQL Server, a database that was never created can still be opened.
            this.db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, catalog + ".db") + ";Pooling=False");
            this.db.Open();
            using (SqliteCommand cmd = this.Command("pragma journal_mode=wal; create table if not exists sysobjects (id integer primary key, name text, type text); " +
                "create table if not exists syscolumns (id integer, colid integer, name text, type text); create table if not exists syscomments (id integer, text text)", NoParameters()))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static Dictionary<string, object> NoParameters()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            this.db.Dispose();
        }

        /// <summary>
        /// Runs BEGIN, COMMIT or ROLLBACK for a transaction manager request.
        /// </summary>
        public void Transaction(string statement)
        {
            using (SqliteCommand cmd = this.Command(statement, NoParameters()))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a batch; gives the status of a RETURN, or null when the batch ends without one.
        /// </summary>
        public int? RunBatch(string sql, Dictionary<string, object> parameters, bool inProc = false)
        {
            string masked = Mask(sql);
            // Only CREATE PROCEDURE is taken here. ALTER PROCEDURE and DROP PROCEDURE go on to
            // SQLite, which has no procedures, so unlike SQL Server a stored procedure cannot be
            // changed or dropped.
            if (ProcedureHeader.IsMatch(masked))
            {
                this.CreateProcedure(sql, masked);
                this.Output.Add(new Done { Count = -1, InProc = inProc });
                return null;
            }
            // SqlClient sends SET FMTONLY and NO_BROWSETABLE after a statement without a semicolon.
            foreach (Match set in Regex.Matches(masked, @"\s(?=set\s+(?:fmtonly|no_browsetable)\b)", Options))
            {
                masked = masked.Remove(set.Index, 1).Insert(set.Index, ";");
            }
            foreach (int[] part in Split(masked, ';'))
            {
                string statementMasked = masked.Substring(part[0], part[1]);
                int lead = statementMasked.Length - statementMasked.TrimStart().Length;
                statementMasked = statementMasked.Trim();
                if (statementMasked.Length > 0)
                {
                    int? status = this.RunStatement(sql.Substring(part[0] + lead, statementMasked.Length), statementMasked, parameters, inProc);
                    if (status.HasValue)
                    {
                        return status;
                    }
                }
            }
            return null;
        }

        private int? RunStatement(string statement, string masked, Dictionary<string, object> parameters, bool inProc)
        {
            string verb = Regex.Match(masked, @"^\w*").Value.ToLowerInvariant();
            if (verb == "set")
            {
                Match set = Regex.Match(masked, @"^set\s+(fmtonly|no_browsetable)\s+(on|off)", Options);
                if (set.Success && set.Groups[1].Value.ToLowerInvariant() == "fmtonly")
                {
                    this.FmtOnly = set.Groups[2].Value.ToLowerInvariant() == "on";
                }
                else if (set.Success)
                {
                    this.BrowseMode = set.Groups[2].Value.ToLowerInvariant() == "on";
                }
                // Any other SET, SET NOCOUNT ON among them, is ignored without error, whereas SQL
                // Server applies it.
                return null;
            }
            if (verb == "return")
            {
                string expression = statement.Substring(6).Trim();
                return expression.Length == 0 ? 0 : Convert.ToInt32(this.Evaluate(expression, parameters));
            }
            if (verb == "exec" || verb == "execute")
            {
                this.Exec(statement, masked, parameters);
                return null;
            }
            if (this.FmtOnly && verb != "select")
            {
                return null;
            }
            this.Query(statement, parameters, inProc);
            return null;
        }

        private void Query(string statement, Dictionary<string, object> parameters, bool inProc)
        {
            using (SqliteCommand cmd = this.Command(statement, parameters))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    this.Output.Add(new Done { Count = reader.RecordsAffected, InProc = inProc });
                    return;
                }
                int n = reader.FieldCount;
                ResultSet rs = new ResultSet { Names = new string[n], DeclaredTypes = new string[n] };
                for (int i = 0; i < n; i++)
                {
                    rs.Names[i] = reader.GetName(i);
                    rs.DeclaredTypes[i] = "";
                    try
                    {
                        rs.DeclaredTypes[i] = reader.GetDataTypeName(i);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (this.BrowseMode)
                {
                    DataTable schema = reader.GetSchemaTable();
                    rs.BaseTables = new string[n];
                    rs.BaseColumns = new string[n];
                    rs.Keys = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        rs.BaseTables[i] = schema.Rows[i]["BaseTableName"] as string;
                        rs.BaseColumns[i] = schema.Rows[i]["BaseColumnName"] as string;
                        rs.Keys[i] = schema.Rows[i]["IsKey"] is bool key && key;
                    }
                }
                while (!this.FmtOnly && reader.Read())
                {
                    object[] row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rs.Rows.Add(row);
                }
                this.Output.Add(rs);
                this.Output.Add(new Done { Count = rs.Rows.Count, InProc = inProc, IsSelect = true });
            }
        }

        /// <summary>
        /// EXEC NAME [@p =] value, ...: each value is evaluated here, then the procedure runs.
        /// </summary>
        private void Exec(string statement, string masked, Dictionary<string, object> parameters)
        {
            Match exec = Regex.Match(masked, @"^exec(?:ute)?\s+([\w.\[\]]+)\s*", Options);
            Dictionary<string, object> named = NoParameters();
            List<object> positional = new List<object>();
            string args = statement.Substring(exec.Length), argsMasked = masked.Substring(exec.Length);
            foreach (int[] part in Split(argsMasked, ','))
            {
                string arg = args.Substring(part[0], part[1]);
                Match name = Regex.Match(argsMasked.Substring(part[0], part[1]), @"^\s*(@\w+)\s*=");
                if (name.Success)
                {
                    named[name.Groups[1].Value] = this.Evaluate(arg.Substring(name.Length), parameters);
                }
                else if (arg.Trim().Length > 0)
                {
                    positional.Add(this.Evaluate(arg, parameters));
                }
            }
            this.Output.Add(new ProcDone { Status = this.RunProcedure(exec.Groups[1].Value, named, positional) });
        }

        /// <summary>
        /// Runs a stored procedure: arguments bound by position first, then by name, then the
        /// declared defaults; gives its return status.
        /// </summary>
        public int RunProcedure(string name, Dictionary<string, object> named, List<object> positional)
        {
            name = ObjectName(name);
            string text = null;
            using (SqliteCommand cmd = this.Command("select c.text from sysobjects o join syscomments c on c.id = o.id where o.type = 'P' and o.name = @name collate nocase", NoParameters()))
            {
                cmd.Parameters.AddWithValue("@name", name);
                text = cmd.ExecuteScalar() as string;
            }
            if (text == null)
            {
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            }
            string masked = Mask(text);
            Match header = ProcedureHeader.Match(masked);
            Dictionary<string, object> parameters = NoParameters();
            int i = 0;
            // Positional arguments beyond the declared parameters are dropped without error, and
            // so are names that no parameter declares; SQL Server rejects both.
            foreach (string[] declaration in ParseParameters(text, masked, header.Groups[2]))
            {
                object value;
                if (i < positional.Count)
                {
                    parameters[declaration[0]] = positional[i];
                }
                else if (named.TryGetValue(declaration[0], out value))
                {
                    parameters[declaration[0]] = value;
                }
                else if (declaration[2] != null)
                {
                    parameters[declaration[0]] = this.Evaluate(declaration[2], NoParameters());
                }
                else
                {
                    throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + declaration[0] + "', which was not supplied.");
                }
                i++;
            }
            return this.RunBatch(text.Substring(header.Length), parameters, true) ?? 0;
        }

        private void CreateProcedure(string sql, string masked)
        {
            Match header = ProcedureHeader.Match(masked);
            string name = ObjectName(header.Groups[1].Value);
            // Only procedures are entered in sysobjects; tables made in SQLite are not. So a
            // procedure may take a table's name here, unlike SQL Server, which raises 2714 for
            // that too.
            using (SqliteCommand cmd = this.Command("select count(*) from sysobjects where name = @name collate nocase", NoParameters()))
            {
                cmd.Parameters.AddWithValue("@name", name);
                if ((long)cmd.ExecuteScalar() > 0)
                {
                    throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
                }
            }
            List<string[]> declarations = ParseParameters(sql, masked, header.Groups[2]);
            using (SqliteCommand cmd = this.Command("insert into sysobjects (name, type) values (@name, 'P'); select last_insert_rowid()", NoParameters()))
            {
                cmd.Parameters.AddWithValue("@name", name);
                long id = (long)cmd.ExecuteScalar();
                cmd.CommandText = "insert into syscolumns (id, colid, name, type) values (@id, @colid, @column, @type)";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@colid", 0);
                cmd.Parameters.AddWithValue("@column", "");
                cmd.Parameters.AddWithValue("@type", "");
                for (int i = 0; i < declarations.Count; i++)
                {
                    cmd.Parameters["@colid"].Value = i + 1;
                    cmd.Parameters["@column"].Value = declarations[i][0];
                    cmd.Parameters["@type"].Value = declarations[i][1];
                    cmd.ExecuteNonQuery();
                }
                cmd.CommandText = "insert into syscomments (id, text) values (@id, @text)";
                cmd.Parameters.AddWithValue("@text", sql.Trim());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The declarations between a procedure's name and AS: name, type and default (or null).
        /// </summary>
        private static List<string[]> ParseParameters(string sql, string masked, Group list)
        {
            List<string[]> declarations = new List<string[]>();
            string text = sql.Substring(list.Index, list.Length), textMasked = masked.Substring(list.Index, list.Length);
            Match parens = Regex.Match(textMasked, @"^\s*\((.*)\)\s*$", Options);
            if (parens.Success)
            {
                text = text.Substring(parens.Groups[1].Index, parens.Groups[1].Length);
                textMasked = parens.Groups[1].Value;
            }
            foreach (int[] part in Split(textMasked, ','))
            {
                // An OUT or OUTPUT marker is read past and dropped, so the parameter sends no
                // value back to the caller as it would in SQL Server.
                Match d = Regex.Match(textMasked.Substring(part[0], part[1]), @"^\s*(@\w+)\s+(.*?)(?:\s*=\s*(.*?))?(?:\s+(?:out|output))?\s*$", Options);
                if (d.Success)
                {
                    string declaration = text.Substring(part[0], part[1]);
                    declarations.Add(new string[] { d.Groups[1].Value, d.Groups[2].Value, d.Groups[3].Success ? declaration.Substring(d.Groups[3].Index, d.Groups[3].Length) : null });
                }
            }
            return declarations;
        }

        private object Evaluate(string expression, Dictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = this.Command("select " + expression, parameters))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            SqliteCommand cmd = this.db.CreateCommand();
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// [dbo].[name] and dbo.name both give name.
        /// </summary>
        private static string ObjectName(string name)
        {
            // Schema, database and server parts are dropped, so procedures of the same name in
            // different schemas are one object here, unlike SQL Server.
            string[] parts = name.Split('.');
            return parts[parts.Length - 1].Trim('[', ']');
        }

        /// <summary>
        /// The SQL with the inside of quotes, brackets and comments blanked out, so that the
        /// punctuation and keywords left are the statement's own; positions stay the same.
        /// </summary>
        private static string Mask(string sql)
        {
            StringBuilder masked = new StringBuilder(sql);
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                string end = c == '\'' ? "'" : c == '"' ? "\"" : c == '[' ? "]" : c == '-' && i + 1 < sql.Length && sql[i + 1] == '-' ? "\n" : c == '/' && i + 1 < sql.Length && sql[i + 1] == '*' ? "*/" : null;
                if (end == null)
                {
                    continue;
                }
                int close = sql.IndexOf(end, i + 1 + (end == "*/" ? 1 : 0), StringComparison.Ordinal);
                close = close < 0 ? sql.Length : close + end.Length - 1;
                bool comment = c == '-' || c == '/';
                for (int j = comment ? i : i + 1; j < (comment ? close + 1 : close) && j < sql.Length; j++)
                {
                    masked[j] = comment ? ' ' : '_';
                }
                i = close;
            }
            return masked.ToString();
        }

        /// <summary>
        /// Start and length of each part of masked text between separators outside parentheses.
        /// </summary>
        private static List<int[]> Split(string masked, char separator)
        {
            List<int[]> parts = new List<int[]>();
            int depth = 0, start = 0;
            for (int i = 0; i <= masked.Length; i++)
            {
                char c = i < masked.Length ? masked[i] : separator;
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (c == separator && depth == 0)
                {
                    parts.Add(new int[] { start, i - start });
                    start = i + 1;
                }
            }
            return parts;
        }
    }
}
