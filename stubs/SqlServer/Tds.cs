// Stand-in for SQL Server: the TDS 7.4 wire protocol as Mono's managed SqlClient speaks it
// (prelogin without encryption, login, SQL batches, RPC with sp_executesql and named procedures,
// typed result sets, row counts, browse-mode metadata, errors). The statements run in SQLite
// (Engine.cs).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Speaks enough TDS over a loopback TCP socket for a client to connect and run statements: each
/// connection gets a background thread that reads packet-assembled messages, picks a handler by
/// message type and sends back the reply tokens built in a TdsWriter, split into packets. Batches
/// and RPC calls run under a lock on the one shared Engine, and TdsReader turns RPC parameters into
/// .NET values.
/// </summary>
public class TdsWriter
{
    private readonly MemoryStream ms = new();
    public void B(int v) => ms.WriteByte((byte)v);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(int v) { U16(v); U16(v >> 16); }
    public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    public void Bytes(byte[] b) => ms.Write(b);
    public void BVarChar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();

    public void Done(int token, int status, long count) { B(token); U16(status); U16(0xC1); I64(count); }

    public void Error(string message)
    {
        var t = new TdsWriter();
        // Every error is sent with number 50000, state 1 and class 16 whatever went wrong, whereas
        // SQL Server reports each error's own number, state and severity.
        t.I32(50000); t.B(1); t.B(16); t.UsVarChar(message); t.BVarChar("ONDOC-SQL"); t.BVarChar(""); t.I32(1);
        B(0xAA); U16(t.Length); Bytes(t.ToArray());
    }

    public void EnvChange(int type, string now, string old)
    {
        var t = new TdsWriter();
        t.B(type); t.BVarChar(now); t.BVarChar(old);
        B(0xE3); U16(t.Length); Bytes(t.ToArray());
    }
}

public class TdsServer
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private const int PacketSize = 4096;
    private readonly Engine engine;

    public TdsServer(Engine engine) { this.engine = engine; }

    public void Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private static byte[] ReadExact(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0; got < n;)
        {
            int r = s.Read(b, got, n - got);
            if (r <= 0) throw new EndOfStreamException();
            got += r;
        }
        return b;
    }

    // One message: the packets up to the one marked end-of-message.
    private static (int type, byte[] data) ReadMessage(Stream s)
    {
        var data = new MemoryStream();
        int type;
        while (true)
        {
            var h = ReadExact(s, 8);
            type = h[0];
            data.Write(ReadExact(s, (h[2] << 8 | h[3]) - 8));
            if ((h[1] & 1) == 1) break;
        }
        return (type, data.ToArray());
    }

    private static void Send(Stream s, byte[] payload)
    {
        int max = PacketSize - 8, id = 1;
        for (int off = 0; off < payload.Length || off == 0; off += max)
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            var h = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
            s.Write(h);
            s.Write(payload, off, n);
            if (last) break;
        }
        s.Flush();
    }

    private void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var session = new Session();
        try
        {
            while (true)
            {
                var (type, data) = ReadMessage(stream);
                var w = new TdsWriter();
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(data, w); break;
                    case 0x01: lock (engine) engine.Batch(session, Encoding.Unicode.GetString(data, SkipHeaders(data), data.Length - SkipHeaders(data)), w); break;
                    case 0x03: lock (engine) Rpc(session, data, w); break;
                    // A transaction-manager request gets only a bare DONE here, whereas SQL Server
                    // answers a begin-transaction request with an ENVCHANGE carrying the new
                    // transaction descriptor.
                    case 0x0E: w.Done(0xFD, 0, 0); break;
                    case 0x06: w.Done(0xFD, 0x20, 0); break;
                    default: w.Error("unsupported packet type " + type); w.Done(0xFD, 2, 0); break;
                }
                Send(stream, w.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally { client.Close(); }
    }

    private static int SkipHeaders(byte[] d) => BitConverter.ToInt32(d, 0);

    private static void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
        byte[][] values = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.B(i); w.B(offset >> 8); w.B(offset); w.B(0); w.B(values[i].Length);
            offset += values[i].Length;
        }
        w.B(0xFF);
        foreach (var v in values) w.Bytes(v);
    }

    /// <summary>
    /// Any login is accepted: only the database name is read from the login record and no user name
    /// or password is checked, whereas SQL Server refuses a login with bad credentials.
    /// </summary>
    private static void Login(byte[] d, TdsWriter w)
    {
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        string db = Field(68);
        w.EnvChange(1, db == "" ? "master" : db, "master");
        var col = new TdsWriter();
        col.B(7); col.B(5); col.Bytes(Collation); col.B(0);
        w.B(0xE3); w.U16(col.Length); w.Bytes(col.ToArray());
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        var ack = new TdsWriter();
        ack.B(1); ack.B(0x74); ack.B(0); ack.B(0); ack.B(4); ack.BVarChar("Microsoft SQL Server"); ack.B(16); ack.B(0); ack.B(0x10); ack.B(0);
        w.B(0xAD); w.U16(ack.Length); w.Bytes(ack.ToArray());
        if ((d[27] & 0x10) != 0) { w.B(0xAE); w.B(0xFF); }
        w.Done(0xFD, 0, 0);
    }

    private void Rpc(Session session, byte[] d, TdsWriter w)
    {
        var r = new TdsReader(d, SkipHeaders(d));
        int nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(nameLen);
        r.U16();
        var args = new List<(string name, object value)>();
        while (r.More && r.Peek != 0x80 && r.Peek != 0xFF)
        {
            string name = r.Str(r.B());
            r.B();
            args.Add((name, r.TypedValue()));
        }
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var pars = args.Skip(2).ToDictionary(a => a.name, a => a.value, StringComparer.OrdinalIgnoreCase);
            engine.Execute(session, (string)args[0].value, pars, w, inProc: true);
        }
        else
        {
            engine.Procedure(session, proc, args.ToDictionary(a => a.name, a => a.value, StringComparer.OrdinalIgnoreCase), w);
        }
        // The RETURNSTATUS token always carries 0 here, whereas SQL Server returns the value that
        // the procedure's RETURN statement set.
        w.B(0x79); w.I32(0);
        w.Done(0xFE, 0, 0);
    }
}

public class TdsReader
{
    private readonly byte[] d;
    private int p;
    public TdsReader(byte[] d, int p) { this.d = d; this.p = p; }
    public bool More => p < d.Length;
    public int Peek => d[p];
    public int B() => d[p++];
    public int U16() { int v = BitConverter.ToUInt16(d, p); p += 2; return v; }
    public string Str(int chars) { var s = Encoding.Unicode.GetString(d, p, chars * 2); p += chars * 2; return s; }
    private byte[] Take(int n) { var b = d.AsSpan(p, n).ToArray(); p += n; return b; }

    private byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(d, p); p += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = BitConverter.ToInt32(d, p)) != 0;) { p += 4; ms.Write(Take(n)); }
        p += 4;
        return ms.ToArray();
    }

    // A parameter's TYPE_INFO and value, as a .NET value (DBNull for NULL).
    public object TypedValue()
    {
        int type = B();
        switch (type)
        {
            case 0x30: return (long)B();
            case 0x34: return (long)BitConverter.ToInt16(Take(2));
            case 0x38: return (long)BitConverter.ToInt32(Take(4));
            case 0x7F: return BitConverter.ToInt64(Take(8));
            case 0x32: return (long)B();
            case 0x3E: return BitConverter.ToDouble(Take(8));
            case 0x3D: return DateTime8(Take(8));
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
            {
                B();
                int len = B();
                if (len == 0) return DBNull.Value;
                var v = Take(len);
                return type switch
                {
                    0x26 => len switch { 1 => (long)v[0], 2 => (long)BitConverter.ToInt16(v), 4 => (long)BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                    0x68 => (long)v[0],
                    0x6D => len == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                    0x6F => len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2)) : DateTime8(v),
                    0x6E => (double)(len == 4 ? BitConverter.ToInt32(v) : ((long)BitConverter.ToInt32(v) << 32 | BitConverter.ToUInt32(v, 4))) / 10000,
                    _ => new Guid(v).ToString(),
                };
            }
            case 0x6A: case 0x6C:
            {
                B(); B(); int scale = B();
                int len = B();
                if (len == 0) return DBNull.Value;
                var v = Take(len);
                var mag = new System.Numerics.BigInteger(v.AsSpan(1), isUnsigned: true);
                double x = (double)mag / Math.Pow(10, scale);
                return v[0] == 1 ? x : -x;
            }
            case 0x28: { int len = B(); return len == 0 ? DBNull.Value : new DateTime(1, 1, 1).AddDays(Take(3) is var b ? b[0] | b[1] << 8 | b[2] << 16 : 0); }
            case 0x29: case 0x2A: case 0x2B:
            {
                int scale = B(), len = B();
                if (len == 0) return DBNull.Value;
                var v = Take(len);
                int tlen = len - (type == 0x29 ? 0 : 3) - (type == 0x2B ? 2 : 0);
                long ticks = 0;
                for (int i = tlen - 1; i >= 0; i--) ticks = ticks << 8 | v[i];
                ticks *= (long)Math.Pow(10, 7 - scale);
                if (type == 0x29) return new DateTime(ticks).ToString("HH:mm:ss");
                int days = v[tlen] | v[tlen + 1] << 8 | v[tlen + 2] << 16;
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = U16();
                bool text = type != 0xA5 && type != 0xAD;
                if (text) Take(5);
                byte[] v;
                if (max == 0xFFFF) v = Plp();
                else { int len = U16(); v = len == 0xFFFF ? null : Take(len); }
                if (v == null) return DBNull.Value;
                if (!text) return v;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
            }
            default: throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    public static DateTime DateTime8(byte[] v) =>
        new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0);
}
