using System;
using System.Collections.Generic;
using System.IO;
using Shared;
using Xunit;

public class DatabaseTests
{
    /// <summary>
    /// Connects through MyConnect.Login: MariaDB on this machine (settings from the environment,
    /// as .ci/run creates them) or an SQLite file in the temporary folder.
    /// </summary>
    internal static MyConnect Connect(string kind)
    {
        MyConnect db;
        if (kind == "mariadb")
        {
            db = new MyConnect("MYSQL_ODBC_8.0_ANSI_DRIVER", Setting("DB_HOST", "localhost"), Setting("DB_NAME", "apptest"), Setting("DB_USER", "app"), Setting("DB_PASSWORD", "app"));
        }
        else
        {
            db = new MyConnect("SQLite", string.Empty, Path.Combine(Path.GetTempPath(), "apptest"), string.Empty, string.Empty);
        }
        Assert.True(db.Connect(string.Empty, string.Empty), db.LastError);
        return db;
    }

    private static string Setting(string name, string fallback)
    {
        return Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    [Theory]
    [InlineData("mariadb")]
    [InlineData("sqlite")]
    public void Smoke(string kind)
    {
        MyConnect db = Connect(kind);
        var none = new List<QueryParameter>();
        var tx = new DbTransactionHolder();
        db.Execute("DROP TABLE IF EXISTS Smoke", none, tx);
        Assert.True(db.Execute("CREATE TABLE Smoke (ID int, Name varchar(20), Amount double, Made datetime)", none, tx) >= 0, db.LastError);
        MyQuery q = db.AddQuery("SELECT * FROM Smoke WHERE 1 = 0", none, true);
        Assert.Equal(4, q.FieldCount);
        q.FieldPut("ID", "1");
        q.FieldPut("Name", "one");
        q.FieldPut("Amount", 12.5, 2);
        q.FieldPut("Made", new DateTime(2026, 12, 19, 10, 30, 0));
        Assert.Equal(1, q.Insert("Smoke", tx));
        MyQuery r = db.AddQuery("SELECT * FROM Smoke WHERE ID = ?", new List<QueryParameter> { new QueryParameter { Name = "id", Value = 1 } }, true);
        Assert.True(r.Status, r.LastError);
        Assert.Equal("one", r.FieldGet("Name"));
        Assert.Equal(12.5, r.FieldGetDouble("Amount"));
        Assert.Equal(new DateTime(2026, 12, 19, 10, 30, 0), r.FieldGetDate("Made"));
        Assert.Equal("2026-12-19 10:30:00", r.FieldGet(3));
        Assert.Equal("1", r.FieldGet(0));
    }
}
