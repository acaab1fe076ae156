// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 - PRELOGIN (encryption
// not supported), LOGIN7, pooled connection reset, SQL batches, sp_executesql RPCs and RPCs of the
// stored procedures kept in the database; the statements go to SqlEngine, whose results come back
// as COLMETADATA, ROW, DONE and ERROR tokens, and the RPC's output parameters as RETURNVALUE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsSession : IDisposable
    {
        private readonly Stream Net;
        private readonly SqlEngine Engine;
        private int PacketSize = 4096;

        public TdsSession(Stream net, string folder)
        {
            Net = net;
            Engine = new SqlEngine(folder);
        }

        public void Run()
        {
            while (true)
            {
                byte type;
                byte status;
                byte[] payload = ReadMessage(out type, out status);
                TokenWriter w = new TokenWriter();
                // 0x08 resets a pooled connection, 0x10 does so keeping the transaction
                if ((status & 0x18) != 0)
                {
                    Engine.Reset();
                }
                switch (type)
                {
                    case 0x12:
                        Prelogin(w);
                        break;
                    case 0x10:
                        if (!Login(payload, w))
                        {
                            WriteMessage(w.ToArray());
                            return;
                        }
                        break;
                    case 0x01:
                        Batch(payload, w);
                        break;
                    case 0x03:
                        Rpc(payload, w);
                        break;
                    case 0x06:
                        w.Done(TokenWriter.DoneToken, 0x20, 0, -1);
                        break;
                    default:
                        w.Error(50000, $"TDS message type 0x{type:X2} is not supported.");
                        w.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0, -1);
                        break;
                }
                WriteMessage(w.ToArray());
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            Net.ReadExactly(header);
            type = header[0];
            status = header[1];
            while (true)
            {
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                Net.ReadExactly(data);
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return body.ToArray();
                }
                Net.ReadExactly(header);
            }
        }

        private void WriteMessage(byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // The SPID in the packet header is the same for every session, unlike SQL Server,
                // which gives each connection its own.
                packet[5] = 0x33;
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                Net.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < data.Length);
            Net.Flush();
        }

        private void Prelogin(TokenWriter w)
        {
            // options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, then their data after 0xFF
            byte[] offsets = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 4, 0x04, 0, 38, 0, 1, 0xFF };
            byte[] data = { 16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
            w.Bytes(offsets);
            w.Bytes(data);
        }

        private bool Login(byte[] p, TokenWriter w)
        {
            // The user name and password in LOGIN7 are never read, so any login to an existing
            // database succeeds, unlike SQL Server, which checks them and fails the login with
            // error 18456.
            int size = BitConverter.ToInt32(p, 8);
            string database = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
            if (database.Length == 0)
            {
                database = "master";
            }
            if (!Engine.Open(database))
            {
                w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
                w.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0, -1);
                return false;
            }
            w.EnvChange(1, database, "master");
            w.Sized(0xE3, b => { b.Byte(7); b.Byte(5); b.Bytes(TokenWriter.Collation); b.Byte(0); });
            w.EnvChange(4, size.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
            w.Sized(0xAD, b => { b.Byte(1); b.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); b.BVarchar("SqlServerStandIn"); b.Bytes(new byte[] { 16, 0, 0x03, 0xE8 }); });
            w.Done(TokenWriter.DoneToken, 0, 0, -1);
            PacketSize = size;
            return true;
        }

        private void Batch(byte[] p, TokenWriter w)
        {
            int headers = BitConverter.ToInt32(p, 0);
            string text = Encoding.Unicode.GetString(p, headers, p.Length - headers);
            ushort status = Engine.Execute(text, new List<SqliteParameter>(), w, TokenWriter.DoneToken);
            w.Done(TokenWriter.DoneToken, status, 0, -1);
        }

        private void Rpc(byte[] p, TokenWriter w)
        {
            TdsReader r = new TdsReader(p, BitConverter.ToInt32(p, 0));
            ushort nameLength = r.UShort();
            string proc = nameLength == 0xFFFF ? "#" + r.UShort() : r.Ucs2(nameLength);
            r.UShort();
            ushort status = TokenWriter.DoneError;
            List<SqliteParameter> args = new List<SqliteParameter>();
            List<bool> output = new List<bool>();
            try
            {
                while (r.More())
                {
                    string name = r.Ucs2(r.Byte());
                    // fByRefValue: an output parameter, whose value goes back in a RETURNVALUE token
                    output.Add((r.Byte() & 0x01) != 0);
                    args.Add(new SqliteParameter(name, r.Value()));
                }
                if ((proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) && args.Count > 0)
                {
                    status = Engine.Execute((string)args[0].Value, args.GetRange(Math.Min(2, args.Count), args.Count - Math.Min(2, args.Count)), w, TokenWriter.DoneInProcToken);
                }
                else
                {
                    status = Engine.Call(proc, args, w);
                }
            }
            catch (NotSupportedException ex)
            {
                w.Error(8016, ex.Message);
            }
            w.ReturnStatus(status == 0 ? 0 : -6);
            for (int i = 0; i < args.Count && status == 0; i++)
            {
                if (output[i])
                {
                    w.ReturnValue(i, args[i].ParameterName, args[i].Value);
                }
            }
            w.Done(TokenWriter.DoneProcToken, status, 0, -1);
        }

        public void Dispose()
        {
            Engine.Dispose();
        }
    }

    /// <summary>
    /// One result column as sent in COLMETADATA: Type is the TDS type (INTN 0x26, BITN 0x68,
    /// DATETIME2N 0x2A, NVARCHAR 0xE7, DECIMALN 0x6A, FLTN 0x6D, BIGVARBINARY 0xA5), Size its
    /// length byte or, for NVARCHAR and VARBINARY, the maximum byte length (0xFFFF for MAX).
    /// </summary>
    public class Column
    {
        public string Name;
        public byte Type;
        public int Size;
        public byte Precision;
        public byte Scale;
        public bool Nullable;
        public bool Identity;
        public bool Key;
        public int Table;
        public string BaseColumn;

        public bool Fixed
        {
            get { return !Nullable && (Type == 0x26 || Type == 0x68); }
        }
    }

    public class TokenWriter
    {
        public const byte DoneToken = 0xFD;
        public const byte DoneProcToken = 0xFE;
        public const byte DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream Data = new MemoryStream();

        public byte[] ToArray()
        {
            return Data.ToArray();
        }

        public void Byte(int value)
        {
            Data.WriteByte((byte)value);
        }

        public void Bytes(byte[] value)
        {
            Data.Write(value, 0, value.Length);
        }

        public void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void Long(long value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void BVarchar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void USVarchar(string value)
        {
            UShort(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>Writes a token whose body starts with its USHORT length.</summary>
        public void Sized(byte token, Action<TokenWriter> body)
        {
            TokenWriter b = new TokenWriter();
            body(b);
            byte[] bytes = b.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(byte type, string value, string old)
        {
            Sized(0xE3, b => { b.Byte(type); b.BVarchar(value); b.BVarchar(old); });
        }

        /// <summary>The message of the last error written.</summary>
        public string LastError;

        public void Error(int number, string message, int severity = 16)
        {
            LastError = message;
            // The server name is fixed and the state and line number are always 1, unlike SQL
            // Server, which reports the line of the failing statement in the batch.
            Sized(0xAA, b => { b.Int(number); b.Byte(1); b.Byte(severity); b.USVarchar(message); b.BVarchar("SqlServerStandIn"); b.BVarchar(""); b.Int(1); });
        }

        /// <summary>A count below 0 leaves DONE_COUNT off.</summary>
        public void Done(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            UShort(count < 0 ? status : status | DoneCount);
            UShort(command);
            Long(Math.Max(count, 0));
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        /// <summary>An output parameter's value: an integer as BIGINT, a double as FLOAT, else NVARCHAR.</summary>
        public void ReturnValue(int ordinal, string name, object value)
        {
            Column c = value is double ? new Column { Type = 0x6D, Size = 8 } : value is long || value is DBNull ? new Column { Type = 0x26, Size = 8 } : new Column { Type = 0xE7, Size = 8000 };
            c.Nullable = true;
            Byte(0xAC);
            UShort(ordinal);
            BVarchar(name);
            Byte(0x01);
            Int(0);
            UShort(0x01);
            TypeInfo(c);
            Value(c, value is DBNull ? null : value);
        }

        public void ColMetadata(Column[] columns)
        {
            Byte(0x81);
            UShort(columns.Length);
            foreach (Column c in columns)
            {
                Int(0);
                // nullable 0x01, identity 0x10 (read-only); others are updatable (0x08)
                UShort((c.Nullable ? 0x01 : 0) | (c.Identity ? 0x10 : 0x08));
                TypeInfo(c);
                BVarchar(c.Name);
            }
        }

        private void TypeInfo(Column c)
        {
            if (c.Fixed)
            {
                // NOT NULL int, bigint and bit go as INT4, INT8 and BIT, without lengths
                Byte(c.Type == 0x68 ? 0x32 : c.Size == 4 ? 0x38 : 0x7F);
            }
            else if (c.Type == 0xE7)
            {
                Byte(c.Type);
                UShort(c.Size);
                Bytes(Collation);
            }
            else if (c.Type == 0xA5)
            {
                Byte(c.Type);
                UShort(c.Size);
            }
            else if (c.Type == 0x6A)
            {
                Byte(c.Type);
                Byte(17);
                Byte(c.Precision);
                Byte(c.Scale);
            }
            else
            {
                Byte(c.Type);
                Byte(c.Size);
            }
        }

        /// <summary>Browse-mode TABNAME and COLINFO: base table, base column and key of each column.</summary>
        public void BrowseInfo(List<string> tables, Column[] columns)
        {
            Sized(0xA4, b => { foreach (string t in tables) { b.Byte(1); b.USVarchar(t); } });
            Sized(0xA5, b =>
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    Column c = columns[i];
                    bool renamed = c.BaseColumn != null && c.BaseColumn != c.Name;
                    b.Byte(i + 1);
                    b.Byte(c.Table);
                    b.Byte((c.Table == 0 ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (renamed ? 0x20 : 0));
                    if (renamed)
                    {
                        b.BVarchar(c.BaseColumn);
                    }
                }
            });
        }

        public void Row(Column[] columns, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                Value(columns[i], values[i] is DBNull ? null : values[i]);
            }
        }

        private void Value(Column c, object v)
        {
            if (c.Type == 0xE7)
            {
                byte[] text = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                if (c.Size != 0xFFFF)
                {
                    UShort(text == null ? 0xFFFF : text.Length);
                }
                else if (text == null)
                {
                    Long(-1);
                    return;
                }
                else
                {
                    // PLP: total length, one chunk, terminator
                    Long(text.Length);
                    if (text.Length > 0)
                    {
                        Int(text.Length);
                    }
                }
                if (text != null)
                {
                    Bytes(text);
                }
                if (c.Size == 0xFFFF)
                {
                    Int(0);
                }
            }
            else if (c.Type == 0xA5)
            {
                byte[] data = v as byte[];
                UShort(data == null ? 0xFFFF : data.Length);
                if (data != null)
                {
                    Bytes(data);
                }
            }
            else if (v == null)
            {
                Byte(0);
            }
            else if (c.Type == 0x6A)
            {
                // sign byte, then the value times 10^scale as a 128-bit integer
                decimal d = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), c.Scale, MidpointRounding.AwayFromZero);
                BigInteger scaled = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale));
                byte[] magnitude = new byte[16];
                scaled.ToByteArray(true).CopyTo(magnitude, 0);
                Byte(17);
                Byte(d < 0 ? 0 : 1);
                Bytes(magnitude);
            }
            else if (c.Type == 0x6D)
            {
                Byte(8);
                Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
            }
            else if (c.Type == 0x2A)
            {
                DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                byte[] time = BitConverter.GetBytes(d.TimeOfDay.Ticks);
                byte[] date = BitConverter.GetBytes(d.Date.Ticks / TimeSpan.TicksPerDay);
                Byte(8);
                Data.Write(time, 0, 5);
                Data.Write(date, 0, 3);
            }
            else
            {
                long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                if (!c.Fixed)
                {
                    Byte(c.Size);
                }
                Bytes(c.Type == 0x68 ? new byte[] { (byte)(n != 0 ? 1 : 0) } : c.Size == 4 ? BitConverter.GetBytes((int)n) : BitConverter.GetBytes(n));
            }
        }
    }

    /// <summary>
    /// Reads RPC parameters: INTN, BITN, DATETIME2N, DATETIMN, DECIMALN/NUMERICN, FLTN, GUID and
    /// NVARCHAR (PLP for MAX).
    /// </summary>
    public class TdsReader
    {
        private readonly byte[] Data;
        private int Pos;

        public TdsReader(byte[] data, int pos)
        {
            Data = data;
            Pos = pos;
        }

        public bool More()
        {
            return Pos < Data.Length;
        }

        public byte Byte()
        {
            return Data[Pos++];
        }

        public ushort UShort()
        {
            Pos += 2;
            return BitConverter.ToUInt16(Data, Pos - 2);
        }

        public string Ucs2(int chars)
        {
            Pos += chars * 2;
            return Encoding.Unicode.GetString(Data, Pos - chars * 2, chars * 2);
        }

        private long Number(int length)
        {
            byte[] b = new byte[8];
            Buffer.BlockCopy(Data, Pos, b, 0, length);
            Pos += length;
            return BitConverter.ToInt64(b, 0);
        }

        /// <summary>The value as SQLite stores it: long, string (datetime2 as sortable text) or DBNull.</summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                {
                    Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    long n = Number(length);
                    // smallint and int are signed; tinyint and bit are not
                    return length == 2 || length == 4 ? (object)(length == 2 ? (long)(short)n : (long)(int)n) : n;
                }
                case 0x2A:
                {
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    long time = Number(length - 3);
                    long days = Number(3);
                    for (int i = scale; i < 7; i++)
                    {
                        time *= 10;
                    }
                    return SqlEngine.DateText(new DateTime(days * TimeSpan.TicksPerDay + time));
                }
                case 0x6F:
                {
                    Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    // datetime: days since 1900 and 1/300 seconds; smalldatetime: days and minutes
                    DateTime start = new DateTime(1900, 1, 1);
                    if (length == 4)
                    {
                        long days = Number(2);
                        return SqlEngine.DateText(start.AddDays(days).AddMinutes(Number(2)));
                    }
                    int day = (int)Number(4);
                    long ticks = Number(4) * TimeSpan.TicksPerSecond / 300;
                    return SqlEngine.DateText(start.AddDays(day).AddTicks(ticks));
                }
                case 0x6A:
                case 0x6C:
                {
                    Byte();
                    Byte();
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    bool positive = Byte() == 1;
                    byte[] magnitude = new byte[length - 1];
                    Buffer.BlockCopy(Data, Pos, magnitude, 0, magnitude.Length);
                    Pos += magnitude.Length;
                    decimal d = (decimal)new BigInteger(magnitude, true) / (decimal)Math.Pow(10, scale);
                    // Decimal and numeric parameters are handed on as double, so digits beyond a
                    // double's precision are lost, unlike SQL Server, which keeps them exact.
                    return (double)(positive ? d : -d);
                }
                case 0x6D:
                {
                    Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    long bits = Number(length);
                    return length == 4 ? BitConverter.Int32BitsToSingle((int)bits) : BitConverter.Int64BitsToDouble(bits);
                }
                case 0x24:
                {
                    Byte();
                    int length = Byte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }
                    byte[] guid = new byte[16];
                    Buffer.BlockCopy(Data, Pos, guid, 0, 16);
                    Pos += 16;
                    return new Guid(guid).ToString();
                }
                case 0xE7:
                {
                    int max = UShort();
                    Pos += 5;
                    if (max != 0xFFFF)
                    {
                        int length = UShort();
                        return length == 0xFFFF ? DBNull.Value : (object)Ucs2(length / 2);
                    }
                    if (Number(8) == -1)
                    {
                        return DBNull.Value;
                    }
                    StringBuilder text = new StringBuilder();
                    for (int chunk = (int)Number(4); chunk > 0; chunk = (int)Number(4))
                    {
                        text.Append(Ucs2(chunk / 2));
                    }
                    return text.ToString();
                }
                default:
                    // Parameters of other types, such as VARCHAR, VARBINARY or MONEY, end the RPC
                    // with error 8016 here, while SQL Server accepts them.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
            }
        }
    }
}
