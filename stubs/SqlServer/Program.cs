// The project's stand-in for SQL Server, which can't be had here. It speaks just enough of SQL Server's
// wire protocol (TDS 7.4) for System.Data.SqlClient on 127.0.0.1, and hands every statement on, as
// written, to PostgreSQL through Npgsql: one PostgreSQL connection a client session, to the database
// that the client names as its Initial Catalog. A stored procedure is a PostgreSQL function returning int.
// Arguments: the PostgreSQL connection string, then the port (1433 by default).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream net)
{
    NpgsqlConnection db = null;
    try
    {
        while (true)
        {
            var (type, p) = Read(net);
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            try
            {
                Answer(type, p, w);
            }
            catch (Exception e)
            {
                var m = e is PostgresException pe ? pe.MessageText : e.Message;
                w.Write((byte)0xAA);
                w.Write((short)(14 + 2 * m.Length));
                // Every failure goes out as error number 50000 with severity 16, unlike SQL
                // Server, which sends each error's own number.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 }); // state, class
                w.Write((short)m.Length);
                w.Write(Encoding.Unicode.GetBytes(m));
                w.Write(new byte[6]); // no server name, no procedure name, line 0
                Done(w, 2, 0, 0);
            }
            var d = o.ToArray();
            for (int i = 0; i < d.Length; i += 4088)
            {
                int n = Math.Min(4088, d.Length - i);
                net.Write(new byte[] { 4, (byte)(i + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                net.Write(d, i, n);
            }
        }
    }
    catch (IOException) { }
    finally { db?.Dispose(); net.Dispose(); }

    void Answer(int type, byte[] p, BinaryWriter w)
    {
        int h = BitConverter.ToInt32(p, 0); // the length of ALL_HEADERS in batch, RPC and transaction requests
        if (type == 0x12)
            w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
        else if (type == 0x10)
        {
            // Only the database name is taken from the login; user name and password are never
            // checked, unlike SQL Server, which refuses a bad login.
            db = new NpgsqlConnection(args[0] + ";Database=" + Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), 2 * BitConverter.ToUInt16(p, 70)));
            db.Open();
            w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0x10, 0, 0, 0 });
            Done(w, 0, 0, 0);
        }
        else if (type == 0x03)
        {
            var name = Encoding.Unicode.GetString(p, h + 2, 2 * BitConverter.ToUInt16(p, h));
            w.Write((byte)0x79);
            // Parameters sent with the call are ignored and only the function's result comes back,
            // as the return status, unlike SQL Server, which hands parameters to the procedure.
            w.Write(Convert.ToInt32(new NpgsqlCommand("SELECT " + name + "()", db).ExecuteScalar()));
            Done(w, 0, 0, 0, 0xFE);
        }
        else if (type == 0x0E)
        {
            int request = BitConverter.ToUInt16(p, h);
            var (sql, change) = request == 5 ? ("BEGIN", 8) : request == 7 ? ("COMMIT", 9) : ("ROLLBACK", 10);
            new NpgsqlCommand(sql, db).ExecuteNonQuery();
            byte[] descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 }, none = { 0 };
            w.Write(new byte[] { 0xE3, 11, 0, (byte)change });
            w.Write(request == 5 ? descriptor : none);
            w.Write(request == 5 ? none : descriptor);
            Done(w, 0, 0, 0);
        }
        else
        {
            using var r = new NpgsqlCommand(Encoding.Unicode.GetString(p, h, p.Length - h), db).ExecuteReader();
            do
            {
                if (r.FieldCount == 0) continue;
                var size = new int[r.FieldCount]; // INTN length, or 0 for NVARCHAR(MAX)
                w.Write((byte)0x81);
                w.Write((short)size.Length);
                for (int i = 0; i < size.Length; i++)
                {
                    var t = r.GetFieldType(i);
                    // Only int, bigint and smallint keep a numeric type; every other column,
                    // decimals and dates included, arrives as NVARCHAR(MAX) text, unlike SQL
                    // Server, which reports each column's own type.
                    size[i] = t == typeof(int) ? 4 : t == typeof(long) ? 8 : t == typeof(short) ? 2 : 0;
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0 }); // user type, flags: nullable
                    w.Write(size[i] > 0 ? new byte[] { 0x26, (byte)size[i] } : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                    w.Write((byte)r.GetName(i).Length);
                    w.Write(Encoding.Unicode.GetBytes(r.GetName(i)));
                }
                long rows = 0;
                for (; r.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < size.Length; i++)
                    {
                        var v = r.GetValue(i);
                        if (size[i] > 0)
                        {
                            w.Write((byte)(v is DBNull ? 0 : size[i]));
                            if (v is not DBNull) w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, size[i]);
                        }
                        else if (v is DBNull)
                            w.Write(-1L);
                        else
                        {
                            var b = Encoding.Unicode.GetBytes(v.ToString());
                            w.Write((long)b.Length);
                            if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                            w.Write(0);
                        }
                    }
                }
                Done(w, 0x11, 0xC1, rows);
            } while (r.NextResult());
            r.Close();
            Done(w, r.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(r.RecordsAffected, 0));
        }
    }
}

(int, byte[]) Read(Stream s)
{
    var m = new MemoryStream();
    var h = new byte[8];
    do
    {
        s.ReadExactly(h);
        var b = new byte[(h[2] << 8 | h[3]) - 8];
        s.ReadExactly(b);
        m.Write(b);
    } while ((h[1] & 1) == 0);
    return (h[0], m.ToArray());
}

void Done(BinaryWriter w, int status, int command, long rows, int token = 0xFD)
{
    w.Write((byte)token);
    w.Write((short)status);
    w.Write((short)command);
    w.Write(rows);
}
