// Stand-in for System.Data.OleDb with the Jet OLE DB provider (Provider=Microsoft.Jet.Oledb.4.0, .mdb files).
// Compiled into VelreVel on non-Windows builds in place of System.Data's own OleDb types (CS0436 expected there).
// Rules: "Data Source=" is the database file, a Windows path read as Jet reads it ('\' is a separator, mapped
// to '/'); the file is a SQLite database made from src/Schema.sql (DataStandIns.SqliteStandIn.CreateDatabase).
// A missing file is an error, as in Jet. Provider must be Jet or ACE; Mode, Jet OLEDB:* and passwords are ignored.
// Parameters bind by position whatever their names: each '?' takes the next parameter, each distinct @name too
// (in order of first appearance). One statement per command, as in Jet.
// Errors are OleDbException with Jet's message texts, e.g. "Could not update; currently locked." when the
// SQLite file stays locked for 2 s (CommandTimeout is kept but, as in Jet, not used). The SQL rewriting and value types are in SqliteStandIn.cs.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using DataStandIns;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        SqliteSession session;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }
        public ConnectionState State { get { return session != null ? ConnectionState.Open : ConnectionState.Closed; } }
        internal SqliteSession Session { get { return session; } }

        public void Open()
        {
            if (session != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            // A null or empty connection string gets past this point and fails on the
            // missing-provider message below, whereas System.Data.OleDb reports that the
            // ConnectionString property has not been initialized.
            var b = new OleDbConnectionStringBuilder(ConnectionString ?? "");
            string provider = b.Provider;
            if (provider.Length == 0)
                throw new InvalidOperationException("An OLE DB Provider was not specified in the ConnectionString.  An example would be, 'Provider=SQLOLEDB;'.");
            if (provider.IndexOf("Jet.OLEDB", StringComparison.OrdinalIgnoreCase) < 0 && provider.IndexOf("ACE.OLEDB", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("The '" + provider + "' provider is not registered on the local machine.");
            string file = SqliteStandIn.MapPath(b.DataSource);
            if (file.Length == 0 || !File.Exists(file)) throw new OleDbException("Could not find file '" + b.DataSource + "'.");
            try { session = new SqliteSession(file); }
            catch (SqliteException e) { throw OleDbException.From(e, b.DataSource); }
        }

        public void Close()
        {
            if (session != null) { session.Dispose(); session = null; }
        }

        public void Dispose() { Close(); }
    }

    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand() : this(null, null) { }
        public OleDbCommand(string cmdText) : this(cmdText, null) { }
        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            CommandTimeout = 30;
            Parameters = new OleDbParameterCollection();
        }

        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public int CommandTimeout { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery() { return Run("ExecuteNonQuery").Affected; }

        public object ExecuteScalar()
        {
            BatchResult r = Run("ExecuteScalar");
            return r.Tables.Count > 0 && r.Tables[0].Rows.Count > 0 ? r.Tables[0].Rows[0][0] : null;
        }

        internal BatchResult Run(string what)
        {
            if (Connection == null) throw new InvalidOperationException(what + ": Connection property has not been initialized.");
            if (Connection.Session == null) throw new InvalidOperationException(what + " requires an open and available Connection. The connection's current state is closed.");
            if (string.IsNullOrWhiteSpace(CommandText)) throw new InvalidOperationException(what + ": CommandText property has not been initialized");
            var values = new Dictionary<string, object>();
            var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> bind = name =>
            {
                string m;
                if (name != null && named.TryGetValue(name, out m)) return m;
                int k = values.Count;
                if (k >= Parameters.Count) throw new OleDbException("No value given for one or more required parameters.");
                if (Parameters[k].Value == null) throw new OleDbException("Parameter " + (name ?? "?_" + (k + 1)) + " has no default value.");
                m = "@p" + k;
                values[m] = Parameters[k].Value;
                if (name != null) named[name] = m;
                return m;
            };
            List<Stmt> stmts = SqlRewriter.Translate(CommandText, bind);
            if (stmts.Count > 1) throw new OleDbException("Characters found after end of SQL statement.");
            // Jet gives up on a locked page after a few short retries (the code's retry loops expect that).
            try { return Connection.Session.Run(stmts, values, 2000); }
            catch (SqliteException e) { throw OleDbException.From(e, Connection.Session.File); }
        }

        public void Dispose() { }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter() { ParameterName = ""; }
        public OleDbParameter(string name, object value) { ParameterName = name ?? ""; Value = value; }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        internal object Parent;
    }

    public sealed class OleDbParameterCollection : IEnumerable
    {
        readonly List<OleDbParameter> items = new List<OleDbParameter>();

        public int Count { get { return items.Count; } }
        public OleDbParameter this[int index] { get { return items[index]; } }

        public OleDbParameter Add(OleDbParameter value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.Parent != null) throw new ArgumentException("The OleDbParameter is already contained by another OleDbParameterCollection.");
            value.Parent = this;
            items.Add(value);
            return value;
        }

        public OleDbParameter AddWithValue(string parameterName, object value) { return Add(new OleDbParameter(parameterName, value)); }

        public void Clear()
        {
            foreach (OleDbParameter p in items) p.Parent = null;
            items.Clear();
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class OleDbDataAdapter : IDisposable
    {
        public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection) : this(new OleDbCommand(selectCommandText, selectConnection)) { }

        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet) { return Fill(dataSet, "Table"); }
        public int Fill(DataSet dataSet, string srcTable) { return SqliteSession.Fill(dataSet, srcTable, Select()); }
        public int Fill(DataTable dataTable) { return SqliteSession.Fill(dataTable, Select()); }

        // Like DbDataAdapter.Fill: a closed connection is opened for the query and closed again.
        List<DataTable> Select()
        {
            if (SelectCommand == null) throw new InvalidOperationException("The SelectCommand property has not been initialized before calling 'Fill'.");
            OleDbConnection cn = SelectCommand.Connection;
            bool wasClosed = cn != null && cn.State != ConnectionState.Open;
            if (wasClosed) cn.Open();
            try { return SelectCommand.Run("Fill").Tables; }
            finally { if (wasClosed) cn.Close(); }
        }

        public void Dispose() { }
    }

    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OleDbConnectionStringBuilder() { }
        public OleDbConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        public string Provider { get { return SqliteStandIn.Get(this, "Provider").Trim(); } set { this["Provider"] = value; } }
        public string DataSource { get { return SqliteStandIn.Get(this, "Data Source").Trim(); } set { this["Data Source"] = value; } }
    }

    /// <summary>
    /// Unlike System.Data.OleDb's OleDbException, this stub has no Errors collection, so callers
    /// get only the message and the fixed E_FAIL code.
    /// </summary>
    public sealed class OleDbException : DbException
    {
        // E_FAIL, the HRESULT Jet gives for its engine errors.
        internal OleDbException(string message) : base(message, unchecked((int)0x80004005)) { }

        // Jet's wording for what SQLite reports.
        internal static OleDbException From(SqliteException e, string file)
        {
            string d = SqliteSession.Detail(e), name;
            switch (e.ErrorCode)
            {
                case SQLiteErrorCode.Busy:
                case SQLiteErrorCode.Locked: return new OleDbException("Could not update; currently locked.");
                case SQLiteErrorCode.ReadOnly: return new OleDbException("Cannot update.  Database or object is read-only.");
                case SQLiteErrorCode.Mismatch: return new OleDbException("Data type mismatch in criteria expression.");
                case SQLiteErrorCode.NotADatabase:
                case SQLiteErrorCode.Corrupt: return new OleDbException("Unrecognized database format '" + file + "'.");
                case SQLiteErrorCode.CantOpen: return new OleDbException("Could not find file '" + file + "'.");
            }
            if ((name = SqliteSession.After(d, "no such table:")) != null)
                return new OleDbException("The Microsoft Jet database engine cannot find the input table or query '" + name + "'.  Make sure it exists and that its name is spelled correctly.");
            if (SqliteSession.After(d, "no such column:") != null || SqliteSession.After(d, "has no column named") != null)
                return new OleDbException("No value given for one or more required parameters.");
            if ((name = SqliteSession.After(d, "NOT NULL constraint failed:")) != null)
                return new OleDbException("The field '" + name + "' cannot contain a Null value because the Required property for this field is set to True.  Enter a value in this field.");
            if (d.IndexOf("UNIQUE constraint", StringComparison.OrdinalIgnoreCase) >= 0)
                return new OleDbException("The changes you requested to the table were not successful because they would create duplicate values in the index, primary key, or relationship.  Change the data in the field or fields that contain duplicate data, remove the index, or redefine the index to permit duplicate entries and try again.");
            if (d.IndexOf("syntax error", StringComparison.OrdinalIgnoreCase) >= 0 || d.StartsWith("incomplete input", StringComparison.OrdinalIgnoreCase))
                return new OleDbException("Syntax error in query expression (" + d + ").");
            return new OleDbException(d);
        }
    }
}
