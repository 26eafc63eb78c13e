/*
 * Wraps one OleDbConnection, building its connection string and its identifier quote character
 * from a database kind string given at construction. Connect stores the credentials and calls
 * Login, which formats the matching template, opens the connection and caches the table list that
 * TableExist and Empty later read. Transactions are handed out as DbTransactionHolder objects,
 * which CreateTable, Execute, the database Log and the AddQuery overloads attach to their
 * commands. Most methods catch exceptions, copy the message into LastError and append it to the
 * log file, then report failure through Status or a return value rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows;


namespace Shared
{
    public class MyConnect
    {
        /// <summary>
        /// Created once in the constructor, while Login replaces its ConnectionString on each call,
        /// so one instance is reused across logins.
        /// </summary>
        public OleDbConnection Connection; // ADO.NET objects
        /// <summary>
        /// RefreshQuerys walks a copy of this list, so a Refresh that adds or removes entries
        /// cannot break that loop.
        /// </summary>
        public List<MyQuery> OpenedQuery = new List<MyQuery>();
        /// <summary>
        /// Overwritten by most operations, so it reflects only the outcome of the most recent call.
        /// </summary>
        public bool Status;
        /// <summary>
        /// Null until Login reaches GetTables; TableExist and Empty read it, so they need a
        /// completed Login first.
        /// </summary>
        public List<DatabaseTable> Tables;

        public string LastError = string.Empty;
        private readonly string DatabaseType = string.Empty;
        private readonly string ServerAddress;
        private readonly string DatabaseName;
        private string LoginName = string.Empty;
        private string Password = string.Empty;
        /// <summary>
        /// When non-empty, Login uses this pair instead of LoginName and Password.
        /// </summary>
        private string PublicLoginName = string.Empty;
        private string PublicPassword = string.Empty;
        /// <summary>
        /// Read only for the "sqlite" kind, where it replaces the words "Data Source" in the
        /// template.
        /// </summary>
        private readonly string LocalOleSettings = string.Empty;
        /// <summary>
        /// Indexed by DATABASE, so this must keep one entry per ProviderString entry in the same
        /// order. Only SQL Server (index 0) and PostgreSQL (index 6) quote identifiers with a double
        /// quote; every other kind keeps the backtick.
        /// </summary>
        public char[] Separator = { '"', '`', '`', '`', '`', '`', '"' };
        /// <summary>
        /// Indexed by DATABASE; the {0} to {3} slots are filled by Login with server, database
        /// name, login name and password, in that order, where the template has them.
        /// </summary>
        private readonly string[] ProviderString = {"Provider=SQLNCLI;" +  // 0 SQL Server
                                                    "Server={0};" +
                                                    "Database={1};" +
                                                    "Uid={2};" +
                                                    "Pwd={3};",
                                                    "Provider=Microsoft.Jet.OLEDB.4.0;" + // 1 ACCESS
                                                    "Data Source={0}",
                                                    "Provider=MSDASQL.1;" + // 2 ODBC MySQL ANSI
                                                    "HOST={0};" +
                                                    "DATABASE={1};" +
                                                    "UID={2};" +
                                                    "PWD={3};" +
                                                    "OPTION=3;STMT=SET SESSION sql_mode='ANSI';",
                                                    "Driver={Microsoft ODBC for ORACLE};" +
                                                    "SERVER={0};",
                                                    "Data Source={0}.db3",
                                                    "Provider={0}",
                                                    "Provider=PostgreSQL OLE DB Provider;" + // 6 PostgreSQL
                                                    "Data Source={0};" +
                                                    "location={1};" +
                                                    "User ID={2};" +
                                                    "password={3};"};

        /// <summary>
        /// Starts at 1, so Separator[1] applies before any Login. A kind string that matches no
        /// branch in Login leaves this and the connection string as they were.
        /// </summary>
        public int DATABASE = 1;
        private string ProviderName = string.Empty;
        private readonly List<MyQuery> LocalQueryList = new List<MyQuery>();
        


        // CONSTRUCTOR HAS TO BE THE FIRST TO BE CALLED
        public MyConnect(string DatabaseType, string ServerAddress, string DatabaseName, string LoginName, string Password, string LocalOleSettings = "")
        {
            this.DatabaseType = DatabaseType;
            this.ServerAddress = ServerAddress;
            this.DatabaseName = DatabaseName;
            this.LoginName = LoginName;
            this.Password = Password;
            this.LocalOleSettings = LocalOleSettings;
            // No connection string is set here; nothing is opened until Login.
            Connection = new OleDbConnection();
            Connection.InfoMessage += oledbConnection1_InfoMessage;
        }

        /// <summary>
        /// Receives informational messages from Connection and does nothing with them.
        /// </summary>
        private void oledbConnection1_InfoMessage(object myObject, OleDbInfoMessageEventArgs myMessage)
        {
        }

      

        // LOG ON TEXT FILE
        public void Log(string msg)
        {
            // Any failure while opening or writing the file is swallowed, so logging never throws
            // to the caller.
            try
            {
                LogFile l = new LogFile("Log.xml", 512);
                if (l.Open(FileMode.OpenOrCreate))
                {
                    Clock vs = new Clock();
                    // Each entry is one line: timestamp, machine name, the TerminalName setting
                    // and the message, encoded with Encoding.Default.
                    byte[] b = Encoding.Default.GetBytes(vs.Readf(DateTime.Now) + " - " + Environment.MachineName + " - " + Clock.GetSetting("TerminalName") + " - "
                                                       + msg + "\n");
                    // Moving to the end makes each call append instead of overwriting the start of
                    // a file opened with OpenOrCreate.
                    l.Seek(0L, SeekOrigin.End);
                    l.WriteBytes(b, 0, b.Length);
                    l.Close();
                }
            }
            catch
            {
            }
        }


        // LOG ON DATABASE
        public void Log(string msg, DbTransactionHolder transaction)
        {
            // Errors are swallowed, so a missing Log table or a failed insert is silent.
            try
            {
                Clock v = new Clock();
                // The always-false condition returns no rows but gives the Log table's column
                // layout, which FieldPut fills before Insert writes one new row inside the given
                // transaction.
                MyQuery query = AddQuery("SELECT * FROM Log WHERE 1 = 0", new List<QueryParameter>(), true, transaction);
                query.FieldPut("DataHorario", DateTime.Now);
                query.FieldPut("Hora", v.Finetimef(DateTime.Now));
                query.FieldPut("TerminalWindows", Environment.MachineName);
                query.FieldPut("Terminal", Clock.GetSetting("TerminalName"));
                query.FieldPut("Descrizione", msg);
                query.FieldPut("DeleteYN", "String");
                query.Insert("Log", transaction);
            }
            catch
            {
            }
        }

        public bool Connect(string LoginName, string Password, string PublicLoginName = "", string PublicPassword = "")
        {
            // Empty arguments keep the credentials from the constructor, but the public pair is
            // always overwritten, so calling without it clears an earlier one.
            if (LoginName != string.Empty) this.LoginName = LoginName;
            if (Password != string.Empty) this.Password = Password;
            this.PublicLoginName = PublicLoginName;
            this.PublicPassword = PublicPassword;
            return Login();
        }

        public void Disconnect()
        {
            Connection.Close();
        }

        public List<ProviderInfo> Provider()
        {
            // GetElements lists the OLE DB sources registered on the machine; only the first
            // column of each row is kept as the name.
            OleDbEnumerator oleEnum = new OleDbEnumerator();
            DataTable pro = oleEnum.GetElements();
            List<ProviderInfo> lista = new List<ProviderInfo>();
            foreach (DataRow dataRow in pro.Rows)
            {
                object ob =dataRow[0];
                lista.Add(new ProviderInfo{Name = ob.ToString()});
            }

            return lista;
        }

        // EMERGENCY
        public void FreeResource()
        {
            // Forces a full collection and then waits for finalizers to run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public string GetLoginName()
        {
            return LoginName;
        }

        public string GetPassword()
        {
            return Password;
        }

        public string GetDatabaseType()
        {
            return DatabaseType;
        }

        public string GetDatabaseName()
        {
            return DatabaseName;
        }

        public string GetServerAddress()
        {
            return ServerAddress;
        }

        public DbTransactionHolder BeginTransaction()
        {
            // On failure the holder is still returned, with no transaction set and Status false.
            DbTransactionHolder transaction = new DbTransactionHolder();

            try
            {
                // Needs an open connection, so Login must have succeeded.
                transaction.SetTransaction(Connection.BeginTransaction(IsolationLevel.ReadCommitted));
                Status = true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message);
                Status = false;
            }

            return transaction;
        }

        public bool Commit(DbTransactionHolder transaction)
        {
            try
            {
                // A holder without a transaction makes this throw; the exception is caught and
                // false is returned.
                transaction.GetTransaction().Commit();
                Status = true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message);
                Status = false;
            }

            return Status;
        }

        public bool Rollback(DbTransactionHolder transaction)
        {
            try
            {
                // A null holder, or one without a transaction, returns false without touching
                // LastError or the log.
                if ((transaction != null) && (transaction.GetTransaction() != null))
                {
                    transaction.GetTransaction().Rollback();
                    Status = true;
                }
                else
                {
                    Status = false;
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message);
                Status = false;
            }

            return Status;
        }

        private void RefreshQuerys()
        {
            // Compares the raw DatabaseType, case-sensitively, unlike Login, which lowercases it.
            if (DatabaseType == "Access")
            {
                foreach (MyQuery myQ in new List<MyQuery>(OpenedQuery))
                {
                    myQ.Refresh(false);
                }
            }
        }

        public bool Login()
        {
            bool ret;

            string MyLoginName;
            string MyPassword;


            // The public pair wins whenever PublicLoginName is non-empty, and PublicPassword is
            // then used even if it is empty.
            if (PublicLoginName.Length > 0)
            {
                MyLoginName = PublicLoginName;
                MyPassword = PublicPassword;
            }
            else
            {
                MyLoginName = LoginName;
                MyPassword = Password;
            }

            


            // Lowercasing lets "SQL Server" and "sql server" match alike; CreateTable also
            // branches on this value.
            ProviderName = DatabaseType.ToLower();

            try
            {
                if (ProviderName == "access")
                {
                    DATABASE = 1;
                    // Only DatabaseName, the file path, fills the template.
                    Connection.ConnectionString = string.Format(ProviderString[DATABASE], DatabaseName);
                }
                else if (ProviderName == "sql server")
                {
                    DATABASE = 0;
                    // For example server "srv", database "db", user "u" and password "p" give
                    // "Provider=SQLNCLI;Server=srv;Database=db;Uid=u;Pwd=p;".
                    Connection.ConnectionString = string.Format(ProviderString[DATABASE], ServerAddress, DatabaseName, MyLoginName, MyPassword);
                }
                else if (ProviderName == "mysql_odbc_8.0_ansi_driver")
                {
                    DATABASE = 2;
                    Connection.ConnectionString = string.Format(ProviderString[DATABASE], ServerAddress, DatabaseName, MyLoginName, MyPassword);
                }
                else if (ProviderName == "sqlite")
                {
                    DATABASE = 4;
                    // DatabaseName "app" gives "Data Source=app.db3"; with LocalOleSettings set,
                    // the words "Data Source" are swapped for it and "=app.db3" stays.
                    if (LocalOleSettings != string.Empty)
                        Connection.ConnectionString =
                            string.Format(ProviderString[DATABASE], DatabaseName).Replace("Data Source",
                                LocalOleSettings);
                    else
                        Connection.ConnectionString = string.Format(ProviderString[DATABASE], DatabaseName);
                }
                else if (ProviderName == "postgre sql oledb 4.0")
                {
                    DATABASE = 6;
                    Connection.ConnectionString = string.Format(ProviderString[DATABASE], ServerAddress, DatabaseName, MyLoginName, MyPassword);
                }
                else if (ProviderName == "oledb")
                {
                    DATABASE = 5;
                    // DatabaseName is used as the whole provider part, giving "Provider=" followed
                    // by it.
                    Connection.ConnectionString = string.Format(ProviderString[DATABASE], DatabaseName);
                }
                // Runs even when no branch matched, using whatever connection string was already
                // set; an Open failure lands in the catch.
                Connection.Open(); // openconnection
                // The table list is read once per login, so tables made later by CreateTable are
                // absent from Tables until the next Login.
                Tables = GetTables();
                Status = ret = true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message);
                // Besides LastError and the log, failures are shown in an error dialog owned by
                // the application's main window.
                MessageDialog.Show(Application.Current.MainWindow, "MyConnect.Login()", e.Message, MessageIcon.Error);
                Status = ret = false;
            }

            return ret;
        }

        public List<DatabaseTable> GetDatabaseTables()
        {
            return Tables;
        }

        // EXTRACT TABLE LIST
        private List<DatabaseTable> GetTables()
        {
            var list = new List<DatabaseTable>();
            try
            {
                // The four restrictions are catalog, schema, table name and table type; only the
                // type is restricted.
                string[] restrictions = {null, null, null, @"table"};
                foreach (DataRow row in Connection.GetSchema("Tables", restrictions).Rows)
                {
                    list.Add(new DatabaseTable{ Table = row.Field<string>("TABLE_NAME")});
                }
            }
            catch (Exception e)
            {
                // On failure the rows gathered so far are returned, and Login still counts as
                // successful.
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message);
            }

            return list;
        }

        // CREATE NEW TABLE -- IT ADD ONLY COLUMN USED BY THE APPLICATION
        public bool CreateTable(TableDefinition data, DbTransactionHolder transaction)
        {
            string SQL2;
            string SQL = string.Empty;
            try
            {
                SQL = "CREATE TABLE " + data.GetTable() + " (";
                foreach (TreeItem items in data.GetFields())
                {
                    // The caption names the value type, which picks the column type; a caption
                    // matching no branch adds no column.
                    if (items.GetCaption() == "Number")
                    {
                        // Name "Id" with IsSelected gives "Id Int PRIMARY KEY,"; without it, "Id
                        // Int ,". GetDepth fills slot {1}, which the format does not use.
                        SQL2 = string.Format("{0} Int {2},", items.Name, items.GetDepth(), items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                    }
                    else if (items.GetCaption() == "String")
                    {
                        if (ProviderName == "sql server")
                        {
                            // The length comes from GetDepth, so depth 50 gives "Name nVarChar
                            // (50),". GetOrdinal fills a slot the format does not use.
                            SQL2 = string.Format("{0} nVarChar ({1}),", items.Name, items.GetDepth(), items.GetOrdinal());
                        }
                        else
                        {
                            SQL2 = string.Format("{0} nVarChar (max),", items.Name);
                        }
                    }
                    else if (items.GetCaption() == "DateTime" || items.GetCaption() == "TimeSpan")
                    {
                        // These three kinds get DateTime; every other kind gets DateTime2.
                        if (ProviderName == "sql server" || ProviderName == "mysql_odbc_8.0_ansi_driver" || ProviderName == "access")
                        {
                            SQL2 = string.Format("{0} DateTime {1},", items.Name, items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                        }
                        else
                        {
                            SQL2 = string.Format("{0} DateTime2 {1},", items.Name, items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                        }
                    }
                    else if (items.GetCaption() == "Boolean")
                    {
                        // Only "sql server" gets bit; other kinds store the value as a
                        // one-character string.
                        if (ProviderName == "sql server")
                        {
                            SQL2 = string.Format("{0} bit,", items.Name);
                        }
                        else
                        {
                            SQL2 = string.Format("{0} nVarChar (1),", items.Name);
                        }
                    }
                    else if (items.GetCaption() == "Byte[]")
                    {
                        // Kinds not named in this chain contribute nothing, so the column is left
                        // out of the table.
                        if (ProviderName == "access")
                        {
                            SQL2 = string.Format("{0} image,", items.Name);
                        }
                        else if (ProviderName == "sql server")
                        {
                            SQL2 = string.Format("{0} image,", items.Name);
                        }
                        else if (ProviderName == "mysql_odbc_8.0_ansi_driver")
                        {
                            SQL2 = string.Format("{0} longblob,", items.Name);
                        }
                        else
                        {
                            SQL2 = string.Empty;
                        }
                    }
                    else if (items.GetCaption() == "Double")
                    {
                        // The final branch's float covers every kind not matched by the branches
                        // above it.
                        if (ProviderName == "mysql_odbc_8.0_ansi_driver")
                        {
                            SQL2 = string.Format("{0} double {1},", items.Name, items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                        }
                        else if (ProviderName == "postgresql")
                        {
                            SQL2 = string.Format("{0} double precision {1},", items.Name, items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                        }
                        else
                        {
                            SQL2 = string.Format("{0} float {1},", items.Name, items.IsSelected() ? "PRIMARY KEY" : string.Empty);
                        }
                    }
                    else
                    {
                        SQL2 = string.Empty;
                    }
                    SQL += SQL2;
                }

                // Every column fragment ends with a comma, and many end with " ," because their
                // trailing format slot may be empty. Only that comma and the spaces before it are
                // dropped, so fragments ending in ")," or a bare "," keep their text.
                SQL = SQL.TrimEnd(',').TrimEnd(' ');
                // After the trim, the column list is closed and backticks become the kind's quote
                // character, so "`Id`" becomes "\"Id\"" for "sql server".
                SQL += ")";
                SQL = SQL.Replace('`', Separator[DATABASE]);
                if (ProviderName == "mysql_odbc_8.0_ansi_driver")
                {
                    SQL += ";";
                }
                // Runs inside the caller's transaction; a null holder throws, which is caught and
                // returns false.
                OleDbCommand cmd = new OleDbCommand(SQL, Connection);
                cmd.Transaction = transaction.GetTransaction();
                cmd.ExecuteNonQuery();

                // Indexes are created after the table in the same transaction; a failure returns
                // false and leaves rollback to the caller.
                foreach (IndexDefinition items in data.GetIndexes())
                {
                    // A unique index "IxName" on table "Item" with fields "Name" gives "CREATE
                    // UNIQUE INDEX IxName ON Item (Name)"; a non-unique one gives "CREATE  INDEX"
                    // with two spaces.
                    SQL2 = string.Format("CREATE {0} INDEX {1} ON {2} ({3})", items.IsUnique() ? "UNIQUE" : string.Empty, items.GetIndex(), data.GetTable(), items.GetFields());
                    SQL2 = SQL2.Replace('`', Separator[DATABASE]);
                    cmd = new OleDbCommand(SQL2, Connection);
                    cmd.Transaction = transaction.GetTransaction();
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                // SQL still holds the CREATE TABLE text when an index statement fails, so that
                // text is what gets logged.
                LogFile.AppendLogEntry(e.Message + " - " + SQL);
                return false;
            }
        }

        // TRUE ONLY FOR AN EXISTING TABLE WITHOUT ROWS
        public bool Empty(string table)
        {
            // Checks the cached list from Login, so a table missing from it yields false without
            // querying.
            if (TableExist(table))
            {
                // Runs outside any transaction and has no catch, so reader errors reach the
                // caller.
                OleDbCommand cmd = new OleDbCommand("SELECT COUNT(*) FROM " + table, Connection); // QUERY TO BE RUN
                OleDbDataReader oRdr = cmd.ExecuteReader();
                oRdr.Read();
                // Converting to double accepts the count whether the provider returns it as Int32,
                // Int64 or Decimal.
                Status = Convert.ToDouble(oRdr.GetValue(0)) == 0;
                oRdr.Close();
            }
            else Status = false;

            return Status;
        }

        // GET TABLE LIST AND CHECK IF TABLE EXIST
        public bool TableExist(string table)
        {
            // Names compare with exact case, so "Item" does not match "item".
            for (var i = 0; i < Tables.Count; i++)
            {
                if (Tables[i].Table.ToString() == table)
                {
                    return true;
                }
            }
            return false;
        }

        public MyQuery AddQuery(string SqlCommand, List<QueryParameter> Parameter, bool Step)
        {
            MyQuery q = new MyQuery(this, SqlCommand, Parameter, Step);
            // Copies the query's Status so the caller can check it on this object.
            Status = q.Status;
            return q;
        }

        public MyQuery AddQuery(DbTransactionHolder transaction, string SqlCommand, List<QueryParameter> Parameter, bool Step)
        {
            MyQuery q = new MyQuery(this, transaction, SqlCommand, Parameter, Step);
            Status = q.Status;
            return q;
        }

        /// <summary>
        /// A call with exactly three arguments binds to the first overload, since C# prefers a
        /// candidate that needs no default argument; a null transaction here picks the
        /// non-transactional constructor.
        /// </summary>
        public MyQuery AddQuery(string SqlCommand, List<QueryParameter> Parameter, bool Step, DbTransactionHolder transaction = null)
        {
            MyQuery q;
            if (transaction == null)
            {
                q = new MyQuery(this, SqlCommand, Parameter, Step);
            }
            else
            {
                q = new MyQuery(this, transaction, SqlCommand, Parameter, Step);
            }

            Status = q.Status;
            return q;
        }

        public void FreeQuery(MyQuery Query)
        {
            // Delegates entirely to the query; the connection keeps no record of it.
            Query.FreeQuery();
        }

        /// <summary>
        /// Returns the number of affected rows, or -1 on failure.
        /// </summary>
        public int Execute(string SqlCommand, List<QueryParameter> par, DbTransactionHolder transaction)
        {
            int ret = -1;
            try
            {
                OleDbCommand cmd = new OleDbCommand(SqlCommand.Replace('`', Separator[DATABASE]), Connection);

                // A null holder throws here and is caught, so the method returns -1.
                cmd.Transaction = transaction.GetTransaction();
                // OleDbCommand binds parameters by position to "?" markers, not by name, so the
                // list order must follow the SQL.
                foreach (QueryParameter pa in par)
                {
                    cmd.Parameters.Add(new OleDbParameter(pa.GetName(), pa.GetValue()));
                }

                ret = cmd.ExecuteNonQuery();
                Status = true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message + " - " + SqlCommand);
                Status = false;
            }

            return ret;
        }

        public string GetStringValue(DbDataRecord record, string FieldName)
        {
            string ret = string.Empty;
            try
            {
                // Returns the first column whose name matches exactly; if none does, the result is
                // empty and Status is left unchanged.
                for (var i = 0; i < record.FieldCount; i++)
                {
                    if (record.GetName(i) == FieldName)
                    {
                        return record.GetString(i);
                    }
                }
            }
            catch (Exception e)
            {
                // GetString throws on non-string or null values; the caller then gets an empty
                // string with Status false.
                LastError = e.Message;
                LogFile.AppendLogEntry(e.Message + " - " + FieldName);
                Status = false;
            }
            return ret;
        }
    }
}
