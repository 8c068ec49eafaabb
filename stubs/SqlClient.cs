// Stand-in for SQL Server, which can't be had here: the System.Data.SqlClient members that the pages call,
// handing the work on to SQLite (Mono.Data.Sqlite) on the connection string from web.config.
// A build on Windows leaves this file out and uses the real SqlClient.
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        public SqlConnection(string connectionString)
        {
            Sqlite = new SqliteConnection(connectionString);
        }

        public void Open() { Sqlite.Open(); }
        public void Close() { Sqlite.Close(); }
        public void Dispose() { Sqlite.Dispose(); }
    }

    public class SqlParameterCollection
    {
        internal readonly SqliteParameterCollection Sqlite;

        internal SqlParameterCollection(SqliteParameterCollection sqlite)
        {
            Sqlite = sqlite;
        }

        /// <summary>
        /// This gives back the SQLite parameter itself rather than the SqlParameter the real
        /// collection returns.
        /// </summary>
        public SqliteParameter this[string parameterName] { get { return Sqlite[parameterName]; } }

        // SQLite keeps the type of each value, so the declared type is not needed.
        public SqliteParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            SqliteParameter parameter = new SqliteParameter(parameterName);
            Sqlite.Add(parameter);
            return parameter;
        }

        public SqliteParameter AddWithValue(string parameterName, object value)
        {
            return Sqlite.AddWithValue(parameterName, value);
        }
    }

    public class SqlCommand : IDisposable
    {
        private readonly SqliteCommand sqlite = new SqliteCommand();

        public SqlCommand()
        {
            Parameters = new SqlParameterCollection(sqlite.Parameters);
        }

        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        // SQLite has no stored procedures and no "top": a procedure P(@a) is read from the view P where a = @a,
        // and "select top N ..." runs as "select ... limit N".
        internal SqliteCommand ToSqlite()
        {
            // Without a Connection this throws a NullReferenceException, whereas the real
            // SqlCommand throws an InvalidOperationException when executed.
            sqlite.Connection = Connection.Sqlite;
            if (CommandType == CommandType.StoredProcedure)
                sqlite.CommandText = "select * from " + CommandText + " where " + string.Join(" and ",
                    sqlite.Parameters.Cast<SqliteParameter>().Select(p => p.ParameterName.TrimStart('@') + " = " + p.ParameterName));
            else
                sqlite.CommandText = Regex.Replace(CommandText, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return sqlite;
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(ToSqlite().ExecuteReader());
        }

        public void Dispose() { sqlite.Dispose(); }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader sqlite;

        internal SqlDataReader(SqliteDataReader sqlite)
        {
            this.sqlite = sqlite;
        }

        public object this[string name] { get { return sqlite[name]; } }

        public bool Read() { return sqlite.Read(); }
        public void Dispose() { sqlite.Dispose(); }
    }

    public class SqlDataAdapter
    {
        private readonly SqlCommand selectCommand;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            return new SqliteDataAdapter(selectCommand.ToSqlite()).Fill(dataTable);
        }
    }
}
