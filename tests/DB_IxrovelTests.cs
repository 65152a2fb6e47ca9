/*
 * Runs the static DB_Ixrovel calls against a live database and checks returned values, row counts
 * and exception messages. Each test first builds a table through MakeTable, under a name no other
 * test uses, so tests sharing the one database don't see each other's rows whatever order they run
 * in. The expected error text and the pg_backend_pid calls show that PostgreSQL answers behind the
 * connection.
 */
using System;
using System.Collections;
using ClassLibraryIxrovel;
using Xunit;

public class DB_IxrovelTests
{
    /// <summary>
    /// Rows get id i and name "n" + i, one INSERT each, so MakeTable("t_page", 12) holds ids 1 to
    /// 12; 0 rows leaves the table empty.
    /// </summary>
    static void MakeTable(string name, int rows)
    {
        DB_Ixrovel.ExecuteSQl($"DROP TABLE IF EXISTS {name}; CREATE TABLE {name} (id int, name varchar(20))");
        for (int i = 1; i <= rows; i++)
            DB_Ixrovel.ExecuteSQl($"INSERT INTO {name} VALUES ({i}, 'n{i}')");
    }

    [Fact]
    public void ExecuteSQlRunsOrThrowsServerMessage()
    {
        Assert.True(DB_Ixrovel.ExecuteSQl("DROP TABLE IF EXISTS t_exec; CREATE TABLE t_exec (id int)"));
        // Assert.Throws needs the exact type, so the server's text must come back in a plain
        // Exception, not a SqlException.
        var e = Assert.Throws<Exception>(() => DB_Ixrovel.ExecuteSQl("SELECT * FROM t_missing"));
        Assert.Equal("relation \"t_missing\" does not exist", e.Message);
    }

    [Fact]
    public void GetCountGivesRowsChanged()
    {
        MakeTable("t_count", 3);
        // Of ids 1 to 3, only 2 and 3 match id > 1, hence 2.
        Assert.Equal(2, DB_Ixrovel.GetCount("UPDATE t_count SET name = 'x' WHERE id > 1"));
    }

    [Fact]
    public void GetDataTableGivesNamedTable()
    {
        MakeTable("t_table", 1);
        DB_Ixrovel.ExecuteSQl("INSERT INTO t_table VALUES (2, NULL)");
        var t = DB_Ixrovel.GetDataTable("SELECT * FROM t_table ORDER BY id", "Users");
        // Row 2's NULL name must come back as DBNull.Value, not as null or an empty string.
        Assert.Equal(new object[] { 1, "n1", 2, DBNull.Value }, new[] { t.Rows[0][0], t.Rows[0][1], t.Rows[1][0], t.Rows[1][1] });
    }

    [Fact]
    public void DataSetHoldsTwoNamedTables()
    {
        MakeTable("t_set", 3);
        // Without a table name, the result is reached through Tables[0]; with one, the added table
        // must sit beside it under its own name.
        Assert.Equal(3, DB_Ixrovel.GetDataSet("SELECT * FROM t_set").Tables[0].Rows.Count);
        var ds = DB_Ixrovel.GetDataSet("SELECT * FROM t_set", "All");
        DB_Ixrovel.AddTableToDataSet("SELECT * FROM t_set WHERE id = 2", ds, "Two");
        Assert.Equal(3, ds.Tables["All"].Rows.Count);
        Assert.Equal("n2", ds.Tables["Two"].Rows[0]["name"]);
    }

    [Fact]
    public void PagedDataSetGivesThePage()
    {
        // Twelve rows set a default page apart from all rows: with both arguments 0, the test
        // expects ten rows from id 1, not twelve.
        MakeTable("t_page", 12);
        var page = DB_Ixrovel.GetDataSet("SELECT id FROM t_page ORDER BY id", "P", 2, 2).Tables["P"];
        Assert.Equal(new object[] { 3, 4 }, new[] { page.Rows[0][0], page.Rows[1][0] });
        page = DB_Ixrovel.GetDataSet("SELECT id FROM t_page ORDER BY id", "P", 0, 0).Tables["P"];
        Assert.Equal(new object[] { 10, 1 }, new[] { page.Rows.Count, page.Rows[0][0] });
    }

    [Fact]
    public void GetDataReaderReadsAllRows()
    {
        MakeTable("t_reader", 3);
        using var r = DB_Ixrovel.GetDataReader("SELECT name FROM t_reader ORDER BY id");
        var names = "";
        while (r.Read()) names += r.GetString(0);
        Assert.Equal("n1n2n3", names);
    }

    [Fact]
    public void FetFirstColGivesFirstValueOrEmpty()
    {
        MakeTable("t_first", 3);
        Assert.Equal("3", DB_Ixrovel.FetFirstCol("SELECT count(*) FROM t_first"));
        // No row has id 9, and the result must be an empty string rather than null.
        Assert.Equal("", DB_Ixrovel.FetFirstCol("SELECT name FROM t_first WHERE id = 9"));
    }

    [Fact]
    public void ExecuteTransactionCommitsAllOrNone()
    {
        MakeTable("t_tran", 0);
        DB_Ixrovel.ExecuteTransaction(new ArrayList { "INSERT INTO t_tran VALUES (1, 'a')", "INSERT INTO t_tran VALUES (2, 'b')" });
        // The second batch inserts row 3 before failing on the missing table; the count of 2
        // afterwards shows that insert was rolled back.
        Assert.ThrowsAny<Exception>(() => DB_Ixrovel.ExecuteTransaction(new ArrayList { "INSERT INTO t_tran VALUES (3, 'c')", "INSERT INTO t_missing VALUES (4)" }));
        Assert.Equal("2", DB_Ixrovel.FetFirstCol("SELECT count(*) FROM t_tran"));
    }

    [Fact]
    public void ExecuteProcedureGivesReturnValue()
    {
        DB_Ixrovel.ExecuteSQl("CREATE OR REPLACE FUNCTION p_answer() RETURNS int AS 'SELECT 42' LANGUAGE sql");
        // The function's int result comes back as the string "42".
        Assert.Equal("42", DB_Ixrovel.ExecuteProcedure("p_answer"));
    }

    [Fact]
    public void ColseConnEndsPooledSessions()
    {
        var pid = DB_Ixrovel.FetFirstCol("SELECT pg_backend_pid()");
        // The same backend process id twice means the connection was pooled; a new id after
        // Colse_Conn means the pooled session was closed.
        Assert.Equal(pid, DB_Ixrovel.FetFirstCol("SELECT pg_backend_pid()"));
        DB_Ixrovel.Colse_Conn();
        Assert.NotEqual(pid, DB_Ixrovel.FetFirstCol("SELECT pg_backend_pid()"));
    }
}
