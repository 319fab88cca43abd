// Stand-in for the OleDb provider (System.Data.OleDb), whose classes throw "OleDb is not
// implemented" under Mono, with the members the portal calls. It is compiled into the portal, so
// that these classes take the place of Mono's. Provider=Microsoft.Jet.OLEDB.4.0 opens the Data
// Source as a SQLite file (Mono.Data.Sqlite); other providers (SQLOLEDB) reach a MariaDB / MySQL
// server through MySqlConnector, with the keys only OleDb knows left out. As in OleDb, parameters
// bind by position, whether the SQL marks them '?' or '@name', and so do a stored procedure's.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;

namespace System.Data.OleDb
{
    public enum OleDbType { Integer = 3, DBDate = 133 }

    public class OleDbConnection : IDisposable
    {
        internal DbConnection Inner;

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public string DataSource
        {
            get
            {
                DbConnectionStringBuilder keys = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
                return keys.ContainsKey("Data Source") ? Convert.ToString(keys["Data Source"]) : "";
            }
        }

        public void Open()
        {
            DbConnectionStringBuilder keys = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string provider = keys.ContainsKey("Provider") ? Convert.ToString(keys["Provider"]) : "";
            if (provider.StartsWith("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase))
            {
                string file = DataSource.Replace('\\', '/');
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                // A missing file throws InvalidOperationException here, where Jet reports it as an
                // OleDbException.
                if (!File.Exists(file))
                    throw new InvalidOperationException("Could not find file '" + file + "'.");
                Inner = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + file + ";Version=3;");
            }
            else
            {
                keys.Remove("Provider");
                Inner = new MySqlConnector.MySqlConnection(keys.ConnectionString);
            }
            Inner.Open();
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }

        public void Close()
        {
            if (Inner != null) Inner.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbCommand : IDisposable
    {
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        /// <summary>
        /// Unlike OleDbCommand(), which starts as Text with a 30-second timeout, this leaves
        /// CommandType and CommandTimeout at 0, which ADO.NET providers take as no time limit.
        /// Prepare still treats the text as SQL, since 0 is not StoredProcedure.
        /// </summary>
        public OleDbCommand() { }
        public OleDbCommand(string cmdText) : this(cmdText, null) { }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            CommandType = CommandType.Text;
            CommandTimeout = 30;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbParameterCollection Parameters { get { return parameters; } }

        // The inner command, its parameters bound by position.
        private DbCommand Prepare()
        {
            DbCommand command = Connection.Inner.CreateCommand();
            command.CommandTimeout = CommandTimeout;
            if (CommandType == CommandType.StoredProcedure)
            {
                // The procedure's own parameter names, in their order, take the values in turn.
                DbCommand names = Connection.Inner.CreateCommand();
                names.CommandText = "SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA=DATABASE() " +
                    "AND SPECIFIC_NAME=@name AND ORDINAL_POSITION>0 ORDER BY ORDINAL_POSITION";
                DbParameter name = names.CreateParameter();
                name.ParameterName = "@name";
                name.Value = CommandText;
                names.Parameters.Add(name);
                List<string> procedureParameters = new List<string>();
                using (DbDataReader reader = names.ExecuteReader())
                    while (reader.Read()) procedureParameters.Add(reader.GetString(0));
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = CommandText;
                for (int i = 0; i < parameters.Count && i < procedureParameters.Count; i++)
                    Bind(command, procedureParameters[i], parameters[i]);
                return command;
            }
            StringBuilder sql = new StringBuilder();
            string text = CommandText;
            int n = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    sql.Append(c);
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    sql.Append(c);
                }
                else if (c == '?' || c == '@' && i + 1 < text.Length && (char.IsLetterOrDigit(text[i + 1]) || text[i + 1] == '_'))
                {
                    if (c == '@')
                        while (i + 1 < text.Length && (char.IsLetterOrDigit(text[i + 1]) || text[i + 1] == '_')) i++;
                    // Too few values throw InvalidOperationException here, while OleDb raises an
                    // OleDbException with this message.
                    if (n >= parameters.Count)
                        throw new InvalidOperationException("No value given for one or more required parameters.");
                    Bind(command, "@p" + n, parameters[n]);
                    sql.Append("@p").Append(n++);
                }
                else
                    sql.Append(c);
            }
            command.CommandText = sql.ToString();
            return command;
        }

        private static void Bind(DbCommand command, string name, OleDbParameter parameter)
        {
            DbParameter inner = command.CreateParameter();
            inner.ParameterName = name;
            inner.Direction = parameter.Direction;
            inner.Value = parameter.Value is char ? parameter.Value.ToString() : parameter.Value ?? DBNull.Value;
            command.Parameters.Add(inner);
            parameter.Inner = inner;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Prepare().ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            int rows = Prepare().ExecuteNonQuery();
            foreach (OleDbParameter parameter in parameters)
                if (parameter.Direction != ParameterDirection.Input && parameter.Inner != null)
                    parameter.Value = parameter.Inner.Value;
            return rows;
        }

        public object ExecuteScalar()
        {
            object value = Prepare().ExecuteScalar();
            return value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue ? (int)(long)value : value;
        }

        /// <summary>
        /// Disposing the command does nothing here, unlike OleDbCommand, which releases its
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
            Direction = ParameterDirection.Input;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }
        public OleDbType OleDbType { get; set; }
        internal DbParameter Inner;
    }

    public class OleDbParameterCollection : IEnumerable
    {
        private readonly List<OleDbParameter> list = new List<OleDbParameter>();

        public int Count { get { return list.Count; } }

        public OleDbParameter this[int index] { get { return list[index]; } }

        public OleDbParameter this[string name]
        {
            // An unknown name gives null here, where OleDbParameterCollection throws
            // IndexOutOfRangeException.
            get { return list.Find(p => p.ParameterName == name); }
        }

        public OleDbParameter AddWithValue(string name, object value)
        {
            OleDbParameter parameter = new OleDbParameter(name, value);
            list.Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string name, OleDbType type)
        {
            OleDbParameter parameter = AddWithValue(name, null);
            parameter.OleDbType = type;
            return parameter;
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly DbDataReader inner;

        internal OleDbDataReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public bool Read() { return inner.Read(); }
        public bool IsDBNull(int i) { return inner.IsDBNull(i); }
        public object this[string name] { get { return inner[name]; } }

        public string GetString(int i)
        {
            if (inner.IsDBNull(i)) throw new InvalidCastException("Specified cast is not valid.");
            return Convert.ToString(inner.GetValue(i));
        }

        /// <summary>
        /// Convert turns any convertible value into the number here, e.g. a long 7 or the string
        /// "7", while OleDb's typed getters throw InvalidCastException unless the column already
        /// has that type.
        /// </summary>
        public short GetInt16(int i) { return Convert.ToInt16(inner.GetValue(i)); }
        public int GetInt32(int i) { return Convert.ToInt32(inner.GetValue(i)); }
        public void Close() { inner.Close(); }
        public void Dispose() { inner.Dispose(); }
    }
}
