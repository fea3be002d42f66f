// Stand-in for System.Data.SqlClient (SQL Server). Compiled into VelreVel on non-Windows builds in place of
// System.Data's own SqlClient types (CS0436 expected there).
// Rules: "Server=" (or Data Source=, Address=) names a folder ('\' read as '/'); each database ("database=" or
// Initial Catalog=, default "master") is the SQLite file <Server>/<database>.db made from src/Schema.sql, e.g.
// Server=/tmp/sql;database=RBBACKUP -> /tmp/sql/RBBACKUP.db. A missing folder is error 53, a missing file 4060.
// Logins (uid/pwd, Integrated security=SSPI) are accepted and not checked.
// @name parameters bind by name (case-insensitive; a name not supplied is error 137).
// Stored procedures: the table __procedures (Name, Body) of the database holds each procedure's body in SQLite
// SQL with the @parameters; a result set whose columns are all named "@x" (SELECT ... AS [@ID]) assigns the
// output parameters @x instead of being returned. Unknown procedure 2812, missing parameter 201, extra 8144.
// Errors are SqlException with SQL Server's Number and text; a SQLite file that stays locked for CommandTimeout
// seconds (0, "infinite", waits 60 s) gives -2 (timeout). The SQL rewriting and value types are in SqliteStandIn.cs.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using DataStandIns;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        SqliteSession session;

        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }
        public ConnectionState State { get { return session != null ? ConnectionState.Open : ConnectionState.Closed; } }
        internal SqliteSession Session { get { return session; } }

        public void Open()
        {
            if (session != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            if (string.IsNullOrEmpty(ConnectionString)) throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            var b = new SqlConnectionStringBuilder(ConnectionString);
            string folder = SqliteStandIn.MapPath(b.DataSource);
            if (folder.Length == 0 || !Directory.Exists(folder))
                throw new SqlException(53, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Named Pipes Provider, error: 40 - Could not open a connection to SQL Server)");
            string file = SqliteStandIn.SqlServerFile(b.DataSource, b.InitialCatalog);
            if (!File.Exists(file))
                throw new SqlException(4060, "Cannot open database \"" + Path.GetFileNameWithoutExtension(file) + "\" requested by the login. The login failed.");
            try { session = new SqliteSession(file); }
            catch (SqliteException e) { throw SqlException.From(e); }
        }

        public void Close()
        {
            if (session != null) { session.Dispose(); session = null; }
        }

        public void Dispose() { Close(); }

        public SqlTransaction BeginTransaction() { return BeginTransaction(IsolationLevel.Unspecified); }

        /// <summary>
        /// The isolation level is ignored in this stub and the SQLite transaction starts with its
        /// own defaults, whereas SqlClient begins the transaction at the requested level.
        /// </summary>
        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            if (session == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (session.Transaction != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            session.Transaction = session.Connection.BeginTransaction();
            return new SqlTransaction(session);
        }
    }

    public sealed class SqlTransaction : IDisposable
    {
        SqliteSession session;
        SqliteTransaction tx;

        internal SqlTransaction(SqliteSession session) { this.session = session; tx = session.Transaction; }

        public void Commit() { End(true); }
        public void Rollback() { End(false); }
        public void Dispose() { if (tx != null && session.Transaction == tx) End(false); }

        void End(bool commit)
        {
            if (tx == null || session.Transaction != tx) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            try { if (commit) tx.Commit(); else tx.Rollback(); }
            catch (SqliteException e) { throw SqlException.From(e); }
            finally { session.Transaction = null; tx = null; }
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() : this(null, null) { }
        public SqlCommand(string cmdText) : this(cmdText, null) { }
        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            CommandType = CommandType.Text;
            CommandTimeout = 30;
            Parameters = new SqlParameterCollection();
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }
        public SqlConnection Connection { get; set; }
        /// <summary>
        /// Stored but never checked by Run in this stub. SqlClient throws when a command runs on a
        /// connection with a pending local transaction and this property is not set to that
        /// transaction.
        /// </summary>
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery() { return Run("ExecuteNonQuery").Affected; }

        public object ExecuteScalar()
        {
            BatchResult r = Run("ExecuteScalar");
            return r.Tables.Count > 0 && r.Tables[0].Rows.Count > 0 ? r.Tables[0].Rows[0][0] : null;
        }

        public SqlDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            BatchResult r = Run("ExecuteReader");
            // Only CommandBehavior.CloseConnection is honoured here, and every other flag is
            // ignored. SqlClient also acts on flags such as SingleRow, SchemaOnly and
            // SequentialAccess.
            return new SqlDataReader(r.Tables, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
        }

        internal BatchResult Run(string what)
        {
            if (Connection == null) throw new InvalidOperationException(what + ": Connection property has not been initialized.");
            if (Connection.Session == null) throw new InvalidOperationException(what + " requires an open and available Connection. The connection's current state is closed.");
            if (string.IsNullOrWhiteSpace(CommandText)) throw new InvalidOperationException(what + ": CommandText property has not been initialized");
            SqliteSession s = Connection.Session;
            string proc = CommandType == CommandType.StoredProcedure ? ProcedureName(CommandText) : null;
            string sql = proc == null ? CommandText : ProcedureBody(s, proc);
            var values = new Dictionary<string, object>();
            var used = new HashSet<SqlParameter>();
            Func<string, string> bind = name =>
            {
                if (name == null) throw new SqlException(102, "Incorrect syntax near '?'.");
                SqlParameter p = Parameters.Find(name);
                if (p == null)
                    throw proc == null ? new SqlException(137, "Must declare the scalar variable \"" + name + "\".")
                                       : new SqlException(201, "Procedure or function '" + proc + "' expects parameter '" + name + "', which was not supplied.");
                if (p.Value == null && p.Direction == ParameterDirection.Input)
                    throw new SqlException(proc == null ? 8178 : 201, (proc == null ? "The parameterized query" : "Procedure or function '" + proc + "'") + " expects parameter '" + name + "', which was not supplied.");
                string m = "@p" + Parameters.IndexOf(p);
                values[m] = p.Value;
                used.Add(p);
                return m;
            };
            List<Stmt> stmts = SqlRewriter.Translate(sql, bind);
            BatchResult r;
            if (proc != null)
                foreach (SqlParameter p in Parameters)
                    if (p.Direction == ParameterDirection.Input && !used.Contains(p))
                        throw new SqlException(8144, "Procedure or function " + proc + " has too many arguments specified.");
            try { r = s.Run(stmts, values, (CommandTimeout <= 0 ? 60 : CommandTimeout) * 1000); }
            catch (SqliteException e) { throw SqlException.From(e); }
            if (proc != null) SetOutputs(r);
            return r;
        }

        static string ProcedureName(string text)
        {
            string n = text.Trim();
            if (n.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
            if (n.StartsWith("[dbo].", StringComparison.OrdinalIgnoreCase)) n = n.Substring(6);
            return n.TrimStart('[').TrimEnd(']');
        }

        static string ProcedureBody(SqliteSession s, string proc)
        {
            var st = new Stmt { Text = "SELECT Body FROM __procedures WHERE Name = @p0 COLLATE NOCASE" };
            st.Markers.Add("@p0");
            DataTable t = null;
            try { t = s.Run(new List<Stmt> { st }, new Dictionary<string, object> { { "@p0", proc } }, 30000).Tables[0]; }
            catch (SqliteException e) { if (SqliteSession.After(SqliteSession.Detail(e), "no such table:") == null) throw SqlException.From(e); }
            if (t == null || t.Rows.Count == 0) throw new SqlException(2812, "Could not find stored procedure '" + proc + "'.");
            return t.Rows[0][0].ToString();
        }

        // Result sets whose columns are all "@name" set those output parameters and are not returned.
        void SetOutputs(BatchResult r)
        {
            foreach (DataTable t in r.Tables.ToArray())
            {
                bool outputs = t.Columns.Count > 0;
                foreach (DataColumn c in t.Columns) outputs &= c.ColumnName.StartsWith("@");
                if (!outputs) continue;
                r.Tables.Remove(t);
                if (t.Rows.Count == 0) continue;
                foreach (DataColumn c in t.Columns)
                {
                    SqlParameter p = Parameters.Find(c.ColumnName);
                    if (p != null && p.Direction != ParameterDirection.Input) p.Value = t.Rows[0][c];
                }
            }
            foreach (SqlParameter p in Parameters)
                if (p.Direction == ParameterDirection.ReturnValue) p.Value = 0;
        }

        public void Dispose() { }
    }

    public sealed class SqlParameter
    {
        public SqlParameter() { ParameterName = ""; Direction = ParameterDirection.Input; }
        public SqlParameter(string parameterName, object value) : this() { ParameterName = parameterName ?? ""; Value = value; }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Size is kept but never used in this stub. SqlClient truncates longer input values to it
        /// and uses it to size variable-length output values.
        /// </summary>
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; }
        internal object Parent;
    }

    public sealed class SqlParameterCollection : IEnumerable
    {
        readonly List<SqlParameter> items = new List<SqlParameter>();

        public int Count { get { return items.Count; } }
        public SqlParameter this[int index] { get { return items[index]; } }
        /// <summary>
        /// An unknown name gives null in this stub, unlike SqlClient, which throws
        /// IndexOutOfRangeException.
        /// </summary>
        public SqlParameter this[string parameterName] { get { return Find(parameterName); } }

        public SqlParameter Add(SqlParameter value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.Parent != null) throw new ArgumentException("The SqlParameter is already contained by another SqlParameterCollection.");
            value.Parent = this;
            items.Add(value);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value) { return Add(new SqlParameter(parameterName, value)); }

        public void Clear()
        {
            foreach (SqlParameter p in items) p.Parent = null;
            items.Clear();
        }

        internal int IndexOf(SqlParameter p) { return items.IndexOf(p); }

        // Names match with or without the leading '@', ignoring case, as SQL Server does.
        internal SqlParameter Find(string name)
        {
            string n = (name ?? "").TrimStart('@');
            foreach (SqlParameter p in items)
                if (string.Equals((p.ParameterName ?? "").TrimStart('@'), n, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        public SqlDataAdapter(SqlCommand selectCommand) { SelectCommand = selectCommand; }

        public SqlCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet) { return Fill(dataSet, "Table"); }
        public int Fill(DataSet dataSet, string srcTable) { return SqliteSession.Fill(dataSet, srcTable, Select()); }
        public int Fill(DataTable dataTable) { return SqliteSession.Fill(dataTable, Select()); }

        // Like DbDataAdapter.Fill: a closed connection is opened for the query and closed again.
        List<DataTable> Select()
        {
            if (SelectCommand == null) throw new InvalidOperationException("The SelectCommand property has not been initialized before calling 'Fill'.");
            SqlConnection cn = SelectCommand.Connection;
            bool wasClosed = cn != null && cn.State != ConnectionState.Open;
            if (wasClosed) cn.Open();
            try { return SelectCommand.Run("Fill").Tables; }
            finally { if (wasClosed) cn.Close(); }
        }

        public void Dispose() { }
    }

    /// <summary>Forward-only reader over the result sets of a command (read in full when the command ran).</summary>
    public sealed class SqlDataReader : IDisposable
    {
        readonly List<DataTable> sets;
        readonly SqlConnection closeWith;
        int set, row = -1;

        internal SqlDataReader(List<DataTable> sets, SqlConnection closeWith) { this.sets = sets; this.closeWith = closeWith; }

        DataTable Current { get { return set < sets.Count ? sets[set] : null; } }

        public bool IsClosed { get; private set; }
        public int FieldCount { get { return Current == null ? 0 : Current.Columns.Count; } }
        public bool HasRows { get { return Current != null && Current.Rows.Count > 0; } }
        public object this[int i] { get { return GetValue(i); } }
        /// <summary>
        /// An unknown column name throws the ArgumentException that DataRow raises, whereas
        /// SqlClient's reader throws IndexOutOfRangeException.
        /// </summary>
        public object this[string name] { get { return Current.Rows[row][name]; } }

        public bool Read()
        {
            // On a closed reader this stub returns false, unlike SqlClient, which throws
            // InvalidOperationException.
            if (IsClosed || Current == null || row + 1 >= Current.Rows.Count) return false;
            row++;
            return true;
        }

        public bool NextResult()
        {
            // On a closed reader this stub also returns false, whereas SqlClient throws
            // InvalidOperationException.
            if (IsClosed || set + 1 >= sets.Count) { set = sets.Count; return false; }
            set++; row = -1;
            return true;
        }

        public string GetName(int i) { return Current.Columns[i].ColumnName; }
        /// <summary>
        /// Called before the first Read, this stub fails with DataRowCollection's
        /// IndexOutOfRangeException for row -1, whereas SqlClient throws InvalidOperationException
        /// because no data is present.
        /// </summary>
        public object GetValue(int i) { return Current.Rows[row][i]; }
        public bool IsDBNull(int i) { return GetValue(i) is DBNull; }

        public void Close()
        {
            if (IsClosed) return;
            IsClosed = true;
            if (closeWith != null) closeWith.Close();
        }

        public void Dispose() { Close(); }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        /// <summary>
        /// This stub has no setter, unlike SqlClient's builder, where DataSource and InitialCatalog
        /// can also be assigned.
        /// </summary>
        public string DataSource { get { return SqliteStandIn.Get(this, "Data Source", "Server", "Address", "Addr", "Network Address").Trim(); } }
        public string InitialCatalog { get { return SqliteStandIn.Get(this, "Initial Catalog", "Database").Trim(); } }

        public string Password
        {
            get { return SqliteStandIn.Get(this, "Password", "Pwd"); }
            set { Remove("Pwd"); this["Password"] = value; }
        }
    }

    public sealed class SqlError
    {
        internal SqlError(int number, string message) { Number = number; Message = message; }
        public int Number { get; private set; }
        public string Message { get; private set; }
        public override string ToString() { return "System.Data.SqlClient.SqlError: " + Message; }
    }

    public sealed class SqlErrorCollection : IEnumerable
    {
        readonly List<SqlError> errors = new List<SqlError>();
        internal SqlErrorCollection(SqlError e) { errors.Add(e); }
        public int Count { get { return errors.Count; } }
        public SqlError this[int index] { get { return errors[index]; } }
        public IEnumerator GetEnumerator() { return errors.GetEnumerator(); }
    }

    /// <summary>
    /// Every exception in this stub carries exactly one SqlError and no Class, State, LineNumber or
    /// Procedure values, while SqlClient fills these from the server's reply.
    /// </summary>
    public sealed class SqlException : DbException
    {
        internal SqlException(int number, string message) : base(message, unchecked((int)0x80131904))
        {
            Number = number;
            Errors = new SqlErrorCollection(new SqlError(number, message));
        }

        public int Number { get; private set; }
        public SqlErrorCollection Errors { get; private set; }

        // SQL Server's number and wording for what SQLite reports.
        internal static SqlException From(SqliteException e)
        {
            string d = SqliteSession.Detail(e), name;
            switch (e.ErrorCode)
            {
                case SQLiteErrorCode.Busy:
                case SQLiteErrorCode.Locked: return new SqlException(-2, "Timeout expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.");
                case SQLiteErrorCode.ReadOnly: return new SqlException(3906, "Failed to update database because the database is read-only.");
                case SQLiteErrorCode.Mismatch: return new SqlException(245, "Conversion failed: " + d);
            }
            if ((name = SqliteSession.After(d, "no such table:")) != null) return new SqlException(208, "Invalid object name '" + name + "'.");
            if ((name = SqliteSession.After(d, "no such column:")) != null) return new SqlException(207, "Invalid column name '" + name + "'.");
            if ((name = SqliteSession.After(d, "has no column named")) != null) return new SqlException(207, "Invalid column name '" + name + "'.");
            if ((name = SqliteSession.After(d, "NOT NULL constraint failed:")) != null)
                return new SqlException(515, "Cannot insert the value NULL into column '" + name + "'; column does not allow nulls. INSERT fails.");
            if (d.IndexOf("FOREIGN KEY", StringComparison.OrdinalIgnoreCase) >= 0) return new SqlException(547, "The statement conflicted with a FOREIGN KEY constraint.");
            if (d.IndexOf("UNIQUE constraint", StringComparison.OrdinalIgnoreCase) >= 0) return new SqlException(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key (" + d + ").");
            if (d.IndexOf("syntax error", StringComparison.OrdinalIgnoreCase) >= 0 || d.StartsWith("incomplete input", StringComparison.OrdinalIgnoreCase))
            {
                int q = d.IndexOf('"'), q2 = q < 0 ? -1 : d.IndexOf('"', q + 1);
                return new SqlException(102, "Incorrect syntax near '" + (q2 > q ? d.Substring(q + 1, q2 - q - 1) : d) + "'.");
            }
            return new SqlException(50000, d);
        }
    }
}
