// Part of the SQL Server stand-in (see Program.cs): one client connection, speaking TDS 7.4 as
// System.Data.SqlClient does without encryption: PRELOGIN, LOGIN7, SQL batches, RPC (procedures
// by name and sp_executesql), transaction manager requests and attention.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string dataFolder;
        private Engine engine;
        private int packetSize = 4096;
        private long transaction;
        private MemoryStream tokens = new MemoryStream();
        private BinaryWriter w;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.dataFolder = dataFolder;
            this.w = new BinaryWriter(this.tokens, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte[] header = new byte[8];
                while (this.ReadFull(header, 8))
                {
                    int type = header[0], status = header[1];
                    MemoryStream message = new MemoryStream();
                    while (true)
                    {
                        byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                        if (!this.ReadFull(payload, payload.Length))
                        {
                            return;
                        }
                        message.Write(payload, 0, payload.Length);
                        if ((header[1] & 0x01) != 0 || !this.ReadFull(header, 8))
                        {
                            break;
                        }
                    }
                    this.Handle(type, status, message.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (this.engine != null)
                {
                    this.engine.Dispose();
                }
                this.client.Close();
            }
        }

        private bool ReadFull(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = this.stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Handle(int type, int status, byte[] m)
        {
            if (type == 0x12)
            {
                this.Prelogin();
                return;
            }
            if (type == 0x10)
            {
                this.Login(m);
                return;
            }
            if ((status & 0x18) != 0)
            {
                // A connection taken again from SqlClient's pool: its state is reset first.
                this.EnvChange(18, new byte[0], new byte[0]);
                this.engine.FmtOnly = this.engine.BrowseMode = false;
                if ((status & 0x08) != 0 && this.transaction != 0)
                {
                    this.RunRequest(() => this.engine.Transaction("rollback"), false, false);
                    this.transaction = 0;
                }
            }
            int headers = type == 0x06 ? 0 : BitConverter.ToInt32(m, 0);
            switch (type)
            {
                case 0x01:
                    string sql = Encoding.Unicode.GetString(m, headers, m.Length - headers);
                    this.RunRequest(() => this.engine.RunBatch(sql, Engine.NoParameters()), false);
                    break;
                case 0x03:
                    this.Rpc(m, headers);
                    break;
                case 0x0E:
                    this.TransactionRequest(BitConverter.ToUInt16(m, headers));
                    break;
                case 0x06:
                    this.WriteDone(0xFD, 0x20, 0, 0);
                    break;
            }
            this.Send();
        }

        private void Prelogin()
        {
            // VERSION 12.0.2000, ENCRYPTION not supported, INSTOPT 0, THREADID empty, MARS off.
            byte[][] options = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                this.w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            this.w.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                this.w.Write(option);
            }
            this.Send();
        }

        private void Login(byte[] m)
        {
            // The user name and password in LOGIN7 are never read, so every login is accepted,
            // whereas SQL Server checks them.
            this.packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
            string catalog = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            catalog = catalog.Length == 0 ? "master" : catalog;
            try
            {
                this.engine = new Engine(this.dataFolder, catalog);
            }
            catch (Exception e)
            {
                this.WriteError(4060, "Cannot open database \"" + catalog + "\" requested by the login. " + e.Message);
                this.WriteDone(0xFD, 0x02, 0, 0);
                this.Send();
                return;
            }
            this.EnvChange(1, Text(catalog), Text("master"));
            this.EnvChange(7, Collation, new byte[0]);
            this.EnvChange(4, Text(this.packetSize.ToString()), Text("4096"));
            byte[] program = Text("Microsoft SQL Server");
            this.w.Write((byte)0xAD);
            this.w.Write((ushort)(1 + 4 + program.Length + 4));
            this.w.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
            this.w.Write(program);
            this.w.Write(new byte[] { 12, 0, 0x07, 0xD0 });
            this.WriteDone(0xFD, 0, 0, 0);
            this.Send();
        }

        private void TransactionRequest(int request)
        {
            byte[] descriptor = BitConverter.GetBytes(this.transaction);
            bool ok = true;
            if (request == 5)
            {
                ok = this.RunRequest(() => this.engine.Transaction("begin"), false, false);
                if (ok)
                {
                    this.transaction = DateTime.UtcNow.Ticks;
                    this.EnvChange(8, BitConverter.GetBytes(this.transaction), new byte[0]);
                }
            }
            else if (request == 7 || request == 8)
            {
                this.transaction = 0;
                ok = this.RunRequest(() => this.engine.Transaction(request == 7 ? "commit" : "rollback"), false, false);
                if (ok)
                {
                    this.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
                }
            }
            this.WriteDone(0xFD, ok ? 0 : 0x02, 0, 0);
        }

        /// <summary>
        /// One RPC: sp_executesql runs its statement with the parameters that follow it; any other
        /// name is a stored procedure, its parameters bound by name.
        /// </summary>
        private void Rpc(byte[] m, int pos)
        {
            ushort nameLength = BitConverter.ToUInt16(m, pos);
            pos += 2;
            string name;
            if (nameLength == 0xFFFF)
            {
                // Only ProcID 10 is known. Another well-known procedure ID, such as the one for
                // sp_prepexec, turns into a name that no stored procedure has, so the call fails
                // with 2812, whereas SQL Server runs it.
                name = BitConverter.ToUInt16(m, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, pos);
                pos += 2;
            }
            else
            {
                name = Encoding.Unicode.GetString(m, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            List<object> values = new List<object>();
            Dictionary<string, object> named = Engine.NoParameters();
            while (pos < m.Length && m[pos] != 0x80 && m[pos] != 0xFF)
            {
                string parameter = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
                // The status flags byte after the name is skipped, so a parameter marked for
                // output is never sent back in a RETURNVALUE token as SQL Server would.
                pos += 1 + m[pos] * 2 + 1;
                object value = ReadValue(m, ref pos);
                values.Add(value);
                if (parameter.Length > 0)
                {
                    named[parameter] = value;
                }
            }
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The @params declarations are dropped unchecked. Values reach SQLite with the
                // types they were sent as, not the declared ones as in SQL Server.
                named.Remove("@stmt");
                named.Remove("@params");
                this.RunRequest(() => this.engine.RunBatch((string)values[0], named, true), true);
            }
            else
            {
                // Parameters sent without a name are dropped here, whereas SQL Server binds them
                // by position.
                this.RunRequest(() => this.engine.RunProcedure(name, named, new List<object>()), true);
            }
        }

        /// <summary>
        /// Runs a request in the engine and writes what it gave, an error included; when final,
        /// a last DONE, or DONEPROC for an RPC, ends the response.
        /// </summary>
        private bool RunRequest(Func<int?> run, bool rpc, bool final = true)
        {
            this.engine.Output.Clear();
            Exception error = null;
            int? status = null;
            try
            {
                status = run();
            }
            catch (Exception e)
            {
                error = e;
            }
            foreach (object output in this.engine.Output)
            {
                this.WriteOutput(output);
            }
            if (error != null)
            {
                SqlError sqlError = error as SqlError;
                this.WriteError(sqlError != null ? sqlError.Number : 50000, error.Message);
            }
            if (rpc && error == null)
            {
                this.w.Write((byte)0x79);
                this.w.Write(status ?? 0);
            }
            if (final)
            {
                this.WriteDone(rpc ? 0xFE : 0xFD, error != null ? 0x02 : 0, 0, 0);
            }
            return error == null;
        }

        private bool RunRequest(Action run, bool rpc, bool final = true)
        {
            return this.RunRequest(() => { run(); return null; }, rpc, final);
        }

        private void WriteOutput(object output)
        {
            Done done = output as Done;
            ProcDone procDone = output as ProcDone;
            if (done != null)
            {
                this.WriteDone(done.InProc ? 0xFF : 0xFD, 0x01 | (done.Count >= 0 ? 0x10 : 0), done.IsSelect ? 0xC1 : 0, done.Count);
            }
            else if (procDone != null)
            {
                this.w.Write((byte)0x79);
                this.w.Write(procDone.Status);
                this.WriteDone(0xFE, 0x01, 0, 0);
            }
            else
            {
                this.WriteResultSet((ResultSet)output);
            }
        }

        /// <summary>
        /// COLMETADATA, in browse mode TABNAME and COLINFO, then the ROWs. Each column takes the
        /// SQL Server type that its declared type names, else the one that all its values fit.
        /// </summary>
        private void WriteResultSet(ResultSet rs)
        {
            int n = rs.Names.Length;
            char[] kinds = new char[n];
            bool[] max = new bool[n];
            this.w.Write((byte)0x81);
            this.w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                // Only int, bigint, float, bit, varbinary and nvarchar go to the client. So a
                // DECIMAL, NUMERIC or MONEY column comes back as float, and a DATETIME column as
                // whatever type its stored values fit, while SQL Server keeps the declared type.
                kinds[i] = Kind(rs.DeclaredTypes[i], rs.Rows.Select(row => row[i]).Where(v => v != null).ToList());
                max[i] = rs.Rows.Any(row => row[i] != null && Bytes(kinds[i], row[i]).Length > 8000);
                this.w.Write(0);
                this.w.Write((ushort)(rs.Keys != null && rs.Keys[i] ? 0x08 : 0x09));
                switch (kinds[i])
                {
                    case 'i': this.w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': this.w.Write(new byte[] { 0x26, 8 }); break;
                    case 'f': this.w.Write(new byte[] { 0x6D, 8 }); break;
                    case 'x': this.w.Write(new byte[] { 0x68, 1 }); break;
                    case 'b': this.w.Write((byte)0xA5); this.w.Write((ushort)(max[i] ? 0xFFFF : 8000)); break;
                    default: this.w.Write((byte)0xE7); this.w.Write((ushort)(max[i] ? 0xFFFF : 8000)); this.w.Write(Collation); break;
                }
                this.w.Write(Text(rs.Names[i]));
            }
            if (rs.BaseTables != null)
            {
                this.WriteBrowseInfo(rs);
            }
            foreach (object[] row in rs.Rows)
            {
                this.w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    this.WriteValue(kinds[i], max[i], row[i]);
                }
            }
        }

        private void WriteBrowseInfo(ResultSet rs)
        {
            List<string> tables = rs.BaseTables.Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
            this.w.Write((byte)0xA4);
            this.w.Write((ushort)tables.Sum(t => 3 + t.Length * 2));
            foreach (string table in tables)
            {
                this.w.Write((byte)1);
                this.w.Write((ushort)table.Length);
                this.w.Write(Encoding.Unicode.GetBytes(table));
            }
            MemoryStream info = new MemoryStream();
            for (int i = 0; i < rs.Names.Length; i++)
            {
                int table = tables.IndexOf(rs.BaseTables[i]) + 1;
                bool renamed = table > 0 && rs.BaseColumns[i] != rs.Names[i];
                info.Write(new byte[] { (byte)(i + 1), (byte)table, (byte)((table == 0 ? 0x04 : 0) | (rs.Keys[i] ? 0x08 : 0) | (renamed ? 0x20 : 0)) });
                if (renamed)
                {
                    info.Write(Text(rs.BaseColumns[i]));
                }
            }
            this.w.Write((byte)0xA5);
            this.w.Write((ushort)info.Length);
            this.w.Write(info.ToArray());
        }

        private static char Kind(string declared, List<object> values)
        {
            string d = (declared ?? "").ToUpperInvariant();
            char kind = d.Contains("BIGINT") ? 'l' : d.Contains("INT") ? 'i' : d.Contains("BIT") ? 'x'
                : d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") ? 's'
                : d.Contains("BLOB") || d.Contains("BINARY") || d.Contains("IMAGE") ? 'b'
                : d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("DEC") || d.Contains("NUMERIC") || d.Contains("MONEY") ? 'f' : '?';
            if (kind == '?' || !values.All(v => Fits(kind, v)))
            {
                kind = values.Count > 0 && values.All(v => Fits('i', v)) ? 'i' : values.Count > 0 && values.All(v => Fits('l', v)) ? 'l'
                    : values.Count > 0 && values.All(v => Fits('f', v)) ? 'f' : values.Count > 0 && values.All(v => v is byte[]) ? 'b' : 's';
            }
            return kind;
        }

        private static bool Fits(char kind, object v)
        {
            switch (kind)
            {
                case 'i': return v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue;
                case 'l': return v is long;
                case 'x': return v is long && ((long)v == 0 || (long)v == 1);
                case 'f': return v is long || v is double;
                case 'b': return v is byte[];
                default: return true;
            }
        }

        private static byte[] Bytes(char kind, object v)
        {
            return kind == 'b' ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
        }

        private void WriteValue(char kind, bool max, object v)
        {
            if (kind == 's' || kind == 'b')
            {
                byte[] bytes = v == null ? null : Bytes(kind, v);
                if (max)
                {
                    this.w.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                    if (bytes != null && bytes.Length > 0)
                    {
                        this.w.Write(bytes.Length);
                        this.w.Write(bytes);
                    }
                    if (bytes != null)
                    {
                        this.w.Write(0);
                    }
                }
                else
                {
                    this.w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                    this.w.Write(bytes ?? new byte[0]);
                }
                return;
            }
            if (v == null)
            {
                this.w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'i': this.w.Write((byte)4); this.w.Write((int)(long)v); break;
                case 'l': this.w.Write((byte)8); this.w.Write((long)v); break;
                case 'x': this.w.Write((byte)1); this.w.Write((byte)(long)v); break;
                default: this.w.Write((byte)8); this.w.Write(Convert.ToDouble(v)); break;
            }
        }

        /// <summary>
        /// Reads one RPC parameter's TYPE_INFO and value; integers come back as long, exact
        /// numerics as long or double, text as string.
        /// </summary>
        private static object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    {
                        int length = m[pos + 1];
                        pos += 2 + length;
                        if (length == 0)
                        {
                            return null;
                        }
                        int at = pos - length;
                        if (type == 0x6D)
                        {
                            return length == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                        }
                        return length == 1 ? m[at] : length == 2 ? BitConverter.ToInt16(m, at) : length == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        byte scale = m[pos + 2];
                        int length = m[pos + 3];
                        pos += 4 + length;
                        if (length == 0)
                        {
                            return null;
                        }
                        int at = pos - length;
                        byte[] magnitude = new byte[16];
                        Array.Copy(m, at + 1, magnitude, 0, length - 1);
                        decimal d = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), m[at] == 0, scale);
                        // A decimal with a fraction becomes a double and may lose digits, unlike
                        // SQL Server, which keeps it exact.
                        return d == decimal.Truncate(d) && Math.Abs(d) <= long.MaxValue ? (object)(long)d : (double)d;
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    {
                        bool plp = BitConverter.ToUInt16(m, pos) == 0xFFFF;
                        pos += 2 + (type == 0xA5 || type == 0xAD ? 0 : 5);
                        byte[] bytes;
                        if (plp)
                        {
                            bytes = ReadPlp(m, ref pos);
                        }
                        else
                        {
                            int length = BitConverter.ToUInt16(m, pos);
                            pos += 2;
                            bytes = length == 0xFFFF ? null : m.Skip(pos).Take(length).ToArray();
                            pos += length == 0xFFFF ? 0 : length;
                        }
                        // Non-Unicode text is decoded as Latin-1 whatever collation the value came
                        // with, whereas SQL Server uses the collation's code page.
                        return bytes == null ? null : type == 0xA5 || type == 0xAD ? bytes
                            : type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : (object)Encoding.Latin1.GetString(bytes);
                    }
                case 0x63: // NTEXT
                    {
                        pos += 4 + 5;
                        int pointer = m[pos++];
                        if (pointer == 0)
                        {
                            return null;
                        }
                        pos += pointer + 8;
                        int length = BitConverter.ToInt32(m, pos);
                        pos += 4 + length;
                        return Encoding.Unicode.GetString(m, pos - length, length);
                    }
                default:
                    // Parameters of other types, such as datetime, date or uniqueidentifier, end
                    // here with this error, though SQL Server takes them.
                    throw new SqlError(8016, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        private static byte[] ReadPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream bytes = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
            {
                bytes.Write(m, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return bytes.ToArray();
        }

        private static byte[] Text(string value)
        {
            return new byte[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }

        private void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            // Values that are not text (collation, transaction) go as B_VARBYTE: length, bytes.
            if (type == 7 || type >= 8)
            {
                newValue = new byte[] { (byte)newValue.Length }.Concat(newValue).ToArray();
                oldValue = new byte[] { (byte)oldValue.Length }.Concat(oldValue).ToArray();
            }
            this.w.Write((byte)0xE3);
            this.w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            this.w.Write((byte)type);
            this.w.Write(newValue);
            this.w.Write(oldValue);
        }

        private void WriteError(int number, string message)
        {
            byte[] server = Text("127.0.0.1");
            this.w.Write((byte)0xAA);
            this.w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            this.w.Write(number);
            this.w.Write((byte)1);
            this.w.Write((byte)16);
            this.w.Write((ushort)message.Length);
            this.w.Write(Encoding.Unicode.GetBytes(message));
            this.w.Write(server);
            this.w.Write((byte)0);
            this.w.Write(1);
        }

        private void WriteDone(int token, int status, int command, long count)
        {
            this.w.Write((byte)token);
            this.w.Write((ushort)status);
            this.w.Write((ushort)command);
            this.w.Write(Math.Max(count, 0));
        }

        /// <summary>
        /// Sends the tokens written so far as one response, in packets of the agreed size.
        /// </summary>
        private void Send()
        {
            byte[] data = this.tokens.ToArray();
            this.tokens.SetLength(0);
            int size = this.packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length >= data.Length;
                // The SPID in each packet header is the same fixed value for every connection,
                // whereas SQL Server gives each session its own.
                this.stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x34, id++, 0 }, 0, 8);
                this.stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }
}
