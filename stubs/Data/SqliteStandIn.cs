// Shared engine of the database stand-ins (OleDb.cs = Jet OLE DB, SqlClient.cs = SQL Server): both run the
// code's own SQL on SQLite files through Mono.Data.Sqlite (Debian's libmono-sqlite4.0-cil).
// File rules (SqliteStandIn.DatabaseFile):
//   Jet:        "Data Source=" is the database file, a Windows path; '\' is read as a separator ('/').
//   SQL Server: "Server=" (or Data Source=) names a folder; each database ("database=" or Initial Catalog=,
//               default "master") is the SQLite file <folder>/<database>.db. '\' in the folder is read as '/'.
//               Logins (uid/pwd, Integrated security) are accepted and not checked.
// Neither stand-in creates a missing file: create databases with SqliteStandIn.CreateDatabase(file, Schema.sql).
// SQL rewriting (only what SQLite lacks): TOP n -> LIMIT n, N'..' -> '..', SCOPE_IDENTITY() and @@IDENTITY ->
// last_insert_rowid(); parameter markers (? and @name) are renamed to @p0, @p1, ... and bound by the caller's rule.
// Values come back typed by the declared column type: INTEGER/BIGINT -> Int64, INT -> Int32, BOOLEAN/BIT ->
// Boolean, TEXT -> String (dates are TEXT). Bound values: bool -> 1/0, DateTime -> "yyyy-MM-dd HH:mm:ss".
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace DataStandIns
{
    /// <summary>Helpers for callers (tests, example): where a connection string's data lives, and plain SQLite access.</summary>
    public static class SqliteStandIn
    {
        /// <summary>Jet Windows path as a file path: backslashes become '/'.</summary>
        public static string MapPath(string windowsPath) { return (windowsPath ?? "").Trim().Replace('\\', '/'); }

        /// <summary>SQL Server database file: &lt;server folder&gt;/&lt;database&gt;.db.</summary>
        public static string SqlServerFile(string server, string database)
        {
            return Path.Combine(MapPath(server), (string.IsNullOrEmpty(database) ? "master" : database.Trim()) + ".db");
        }

        /// <summary>The SQLite file behind a Jet ("Provider=...") or SQL Server connection string.</summary>
        public static string DatabaseFile(string connectionString)
        {
            var b = new System.Data.Common.DbConnectionStringBuilder();
            b.ConnectionString = connectionString ?? "";
            if (b.ContainsKey("Provider")) return MapPath(Get(b, "Data Source"));
            return SqlServerFile(Get(b, "Server", "Data Source", "Address", "Addr", "Network Address"), Get(b, "Database", "Initial Catalog"));
        }

        internal static string Get(System.Data.Common.DbConnectionStringBuilder b, params string[] keys)
        {
            object v;
            foreach (string k in keys) if (b.TryGetValue(k, out v) && v != null) return v.ToString();
            return "";
        }

        /// <summary>Creates (or opens) the SQLite file and runs plain SQLite SQL on it, e.g. the text of Schema.sql.</summary>
        public static void CreateDatabase(string file, string schemaSql)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            if (!File.Exists(file)) SqliteConnection.CreateFile(file);
            Execute(file, schemaSql);
        }

        /// <summary>Runs plain SQLite SQL (no rewriting) on an existing file; returns the rows changed.</summary>
        public static int Execute(string file, string sql)
        {
            using (var s = new SqliteSession(file))
                return s.Run(new List<Stmt> { new Stmt { Text = sql } }, null, 30000).Affected;
        }

        /// <summary>Runs a plain SQLite query (no rewriting) on an existing file and returns its rows.</summary>
        public static DataTable Query(string file, string sql)
        {
            using (var s = new SqliteSession(file))
            {
                var r = s.Run(new List<Stmt> { new Stmt { Text = sql } }, null, 30000);
                return r.Tables.Count > 0 ? r.Tables[0] : new DataTable();
            }
        }
    }

    /// <summary>One statement of a batch and the parameter markers (@pN) it uses.</summary>
    internal sealed class Stmt
    {
        public string Text;
        public List<string> Markers = new List<string>();
    }

    /// <summary>What a batch produced: its result sets and the rows changed by its statements (-1 if none changed rows).</summary>
    internal sealed class BatchResult
    {
        public List<DataTable> Tables = new List<DataTable>();
        public int Affected = -1;
    }

    /// <summary>Rewrites Jet / T-SQL text for SQLite, statement by statement.</summary>
    internal static class SqlRewriter
    {
        /// <summary>bind(name) gets "@name" for @name markers, null for '?', and returns the SQLite marker (@pN).</summary>
        internal static List<Stmt> Translate(string sql, Func<string, string> bind)
        {
            var list = new List<Stmt>();
            var cur = new Stmt();
            var sb = new StringBuilder();
            string top = null, prevWord = null;
            int i = 0, n = sql.Length;
            Action end = () =>
            {
                string s = sb.ToString().Trim();
                if (s.Length > 0) { cur.Text = top == null ? s : s + " LIMIT " + top; list.Add(cur); }
                cur = new Stmt(); sb.Clear(); top = null; prevWord = null;
            };
            while (i < n)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    int j = i + 1;
                    while (j < n) { if (sql[j] == close) { if (j + 1 < n && sql[j + 1] == close) j += 2; else break; } else j++; }
                    j = Math.Min(j + 1, n);
                    sb.Append(sql, i, j - i); i = j; prevWord = null; continue;
                }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    int j = sql.IndexOf('\n', i); if (j < 0) j = n;
                    i = j; continue;
                }
                if (c == ';') { end(); i++; continue; }
                if (c == '?' && bind != null) { string m = bind(null); cur.Markers.Add(m); sb.Append(m); i++; prevWord = null; continue; }
                if (c == '@')
                {
                    int j = i + 1;
                    bool sys = j < n && sql[j] == '@';
                    if (sys) j++;
                    int k = j; while (k < n && IsWord(sql[k])) k++;
                    string w = sql.Substring(j, k - j);
                    if (sys && w.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase)) { sb.Append("last_insert_rowid()"); i = k; continue; }
                    if (!sys && w.Length > 0 && bind != null) { string m = bind("@" + w); cur.Markers.Add(m); sb.Append(m); i = k; prevWord = null; continue; }
                    sb.Append(sql, i, k - i); i = k; continue;
                }
                if (IsWord(c))
                {
                    int j = i; while (j < n && IsWord(sql[j])) j++;
                    string w = sql.Substring(i, j - i);
                    if ((w == "N" || w == "n") && j < n && sql[j] == '\'') { i = j; continue; }
                    if (w.Equals("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase))
                    {
                        int k = SkipSpaces(sql, j);
                        if (k < n && sql[k] == '(') { int m = SkipSpaces(sql, k + 1); if (m < n && sql[m] == ')') { sb.Append("last_insert_rowid()"); i = m + 1; prevWord = null; continue; } }
                    }
                    if (w.Equals("TOP", StringComparison.OrdinalIgnoreCase) && top == null && prevWord != null &&
                        (prevWord.Equals("SELECT", StringComparison.OrdinalIgnoreCase) || prevWord.Equals("DISTINCT", StringComparison.OrdinalIgnoreCase)))
                    {
                        int k = SkipSpaces(sql, j), m = k;
                        while (m < n && char.IsDigit(sql[m])) m++;
                        if (m > k) { top = sql.Substring(k, m - k); i = m; continue; }
                    }
                    sb.Append(w); prevWord = w; i = j; continue;
                }
                if (!char.IsWhiteSpace(c)) prevWord = null;
                sb.Append(c); i++;
            }
            end();
            return list;
        }

        static bool IsWord(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#'; }
        static int SkipSpaces(string s, int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; return i; }
    }

    /// <summary>An open SQLite file: runs statements, binds values, loads result sets into DataTables.</summary>
    internal sealed class SqliteSession : IDisposable
    {
        internal readonly SqliteConnection Connection;
        internal readonly string File;
        internal SqliteTransaction Transaction;

        internal SqliteSession(string file)
        {
            File = file;
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = file;
            csb.Pooling = false;
            Connection = new SqliteConnection(csb.ConnectionString);
            Connection.Open();
        }

        int busyMs = -1;

        /// <summary>Runs the statements; a locked file is waited for up to busyMs, then SQLite reports Busy.</summary>
        internal BatchResult Run(List<Stmt> stmts, IDictionary<string, object> values, int busyMs)
        {
            var result = new BatchResult();
            if (busyMs != this.busyMs)
                using (var c = new SqliteCommand("PRAGMA busy_timeout = " + busyMs, Connection)) { c.ExecuteNonQuery(); this.busyMs = busyMs; }
            foreach (Stmt st in stmts)
            {
                using (var cmd = new SqliteCommand(st.Text, Connection))
                {
                    cmd.CommandTimeout = 0;
                    if (Transaction != null) cmd.Transaction = Transaction;
                    foreach (string m in st.Markers)
                        if (!cmd.Parameters.Contains(m)) cmd.Parameters.Add(new SqliteParameter(m, ToSqlite(values[m])));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        do { if (r.FieldCount > 0) result.Tables.Add(Load(r)); } while (r.NextResult());
                        if (IsDml(st.Text) && r.RecordsAffected >= 0) result.Affected = Math.Max(result.Affected, 0) + r.RecordsAffected;
                    }
                }
            }
            return result;
        }

        static bool IsDml(string sql)
        {
            string s = sql.TrimStart();
            foreach (string k in new[] { "INSERT", "UPDATE", "DELETE", "REPLACE" })
                if (s.StartsWith(k, StringComparison.OrdinalIgnoreCase) && (s.Length == k.Length || !char.IsLetterOrDigit(s[k.Length]))) return true;
            return false;
        }

        static object ToSqlite(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (v is decimal) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (v is Enum) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            if (v is char || v is Guid) return v.ToString();
            return v;
        }

        static DataTable Load(SqliteDataReader r)
        {
            var t = new DataTable();
            for (int i = 0; i < r.FieldCount; i++)
            {
                string name = r.GetName(i);
                if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
                string unique = name;
                for (int k = 1; t.Columns.Contains(unique); k++) unique = name + k;
                Type type = r.GetFieldType(i) ?? typeof(object);
                t.Columns.Add(unique, type == typeof(float) ? typeof(double) : type);
            }
            var row = new object[r.FieldCount];
            t.BeginLoadData();
            while (r.Read())
            {
                for (int i = 0; i < row.Length; i++)
                {
                    object v = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i);
                    Type ct = t.Columns[i].DataType;
                    if (!(v is DBNull) && v.GetType() != ct && ct != typeof(object))
                        v = Convert.ChangeType(v, ct, CultureInfo.InvariantCulture);
                    row[i] = v;
                }
                t.LoadDataRow(row, true);
            }
            t.EndLoadData();
            return t;
        }

        /// <summary>Fills a DataSet the way DbDataAdapter.Fill does: result k goes to table "name", "name1", ...</summary>
        internal static int Fill(DataSet ds, string name, List<DataTable> tables)
        {
            int rows = 0;
            for (int k = 0; k < tables.Count; k++)
            {
                string tn = k == 0 ? name : name + k;
                if (ds.Tables.Contains(tn)) ds.Tables[tn].Merge(tables[k], false, MissingSchemaAction.Add);
                else { tables[k].TableName = tn; ds.Tables.Add(tables[k]); }
                rows += tables[k].Rows.Count;
            }
            return rows;
        }

        internal static int Fill(DataTable dt, List<DataTable> tables)
        {
            if (tables.Count == 0) return 0;
            dt.Merge(tables[0], false, MissingSchemaAction.Add);
            return tables[0].Rows.Count;
        }

        /// <summary>SQLite's own error text (the last line of the message).</summary>
        internal static string Detail(SqliteException e)
        {
            string m = (e.Message ?? "").Trim();
            int k = m.LastIndexOf('\n');
            return k >= 0 ? m.Substring(k + 1).Trim() : m;
        }

        /// <summary>The name after "no such table: " / "no such column: " etc.</summary>
        internal static string After(string detail, string prefix)
        {
            int k = detail.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            return k < 0 ? null : detail.Substring(k + prefix.Length).Trim();
        }

        public void Dispose()
        {
            if (Transaction != null) { try { Transaction.Dispose(); } catch (Exception) { } Transaction = null; }
            Connection.Dispose();
        }
    }
}
