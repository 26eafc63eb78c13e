// Replacement for the System.Data.OleDb members that src/ calls; OLE DB is not on these machines.
// The ODBC MySQL connection string (Provider=MSDASQL, HOST, DATABASE, UID, PWD, STMT) is served by
// MySqlConnector, a "Data Source=....db3" string by Microsoft.Data.Sqlite over the system's SQLite
// library. Any other provider fails to open, as an unregistered OLE DB provider does.
// As in OLE DB, parameters bind by position to the "?" and "@name" markers of the text.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace System.Data.OleDb
{
    public delegate void OleDbInfoMessageEventHandler(object sender, OleDbInfoMessageEventArgs e);

    public sealed class OleDbInfoMessageEventArgs : EventArgs
    {
        internal OleDbInfoMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class OleDbConnection
    {
        internal DbConnection Inner;

        public string ConnectionString { get; set; } = string.Empty;

        public event OleDbInfoMessageEventHandler InfoMessage;

        public void Open()
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in ConnectionString.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0)
                {
                    settings[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                }
            }
            settings.TryGetValue("Provider", out string provider);
            settings.TryGetValue("Data Source", out string file);
            if (provider != null && provider.StartsWith("MSDASQL", StringComparison.OrdinalIgnoreCase))
            {
                // Only HOST, DATABASE, UID and PWD are passed on, whereas MSDASQL hands the whole
                // string to the ODBC driver; a missing one of these four throws
                // KeyNotFoundException.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = settings["HOST"],
                    Database = settings["DATABASE"],
                    UserID = settings["UID"],
                    Password = settings["PWD"]
                };
                var connection = new MySqlConnection(builder.ConnectionString);
                // Only the first error's message is passed on, as the event's only data, whereas
                // OleDbInfoMessageEventArgs also carries the error collection, code and source.
                connection.InfoMessage += (sender, e) => InfoMessage?.Invoke(this, new OleDbInfoMessageEventArgs(e.Errors.Count > 0 ? e.Errors[0].Message : string.Empty));
                connection.Open();
                Inner = connection;
                if (settings.TryGetValue("STMT", out string statement) && statement.Length > 0)
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = statement;
                        command.ExecuteNonQuery();
                    }
                }
            }
            else if ((provider == null || provider.Equals("SQLite", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(file))
            {
                var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ConnectionString);
                connection.Open();
                Inner = connection;
            }
            else
            {
                throw new InvalidOperationException(string.Format("The '{0}' provider is not registered on the local machine.", provider));
            }
        }

        public void Close()
        {
            Inner?.Close();
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return new OleDbTransaction(Inner.BeginTransaction(isolationLevel));
        }

        /// <summary>
        /// Only the "Tables" collection, with TABLE_NAME and TABLE_TYPE (TABLE or VIEW). The fourth
        /// restriction, where given, keeps the rows of that TABLE_TYPE.
        /// </summary>
        public DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (collectionName != "Tables")
            {
                throw new ArgumentException("The requested collection (" + collectionName + ") is not defined.");
            }
            string sql = Inner is SqliteConnection
                ? "SELECT name, upper(type) FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'"
                : "SELECT TABLE_NAME, CASE TABLE_TYPE WHEN 'BASE TABLE' THEN 'TABLE' ELSE TABLE_TYPE END FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()";
            var table = new DataTable(collectionName);
            table.Columns.Add("TABLE_NAME", typeof(string));
            table.Columns.Add("TABLE_TYPE", typeof(string));
            // Only the fourth restriction is read here; catalog, schema and table-name
            // restrictions are ignored, whereas OLE DB filters by them too.
            string type = restrictionValues != null && restrictionValues.Length > 3 ? restrictionValues[3] : null;
            OleDbDataReader reader = new OleDbCommand(sql, this).ExecuteReader();
            while (reader.Read())
            {
                if (type == null || string.Equals(type, reader.GetString(1), StringComparison.OrdinalIgnoreCase))
                {
                    table.Rows.Add(reader.GetString(0), reader.GetString(1));
                }
            }
            return table;
        }
    }

    public sealed class OleDbTransaction
    {
        internal readonly DbTransaction Inner;

        internal OleDbTransaction(DbTransaction inner)
        {
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public sealed class OleDbCommand
    {
        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public List<OleDbParameter> Parameters { get; } = new List<OleDbParameter>();

        public OleDbTransaction Transaction { get; set; }

        public UpdateRowSource UpdatedRowSource { get; set; }

        public int ExecuteNonQuery()
        {
            using (DbCommand command = Prepare())
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the whole result at once, so the connection is free for other commands while the
        /// reader is open, as with an OLE DB client cursor.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            using (DbCommand command = Prepare())
            using (DbDataReader reader = command.ExecuteReader())
            {
                return new OleDbDataReader(reader);
            }
        }

        /// <summary>
        /// Gives each marker outside quotes the name @pN of the N-th parameter.
        /// </summary>
        private DbCommand Prepare()
        {
            if (connection.Inner == null || connection.Inner.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command requires an open and available Connection.");
            }
            DbCommand command = connection.Inner.CreateCommand();
            command.Transaction = Transaction?.Inner;
            var text = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < commandText.Length; i++)
            {
                char c = commandText[i];
                bool marker = c == '?' || (c == '@' && i + 1 < commandText.Length && (char.IsLetter(commandText[i + 1]) || commandText[i + 1] == '_'));
                if (quote != '\0' || !marker)
                {
                    if (quote == '\0' && (c == '\'' || c == '"' || c == '`'))
                    {
                        quote = c;
                    }
                    else if (c == quote)
                    {
                        quote = '\0';
                    }
                    text.Append(c);
                    continue;
                }
                while (c == '@' && i + 1 < commandText.Length && (char.IsLetterOrDigit(commandText[i + 1]) || commandText[i + 1] == '_'))
                {
                    i++;
                }
                if (command.Parameters.Count == Parameters.Count)
                {
                    throw new InvalidOperationException("No value given for one or more required parameters.");
                }
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + command.Parameters.Count;
                parameter.Value = Parameters[command.Parameters.Count].Value ?? DBNull.Value;
                text.Append(parameter.ParameterName);
                command.Parameters.Add(parameter);
            }
            command.CommandText = text.ToString();
            return command;
        }
    }

    /// <summary>
    /// A forward-only reader over rows read in full. GetDataTypeName answers with OLE DB type names.
    /// </summary>
    public sealed class OleDbDataReader
    {
        private readonly string[] names;
        private readonly Type[] types;
        private readonly string[] declaredTypes;
        private readonly List<object[]> rows = new List<object[]>();
        private int row = -1;

        internal OleDbDataReader(DbDataReader reader)
        {
            FieldCount = reader.FieldCount;
            names = new string[FieldCount];
            types = new Type[FieldCount];
            declaredTypes = new string[FieldCount];
            for (int i = 0; i < FieldCount; i++)
            {
                names[i] = reader.GetName(i);
                types[i] = reader.GetFieldType(i);
                declaredTypes[i] = reader.GetDataTypeName(i) ?? string.Empty;
            }
            while (reader.Read())
            {
                var values = new object[FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            RecordsAffected = reader.RecordsAffected;
        }

        public int FieldCount { get; }

        public int RecordsAffected { get; }

        public bool HasRows
        {
            get { return rows.Count > 0; }
        }

        public bool IsClosed { get; private set; }

        public object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        /// <summary>
        /// Read keeps working after Close in this stub, unlike OleDbDataReader, which throws
        /// InvalidOperationException.
        /// </summary>
        public bool Read()
        {
            row = Math.Min(row + 1, rows.Count);
            return row < rows.Count;
        }

        public void Close()
        {
            IsClosed = true;
        }

        public string GetName(int ordinal)
        {
            return names[ordinal];
        }

        public int GetOrdinal(string name)
        {
            int ordinal = Array.IndexOf(names, name);
            if (ordinal < 0)
            {
                ordinal = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }
            if (ordinal < 0)
            {
                throw new IndexOutOfRangeException(name);
            }
            return ordinal;
        }

        public object GetValue(int ordinal)
        {
            if (IsClosed || row < 0 || row >= rows.Count)
            {
                throw new InvalidOperationException("No data exists for the row/column.");
            }
            return rows[row][ordinal];
        }

        public bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) is DBNull;
        }

        /// <summary>
        /// By the current value's type, or by the column's type where the value is null or there
        /// is no current row. Text in a column declared as a date or time is a DATETIME.
        /// </summary>
        public string GetDataTypeName(int ordinal)
        {
            object value = row >= 0 && row < rows.Count ? rows[row][ordinal] : null;
            Type type = value == null || value is DBNull ? types[ordinal] : value.GetType();
            string declared = declaredTypes[ordinal].ToUpperInvariant();
            if (type == typeof(string) && (declared.Contains("DATE") || declared.Contains("TIME")))
            {
                return "DATETIME";
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return "BIT";
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                    return "SHORT";
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return "INT";
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "INT64";
                case TypeCode.Single:
                    return "SINGLE";
                case TypeCode.Double:
                    return "DOUBLE";
                case TypeCode.Decimal:
                    return "DECIMAL";
                case TypeCode.DateTime:
                    return "DATETIME";
                case TypeCode.String:
                    return "VARCHAR";
                default:
                    return "VARBINARY";
            }
        }

        public string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        public DateTime GetDateTime(int ordinal)
        {
            object value = GetValue(ordinal);
            // Text is parsed here as an invariant-culture date, where OleDbDataReader.GetDateTime
            // throws InvalidCastException for a value that is not a DateTime.
            return value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : (DateTime)value;
        }

        /// <summary>
        /// This getter and those below convert the value with Convert, so a column of another type
        /// still reads, whereas OleDbDataReader's typed getters do no conversion and throw
        /// InvalidCastException.
        /// </summary>
        public decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Lists the providers that OleDbConnection.Open serves here, in SOURCES_NAME and
    /// SOURCES_DESCRIPTION.
    /// </summary>
    public sealed class OleDbEnumerator
    {
        public DataTable GetElements()
        {
            // Two fixed rows and two columns, whereas OleDbEnumerator.GetElements reads the
            // registered providers and also returns SOURCES_PARSENAME, SOURCES_TYPE and other
            // columns.
            var table = new DataTable("Providers");
            table.Columns.Add("SOURCES_NAME", typeof(string));
            table.Columns.Add("SOURCES_DESCRIPTION", typeof(string));
            table.Rows.Add("MSDASQL", "MySQL and MariaDB through their ODBC connection string");
            table.Rows.Add("SQLite", "SQLite database files");
            return table;
        }
    }
}
