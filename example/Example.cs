// The README's example of the Shared library: writes a row through MyConnect and MyQuery and reads
// it back. Usage: mono Example.exe sqlite | mariadb [host database user password]
using System;
using System.Collections.Generic;
using Shared;

public static class Example
{
    public static void Main(string[] args)
    {
        var db = new MyConnect(args[0], string.Empty, "example", string.Empty, string.Empty);
        // MyConnect.Login shows its errors in a WPF dialog, which Mono cannot load, so the
        // connection opens here with the string that Login builds for this kind.
        if (args[0] == "mariadb")
        {
            db.DATABASE = 2;
            db.Connection.ConnectionString = string.Format("Provider=MSDASQL.1;HOST={0};DATABASE={1};UID={2};PWD={3};OPTION=3;STMT=SET SESSION sql_mode='ANSI';", args[1], args[2], args[3], args[4]);
        }
        else
        {
            db.DATABASE = 4;
            db.Connection.ConnectionString = "Data Source=example.db3";
        }
        db.Connection.Open();
        var none = new List<QueryParameter>();
        var transaction = new DbTransactionHolder();
        db.Execute("DROP TABLE IF EXISTS Item", none, transaction);
        db.Execute("CREATE TABLE Item (ID int, Name varchar(20), Price double)", none, transaction);
        MyQuery row = db.AddQuery("SELECT * FROM Item WHERE 1 = 0", none, true);
        row.FieldPut("ID", "1");
        row.FieldPut("Name", "pen");
        row.FieldPut("Price", 1.5, 2);
        row.Insert("Item", transaction);
        MyQuery query = db.AddQuery("SELECT * FROM Item WHERE ID = ?", new List<QueryParameter> { new QueryParameter { Name = "ID", Value = 1 } }, true);
        Console.WriteLine(query.FieldGet("Name") + " " + query.FieldGet("Price"));
        db.Disconnect();
    }
}
