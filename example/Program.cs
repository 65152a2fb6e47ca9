// A caller of DB_Ixrovel: App.config sets ConnectionString_Ixrovel.
using System;
using System.Collections;
using System.Data;
using ClassLibraryIxrovel;

// ExecuteTransaction runs the three statements all or none, so every run rebuilds the table with
// the same three rows.
DB_Ixrovel.ExecuteTransaction(new ArrayList
{
    "DROP TABLE IF EXISTS users",
    "CREATE TABLE users (id int, name varchar(20))",
    "INSERT INTO users VALUES (1, 'Ann'), (2, 'Bob'), (3, 'Cy')",
});
foreach (DataRow row in DB_Ixrovel.GetDataTable("SELECT id, name FROM users ORDER BY id", "Users").Rows)
    Console.WriteLine($"{row["id"]} {row["name"]}");
// Prints "count: 3", the first column of the first row, as a string.
Console.WriteLine("count: " + DB_Ixrovel.FetFirstCol("SELECT count(*) FROM users"));
