// SQL Server's stand-in (not SQL Server): a TDS listener on loopback for the library's
// System.Data.SqlClient. Each client connection gets its own SqlSession on one SQLite database;
// what comes back is what SQLite computed. It holds only the protocol that the library's client uses.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace StandIns;

sealed class TdsServer
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int PacketSize = 4096;

    readonly TcpListener _listener;
    readonly string _databasePath;

    public TdsServer(int port, string databasePath)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _databasePath = databasePath;
    }

    /// <summary>Runs a T-SQL script, its batches split on GO lines.</summary>
    public void RunScript(string path)
    {
        using var session = new SqlSession(_databasePath);
        var batches = System.Text.RegularExpressions.Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$",
            System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (var batch in batches.Where(b => b.Trim().Length > 0))
            session.Run(batch, new Dictionary<string, object>());
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var session = new SqlSession(_databasePath))
        {
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, status, payload) = ReadMessage(stream);
                    if ((status & 0x08) != 0)
                        session.Rollback(); // reset connection: a transaction left open is rolled back
                    var reply = new TokenWriter();
                    switch (type)
                    {
                        case 18: Prelogin(reply); break;
                        case 16: Login(reply); break;
                        case 1: Batch(session, payload, reply); break;
                        case 3: Rpc(session, payload, reply); break;
                        case 14: TransactionRequest(session, payload, reply); break;
                        // An attention is answered with a DONE, but nothing is cancelled: each
                        // request has already run to its end before the next message is read.
                        case 6: reply.Done(0xFD, 0x20, 0, 0); break;
                        default: throw new InvalidDataException($"TDS packet type {type} is not handled");
                    }
                    SendMessage(stream, reply.ToArray());
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SQL Server stand-in: " + ex);
            }
        }
    }

    static (byte Type, byte Status, byte[] Payload) ReadMessage(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        bool first = true;
        while (true)
        {
            stream.ReadExactly(header);
            if (first)
            {
                type = header[0];
                status = header[1];
                first = false;
            }
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
                return (type, status, payload.ToArray());
        }
    }

    static void SendMessage(Stream stream, byte[] data)
    {
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            var header = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
            stream.Write(header);
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
        stream.Flush();
    }

    static void Prelogin(TokenWriter w)
    {
        // option rows: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the data
        const int start = 5 * 5 + 1;
        (byte Option, int Length)[] options = { (0, 6), (1, 1), (2, 1), (3, 0), (4, 1) };
        int offset = start;
        foreach (var (option, length) in options)
        {
            w.Bytes(option, (byte)(offset >> 8), (byte)offset, (byte)(length >> 8), (byte)length);
            offset += length;
        }
        w.Bytes(0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00);
    }

    /// <summary>
    /// Any login is accepted, since the user name and password in the login message are never read;
    /// SQL Server checks them.
    /// </summary>
    static void Login(TokenWriter w)
    {
        w.EnvChange(1, TokenWriter.BVarchar("master"), TokenWriter.BVarchar("master"));
        w.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        var ack = new TokenWriter();
        ack.Bytes(1, 0x74, 0x00, 0x00, 0x04);
        ack.Bytes(TokenWriter.BVarchar("SQL Server stand-in"));
        ack.Bytes(15, 0, 0x07, 0xD0);
        w.Token(0xAD, ack.ToArray());
        w.EnvChange(4, TokenWriter.BVarchar(PacketSize.ToString()), TokenWriter.BVarchar(PacketSize.ToString()));
        w.Done(0xFD, 0, 0, 0);
    }

    static void Batch(SqlSession session, byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        var sql = Encoding.Unicode.GetString(payload, r.Position, payload.Length - r.Position);
        Execute(w, false, () => session.Run(sql, new Dictionary<string, object>()));
    }

    static void Rpc(SqlSession session, byte[] payload, TokenWriter w)
    {
        Execute(w, true, () =>
        {
            var r = new PayloadReader(payload);
            r.SkipAllHeaders();
            int nameLength = r.UInt16();
            string procedure = nameLength == 0xFFFF
                ? r.UInt16() == 10 ? "sp_executesql" : throw new NotSupportedException("Only the system procedure sp_executesql is handled.")
                : Encoding.Unicode.GetString(r.Bytes(nameLength * 2));
            r.UInt16(); // option flags
            var arguments = new List<(string Name, object Value)>();
            while (!r.AtEnd)
            {
                var name = r.BVarchar();
                // status 0x02: the client sent no value (a null Value), asking for a default that sp_executesql has none of
                if ((r.Byte() & 0x02) != 0 && procedure == "sp_executesql")
                    throw new InvalidOperationException($"The parameterized query expects the parameter '{name}', which was not supplied.");
                arguments.Add((name, r.Value()));
            }

            var named = arguments.Where(a => a.Name.Length > 0)
                                 .ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase);
            return procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)
                ? session.Run((string)arguments[0].Value, named)
                : session.Call(procedure, named);
        });
    }

    static void Execute(TokenWriter w, bool rpc, Func<BatchResult> run)
    {
        BatchResult result;
        try
        {
            result = run();
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            return;
        }

        foreach (var set in result.Sets)
        {
            w.ColMetadata(set);
            foreach (var row in set.Rows)
                w.Row(set, row);
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, set.Rows.Count);
        }
        if (rpc)
            w.Bytes(0x79, 0, 0, 0, 0); // RETURNSTATUS 0
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(result.RecordsAffected >= 0 ? 0x10 : 0), 0, Math.Max(0, result.RecordsAffected));
    }

    static void TransactionRequest(SqlSession session, byte[] payload, TokenWriter w)
    {
        var r = new PayloadReader(payload);
        r.SkipAllHeaders();
        try
        {
            switch (r.UInt16())
            {
                case 5:
                    session.Begin();
                    w.EnvChange(8, Descriptor(session), new byte[] { 0 });
                    break;
                case 7:
                    session.Commit();
                    w.EnvChange(9, new byte[] { 0 }, Descriptor(session));
                    break;
                case 8:
                    session.Rollback();
                    w.EnvChange(10, new byte[] { 0 }, Descriptor(session));
                    break;
                default:
                    throw new NotSupportedException("Only begin, commit and rollback transaction requests are handled.");
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.Done(0xFD, 0x02, 0, 0);
        }
    }

    static byte[] Descriptor(SqlSession session) => new byte[] { 8 }.Concat(BitConverter.GetBytes(session.TransactionId)).ToArray();

    /// <summary>Reads the parts of a client message.</summary>
    sealed class PayloadReader
    {
        readonly byte[] _data;
        public int Position;

        public PayloadReader(byte[] data) => _data = data;

        public bool AtEnd => Position >= _data.Length;
        public byte Byte() => _data[Position++];
        public ushort UInt16() { var v = BitConverter.ToUInt16(_data, Position); Position += 2; return v; }
        public int Int32() { var v = BitConverter.ToInt32(_data, Position); Position += 4; return v; }
        public byte[] Bytes(int count) { var v = _data.AsSpan(Position, count).ToArray(); Position += count; return v; }
        public string BVarchar() => Encoding.Unicode.GetString(Bytes(Byte() * 2));
        public void SkipAllHeaders() => Position += BitConverter.ToInt32(_data, Position);

        /// <summary>A parameter's TYPE_INFO and value.</summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: // nvarchar, varchar, nchar, char
                {
                    int max = UInt16();
                    Bytes(5);
                    var bytes = max == 0xFFFF ? Plp() : ShortLengthBytes();
                    if (bytes == null) return null;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                }
                case 0xA5: case 0xAD: // varbinary, binary
                    return UInt16() == 0xFFFF ? Plp() : ShortLengthBytes();
                case 0x22: // image
                {
                    Int32();
                    int length = Int32();
                    return length < 0 ? null : Bytes(length);
                }
                case 0x26: case 0x68: case 0x6D: case 0x6F: // intn, bitn, floatn, datetimen
                {
                    Byte();
                    int length = Byte();
                    if (length == 0) return null;
                    var b = Bytes(length);
                    return type switch
                    {
                        0x26 => length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) },
                        0x68 => b[0] != 0,
                        0x6D => length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                        _ => length == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)),
                    };
                }
                case 0x6C: case 0x6A: // decimaln, numericn
                {
                    Byte();
                    Byte();
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    var value = (decimal)new BigInteger(Bytes(length - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                }
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not handled by the stand-in.");
            }
        }

        byte[] ShortLengthBytes()
        {
            int length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        byte[] Plp()
        {
            if (BitConverter.ToUInt64(_data, Position) == ulong.MaxValue) { Position += 8; return null; }
            Position += 8;
            var all = new MemoryStream();
            int chunk;
            while ((chunk = Int32()) > 0)
                all.Write(Bytes(chunk));
            return all.ToArray();
        }
    }

    /// <summary>Writes the tokens of a server reply.</summary>
    sealed class TokenWriter
    {
        readonly MemoryStream _data = new();

        public byte[] ToArray() => _data.ToArray();
        public void Bytes(params byte[] bytes) => _data.Write(bytes);
        void UInt16(int value) => Bytes((byte)value, (byte)(value >> 8));
        void Int32(int value) => Bytes(BitConverter.GetBytes(value));

        public static byte[] BVarchar(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

        public void Token(byte token, byte[] body)
        {
            Bytes(token);
            UInt16(body.Length);
            Bytes(body);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Bytes(token);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Error(string message)
        {
            var body = new TokenWriter();
            // Every error goes out as number 50000, so SqlException.Number is always 50000 rather
            // than SQL Server's own number for the failure.
            body.Int32(50000);
            body.Bytes(1, 16); // state, class 16: the client throws SqlException
            body.UInt16(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            body.Bytes(BVarchar("stand-in"));
            body.Bytes(0);
            body.Int32(1);
            Token(0xAA, body.ToArray());
        }

        public void ColMetadata(ResultSet set)
        {
            Bytes(0x81);
            UInt16(set.Names.Length);
            for (int i = 0; i < set.Names.Length; i++)
            {
                Int32(0);
                UInt16(0x0001); // nullable
                switch (set.Types[i])
                {
                    case ColType.String: Bytes(0xE7); UInt16(set.Max[i] ? 0xFFFF : 8000); Bytes(Collation); break;
                    case ColType.Bytes: Bytes(0xA5); UInt16(set.Max[i] ? 0xFFFF : 8000); break;
                    case ColType.Int: Bytes(0x26, 4); break;
                    case ColType.Long: Bytes(0x26, 8); break;
                    case ColType.Bool: Bytes(0x68, 1); break;
                    case ColType.Double: Bytes(0x6D, 8); break;
                    case ColType.DateTime: Bytes(0x6F, 8); break;
                }
                Bytes(BVarchar(set.Names[i]));
            }
        }

        public void Row(ResultSet set, object[] row)
        {
            Bytes(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var value = row[i];
                var type = set.Types[i];
                if (type == ColType.String || type == ColType.Bytes)
                {
                    var bytes = value is DBNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                    if (!set.Max[i])
                    {
                        UInt16(bytes == null ? 0xFFFF : bytes.Length);
                    }
                    else
                    {
                        Bytes(BitConverter.GetBytes(bytes == null ? ulong.MaxValue : (ulong)bytes.Length));
                        if (bytes == null) continue;
                        if (bytes.Length > 0) Int32(bytes.Length);
                        bytes = bytes.Concat(new byte[4]).ToArray(); // the terminating zero-length chunk
                    }
                    if (bytes != null) Bytes(bytes);
                    continue;
                }
                if (value is DBNull)
                {
                    Bytes(0);
                    continue;
                }
                switch (type)
                {
                    case ColType.Int: Bytes(4); Int32((int)value); break;
                    case ColType.Long: Bytes(8); Bytes(BitConverter.GetBytes((long)value)); break;
                    case ColType.Bool: Bytes(1, (byte)((bool)value ? 1 : 0)); break;
                    case ColType.Double: Bytes(8); Bytes(BitConverter.GetBytes((double)value)); break;
                    case ColType.DateTime:
                    {
                        var date = (DateTime)value;
                        Bytes(8);
                        Int32((date.Date - new DateTime(1900, 1, 1)).Days);
                        // A time that would round up to midnight is held at the day's last
                        // 1/300-second tick. SQL Server's datetime rounding carries it to the next
                        // day instead.
                        Int32((int)Math.Min(25919999, Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3)));
                        break;
                    }
                }
            }
        }
    }
}
