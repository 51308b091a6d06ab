// Stand-in for the SQL Server client (System.Data.SqlClient): no SQL Server can be had here, so
// these classes, with only the members the program calls, run its commands on an SQLite database
// file through Microsoft.Data.Sqlite, and rewrite the T-SQL forms that SQLite spells otherwise.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal readonly SqliteConnection Connection;

        public SqlConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public string DataSource => Connection.DataSource;
        public string Database => Connection.Database;

        public void Open() => Connection.Open();
        public void Close() => Connection.Close();
    }

    public class SqlParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        // The caller sets Value on the parameter returned.
        public SqliteParameter Add(string parameterName, SqlDbType sqlDbType) => parameters.AddWithValue(parameterName, DBNull.Value);
        public void Clear() => parameters.Clear();
    }

    public class SqlCommand
    {
        private readonly SqliteCommand command;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            command = connection.Connection.CreateCommand();
            CommandText = cmdText;
            Parameters = new SqlParameterCollection(command.Parameters);
        }

        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; }

        public SqlDataReader ExecuteReader()
        {
            command.CommandText = ToSqlite(CommandText);
            return new SqlDataReader(command.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            command.CommandText = ToSqlite(CommandText);
            return command.ExecuteNonQuery();
        }

        private static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\bisnull\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*truncate\s+table\b", "delete from", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            return top.Success ? "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value : sql;
        }
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        // Values come back as SQL Server's client gives them: integers as int, bit columns as
        // bool, NULL as DBNull.
        public object this[string name]
        {
            get
            {
                int ordinal = reader.GetOrdinal(name);
                object value = reader.GetValue(ordinal);
                if (value is long number)
                    return reader.GetDataTypeName(ordinal).Equals("bit", StringComparison.OrdinalIgnoreCase) ? number != 0 : (object)(int)number;
                return value;
            }
        }

        public bool Read() => reader.Read();
        public void Close() => reader.Close();
    }
}
