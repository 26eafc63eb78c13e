/*
 * Runs the Shared database layer's MyConnect and MyQuery through the same scenarios twice, once
 * against MariaDB over ODBC and once against an SQLite file, with the kind passed in as theory
 * data to Connect. Most theories first build their table through WithTable, which drops and
 * recreates it, so a run does not depend on rows left by an earlier one. Queries opened with
 * AddQuery stay listed in the connection's OpenedQuery until FreeQuery. Writes take a
 * DbTransactionHolder, and rows written with a freshly made holder are still there for later
 * reads, even from a new connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Shared;
using Xunit;

/// <summary>
/// The Shared database layer against MariaDB on this machine (settings from the environment, as
/// .ci/run creates them) and against an SQLite file in the temporary folder.
/// </summary>
public class DatabaseTests
{
    /// <summary>
    /// Shared empty parameter list for statements without placeholders; nothing adds to it, since
    /// every call site would see the change.
    /// </summary>
    private static readonly List<QueryParameter> None = new List<QueryParameter>();

    /// <summary>
    /// Opens a connection for the given kind: "mariadb" uses the MySQL ODBC driver with host,
    /// database, user and password from the environment, and any other kind opens the SQLite file
    /// apptest in the temporary folder. A failed login fails the calling test, so callers only ever
    /// get a connection that logged in.
    /// </summary>
    private static MyConnect Connect(string kind)
    {
        MyConnect db = kind == "mariadb"
            ? new MyConnect("MYSQL_ODBC_8.0_ANSI_DRIVER", Setting("DB_HOST", "localhost"), Setting("DB_NAME", "apptest"), Setting("DB_USER", "app"), Setting("DB_PASSWORD", "app"))
            : new MyConnect("SQLite", string.Empty, Path.Combine(Path.GetTempPath(), "apptest"), string.Empty, string.Empty);
        // The second argument of Assert.True is the failure message, so a refused login shows the
        // driver's error text.
        Assert.True(db.Connect(string.Empty, string.Empty), db.LastError);
        return db;
    }

    /// <summary>
    /// The fallback is used only when GetEnvironmentVariable returns null, that is, when the
    /// variable is not set.
    /// </summary>
    private static string Setting(string name, string fallback)
    {
        return Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    /// <summary>
    /// Every parameter gets the same name p; the tests rely on list order, not on the name, to
    /// match each ? placeholder.
    /// </summary>
    private static QueryParameter Parameter(object value)
    {
        return new QueryParameter { Name = "p", Value = value };
    }

    /// <summary>
    /// A fresh table T(ID int, Name varchar, Amount double, Made datetime) holding the given rows.
    /// </summary>
    private static MyConnect WithTable(string kind, string table, params object[][] rows)
    {
        MyConnect db = Connect(kind);
        var transaction = new DbTransactionHolder();
        // Dropping first makes the table start empty whatever an earlier run left in it.
        db.Execute("DROP TABLE IF EXISTS " + table, None, transaction);
        // Execute gives a row count or -1 on failure, as the tests below show, so >= 0 accepts a
        // CREATE that reports zero rows.
        Assert.True(db.Execute("CREATE TABLE " + table + " (ID int, Name varchar(20), Amount double, Made datetime)", None, transaction) >= 0, db.LastError);
        foreach (object[] row in rows)
        {
            // Each row array gives ID, Name, Amount and Made in that order; a null element is
            // stored as SQL NULL, and each insert must report exactly one row.
            Assert.Equal(1, db.Execute("INSERT INTO " + table + " (ID, Name, Amount, Made) VALUES (?, ?, ?, ?)", row.Select(Parameter).ToList(), transaction));
        }
        return db;
    }

    /// <summary>
    /// Reads COUNT(*) through FieldGetDouble and casts it, so 1.0 becomes 1; the query is not freed
    /// here.
    /// </summary>
    private static int Count(MyConnect db, string table)
    {
        MyQuery query = db.AddQuery("SELECT COUNT(*) AS N FROM " + table, None, true);
        return (int)query.FieldGetDouble("N");
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void ListsTablesAndTellsEmptyOnes(string kind)
    {
        // Each setup connection is closed at once; only the third connection's view of the tables
        // is checked.
        WithTable(kind, "Listed").Disconnect();
        WithTable(kind, "Filled", new object[] { 1, "a", 1.0, "2026-01-01 00:00:00" }).Disconnect();
        // The table list is read at login.
        MyConnect db = Connect(kind);
        Assert.Contains(db.GetDatabaseTables(), t => t.Table == "Listed");
        Assert.True(db.TableExist("Listed"));
        // Table names are matched case-sensitively, so the lower-case spelling is not found.
        Assert.False(db.TableExist("listed"));
        Assert.True(db.Empty("Listed"));
        Assert.False(db.Empty("Filled"));
        // Empty answers false for a table that does not exist, so it can not serve as an existence
        // check.
        Assert.False(db.Empty("Missing"));
        db.Disconnect();
    }

    [Fact]
    public void LoginReportsAProviderThatIsNotHere()
    {
        var db = new MyConnect("Access", string.Empty, "old.mdb", string.Empty, string.Empty);
        // Earlier message boxes are cleared so Assert.Single sees only this login's message, which
        // is the LastError text prefixed with MyConnect.Login(): .
        System.Windows.MessageBox.Shown.Clear();
        Assert.False(db.Connect(string.Empty, string.Empty));
        Assert.False(db.Status);
        // A provider that is not served fails the login, and the error names the OLE DB provider
        // it would need.
        Assert.Contains("Microsoft.Jet.OLEDB.4.0", db.LastError);
        Assert.Equal("MyConnect.Login(): " + db.LastError, Assert.Single(System.Windows.MessageBox.Shown));
        var postgres = new MyConnect("Postgre SQL OLEDB 4.0", "localhost", Path.Combine(Path.GetTempPath(), "old"), "app", "app");
        Assert.False(postgres.Connect(string.Empty, string.Empty));
        Assert.Contains("PostgreSQL OLE DB Provider", postgres.LastError);
    }

    [Fact]
    public void ListsTheProvidersServedHere()
    {
        var db = new MyConnect("SQLite", string.Empty, "unused", string.Empty, string.Empty);
        // Only MSDASQL and SQLite are listed, in that order.
        Assert.Equal(new[] { "MSDASQL", "SQLite" }, db.Provider().Select(p => p.Name));
    }

    /// <summary>
    /// Builds a field for CreateTable: the caption carries the type name and the selected flag
    /// marks the primary key column.
    /// </summary>
    private static TreeItem Field(string name, string kind, bool key = false)
    {
        var item = new TreeItem { Name = name };
        item.SetCaption(kind);
        item.SetSelected(key);
        return item;
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void CreatesATableFromItsDefinition(string kind)
    {
        MyConnect db = Connect(kind);
        var transaction = new DbTransactionHolder();
        db.Execute("DROP TABLE IF EXISTS Created", None, transaction);
        // The field typed Unknown is left out of the created table, as the column list checked
        // below shows: ID, Flag, Made, Amount.
        var fields = new List<TreeItem> { Field("ID", "Number", true), Field("Flag", "Boolean"), Field("Note", "Unknown"), Field("Made", "DateTime"), Field("Amount", "Double") };
        // Index CreatedAmount on Amount; with true, a repeated Amount is refused below.
        var definition = new TableDefinition("Created", fields, new List<IndexDefinition> { new IndexDefinition("CreatedAmount", "Amount", true) });
        Assert.True(db.CreateTable(definition, transaction), db.LastError);
        MyQuery query = db.AddQuery("SELECT * FROM Created", None, true);
        Assert.Equal(new[] { "ID", "Flag", "Made", "Amount" }, Enumerable.Range(0, query.FieldCount).Select(query.FieldName));
        Assert.Equal(1, db.Execute("INSERT INTO Created (ID, Amount) VALUES (1, 2.5)", None, transaction));
        // The primary key and the unique index both refuse a second row with the same value.
        Assert.Equal(-1, db.Execute("INSERT INTO Created (ID, Amount) VALUES (1, 3.5)", None, transaction));
        Assert.Equal(-1, db.Execute("INSERT INTO Created (ID, Amount) VALUES (2, 2.5)", None, transaction));
        // A second CreateTable of an existing table fails.
        Assert.False(db.CreateTable(definition, transaction));
        // A last column whose fragment ends in a bare "," or ")," keeps its text.
        db.Execute("DROP TABLE IF EXISTS Flags", None, transaction);
        var flags = new TableDefinition("Flags", new List<TreeItem> { Field("Id", "Number", true), Field("Ok", "Boolean") }, new List<IndexDefinition>());
        Assert.True(db.CreateTable(flags, transaction), db.LastError);
        MyQuery flagged = db.AddQuery("SELECT * FROM Flags", None, true);
        Assert.Equal(new[] { "Id", "Ok" }, Enumerable.Range(0, flagged.FieldCount).Select(flagged.FieldName));
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void ReadsRowsByNameAndPosition(string kind)
    {
        // Row 2 has null Amount and Made, used below to see how nulls read back.
        MyConnect db = WithTable(kind, "Readable", new object[] { 1, "one", 12.5, "2026-12-19 10:30:00" }, new object[] { 2, "two", null, null });
        MyQuery query = db.AddQuery("SELECT ID, Name, Amount, Made FROM Readable WHERE ID >= ? ORDER BY ID", new List<QueryParameter> { Parameter(1) }, true);
        Assert.True(query.Status, query.LastError);
        // An opened query stays in OpenedQuery until FreeQuery removes it.
        Assert.Contains(query, db.OpenedQuery);
        Assert.Equal("one", query.FieldGet("Name"));
        Assert.Equal("one", query.FieldGetBuffer("Name"));
        Assert.Equal(12.5, query.FieldGetDouble("Amount"));
        Assert.Equal(new DateTime(2026, 12, 19, 10, 30, 0), query.FieldGetDate("Made"));
        // Reading by position returns text: the int 1 as "1" and the datetime as yyyy-MM-dd
        // HH:mm:ss.
        Assert.Equal("1", query.FieldGet(0));
        Assert.Equal("2026-12-19 10:30:00", query.FieldGet(3));
        Assert.Equal("DOUBLE", query.GetType(2));
        Assert.Equal(2, query.FieldPos("Amount"));
        // FieldPos is case-sensitive and gives -1 for an unknown name.
        Assert.Equal(-1, query.FieldPos("amount"));
        // Position 4 is past the last of four columns, and both the name and the value come back
        // empty instead of throwing.
        Assert.Equal(string.Empty, query.FieldName(4));
        Assert.Equal(string.Empty, query.FieldGet(4));
        Assert.True(query.Skip());
        Assert.Equal("two", query.FieldGetBuffer("Name"));
        // A null Amount reads back as an empty string, and a null date as a date in year 1.
        Assert.Equal(string.Empty, query.FieldGet(2));
        Assert.Equal(1, query.FieldGetDate("Made").Year);
        // Skip moves to the next row and returns false once past the last one.
        Assert.False(query.Skip());
        db.FreeQuery(query);
        Assert.DoesNotContain(query, db.OpenedQuery);
        MyQuery empty = db.AddQuery("SELECT * FROM Readable WHERE ID = 0", None, true);
        // Status is false for a query that returned no rows as well as for a broken one; only the
        // broken one is checked for a LastError text.
        Assert.False(empty.Status);
        MyQuery broken = db.AddQuery("SELECT * FROM Missing", None, true);
        Assert.False(broken.Status);
        Assert.NotEmpty(broken.LastError);
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void CommitsAndRollsBack(string kind)
    {
        MyConnect db = WithTable(kind, "Kept");
        // BeginTransaction returns the holder to pass to each Execute, and db.Status tells whether
        // starting it worked.
        DbTransactionHolder transaction = db.BeginTransaction();
        Assert.True(db.Status, db.LastError);
        db.Execute("INSERT INTO Kept (ID) VALUES (1)", None, transaction);
        Assert.True(db.Rollback(transaction));
        // Count takes no holder, so a zero here shows the rolled-back row is gone.
        Assert.Equal(0, Count(db, "Kept"));
        transaction = db.BeginTransaction();
        db.Execute("INSERT INTO Kept (ID) VALUES (2)", None, transaction);
        Assert.True(db.Commit(transaction));
        Assert.Equal(1, Count(db, "Kept"));
        // A holder that never began a transaction can be neither rolled back nor committed; both
        // calls return false.
        Assert.False(db.Rollback(new DbTransactionHolder()));
        Assert.False(db.Commit(new DbTransactionHolder()));
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void InsertsUpdatesAndDeletesBufferedRows(string kind)
    {
        MyConnect db = WithTable(kind, "Written");
        var transaction = new DbTransactionHolder();
        // WHERE 1 = 0 yields no rows, so the query serves only as a field buffer for building
        // INSERT and UPDATE statements.
        MyQuery row = db.AddQuery("SELECT * FROM Written WHERE 1 = 0", None, true);
        row.FieldPut("ID", "1");
        // Fields can be set by name or by position; position 1 is Name.
        row.FieldPut(1, "first");
        row.FieldPut("Amount", 1234.5, 2);
        row.FieldPutDate("Made", "2026-12-19 08:00:00");
        Assert.Equal(1, row.Insert("Written", transaction));
        Assert.Equal(new DateTime(2026, 12, 19, 8, 0, 0), db.AddQuery("SELECT Made FROM Written", None, true).FieldGetDate("Made"));
        // ClearFieldsInfo empties the buffered values before the next row is built.
        row.ClearFieldsInfo();
        row.FieldPut("ID", "2");
        // A text that does not parse as a date marks Made as null instead of failing, so the
        // insert still reports one row.
        row.FieldPutDate("Made", "not a date");
        Assert.Equal(1, row.Insert("Written", transaction));

        row.ClearFieldsInfo();
        row.FieldPut("Name", "changed");
        // SetNull makes the update write NULL into Amount.
        row.SetNull("Amount");
        // Update takes the WHERE text with its own parameter list; only row 1 matches ID = 1.
        Assert.Equal(1, row.Update("Written", "WHERE ID = ?", new List<QueryParameter> { Parameter(1) }, transaction));
        MyQuery check = db.AddQuery("SELECT * FROM Written ORDER BY ID", None, true);
        Assert.Equal("changed", check.FieldGet("Name"));
        Assert.Equal(string.Empty, check.FieldGet("Amount"));
        // Clearing the buffer keeps the null flag that the unparsable date raised.
        Assert.Equal(string.Empty, check.FieldGet("Made"));
        check.Skip();
        // Row 2 was inserted with the unparsable date, so its Made is null as well.
        Assert.Equal(string.Empty, check.FieldGet("Made"));

        Assert.Equal(1, row.Delete("Written", "WHERE ID = ?", new List<QueryParameter> { Parameter(2) }, transaction));
        Assert.Equal(1, Count(db, "Written"));
        // Insert into a missing table returns -1 and clears the query's Status.
        Assert.Equal(-1, row.Insert("Missing", transaction));
        Assert.False(row.Status);
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void RerunsWithRowChangeAndUserFilterParameters(string kind)
    {
        MyConnect db = WithTable(kind, "Filtered", new object[] { 1, "a", 1.0, null }, new object[] { 2, "b", 2.0, null }, new object[] { 3, "c", 3.0, null });
        MyQuery query = db.AddQuery("SELECT * FROM Filtered WHERE ID = ?", new List<QueryParameter> { Parameter(1) }, true);
        // The stored row-change and user-filter lists are bound when the text is replaced: the
        // first ? takes the row-change ID 1 and the second takes "c".
        query.SetRowChangeParameter(new List<QueryParameter> { Parameter(1) });
        query.SetUserFilterParameter(new List<QueryParameter> { Parameter("c") });
        // With ID > 1 and Name <> 'c', rows 2 and 3 pass the first test but row 3 fails the
        // second, so only b is left.
        Assert.True(query.SetQueryStringTbl("SELECT * FROM Filtered WHERE ID > ? AND `Name` <> ? ORDER BY ID", true));
        Assert.Equal("b", query.FieldGet("Name"));
        Assert.False(query.Skip());
        db.Execute("INSERT INTO Filtered (ID, Name) VALUES (4, 'd')", None, new DbTransactionHolder());
        // Refresh reruns the same text and parameters, so the row with ID 4 inserted since then
        // now follows b, and the query stays registered.
        Assert.True(query.Refresh(true));
        Assert.Contains(query, db.OpenedQuery);
        Assert.True(query.Skip());
        Assert.Equal("d", query.FieldGet("Name"));
        // Replacing the text with a failing statement returns false.
        Assert.False(query.SetQueryStringTbl("SELECT * FROM Missing"));
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void ExportsRowsAsAnHtmlTable(string kind)
    {
        MyConnect db = WithTable(kind, "Exported", new object[] { 1, "a", 1.25, null }, new object[] { 2, "b", 2.5, null });
        MyQuery query = db.AddQuery("SELECT * FROM Exported ORDER BY ID", None, true);
        string file = Path.Combine(Path.GetTempPath(), "exported-" + kind + ".html");
        // Name and Amount are written under those headers; the flags ask for a right-aligned total
        // only under Amount, so the last row holds 1.25 + 2.5 = 3.75 with an empty Name cell,
        // written with two decimals and a decimal comma as expected below.
        Assert.True(query.SaveToHTML(file, "Title", new[] { "Name", "Amount" }, new[] { "Name", "Amount" }, 2, new[] { false, true }));
        string html = File.ReadAllText(file);
        Assert.Contains("<tr><th>Name</th><th>Amount</th></tr>", html);
        Assert.Contains("<tr><td>a</td><td align=\"right\">1,25</td></tr>", html);
        Assert.Contains("<tr><td></td><td align=\"right\">3,75</td></tr></table>", html);
        db.Disconnect();
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void LogsToTheLogTable(string kind)
    {
        MyConnect db = Connect(kind);
        var transaction = new DbTransactionHolder();
        db.Execute("DROP TABLE IF EXISTS Log", None, transaction);
        // The Log table comes from a script per kind, Log.mariadb.sql or Log.sqlite.sql, in the
        // Schema folder beside the test binaries.
        db.Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema", "Log." + kind + ".sql")), None, transaction);
        db.Log("entry " + kind, transaction);
        MyQuery query = db.AddQuery("SELECT * FROM Log", None, true);
        Assert.True(query.Status, query.LastError);
        // Only the description is passed in; Log fills the machine name, the current date and time
        // and a LogID itself.
        Assert.Equal("entry " + kind, query.FieldGet("Descrizione"));
        Assert.Equal(Environment.MachineName, query.FieldGet("TerminalWindows"));
        Assert.Equal(DateTime.Today, query.FieldGetDate("DataHorario").Date);
        Assert.NotEqual(string.Empty, query.FieldGet("LogID"));
        db.Disconnect();
    }

    [Fact]
    public void LogsToTheTextFile()
    {
        var db = new MyConnect("SQLite", string.Empty, "unused", string.Empty, string.Empty);
        // Log with only a message appends a line to Log.xml in the working folder; no connection
        // is opened first, and the line ends with the machine name, Terminal 1 and the message.
        db.Log("text entry");
        Assert.EndsWith(" - " + Environment.MachineName + " - Terminal 1 - text entry\n", File.ReadAllText("Log.xml"));
    }
}
