// Part of the SQL Server stand-in (see Program.cs): the TDS 7.4 listener, one session a client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>Prepares the database file, then serves each client on 127.0.0.1 on its own thread.</summary>
    public static class Server
    {
        public static void Start(int port, string file, IEnumerable<string> sqlFiles)
        {
            using (var database = new Database(file))
            {
                database.Run("PRAGMA journal_mode=WAL");
                foreach (string path in sqlFiles)
                {
                    database.RunFile(path);
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var session = new Session(listener.AcceptTcpClient(), file);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// One client connection: PRELOGIN, LOGIN7, SQL batches, sp_executesql RPCs, transaction
    /// manager requests and attention, answered with TDS tokens.
    /// </summary>
    class Session
    {
        const int PacketSize = 4096;
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // Latin1_General, case-insensitive, accent-sensitive (LCID 1033, sort id 52).
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static long lastTransaction;
        readonly TcpClient client;
        readonly string file;
        Stream stream;
        Database database;
        BinaryWriter w;
        long transaction;

        public Session(TcpClient client, string file)
        {
            this.client = client;
            this.file = file;
        }

        public void Run()
        {
            try
            {
                using (client)
                using (database = new Database(file))
                {
                    stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = Receive(out type)) != null)
                    {
                        var response = new MemoryStream();
                        w = new BinaryWriter(response, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(message); break;
                            case 0x01: Batch(message); break;
                            case 0x03: Rpc(message); break;
                            case 0x0E: TransactionRequest(message); break;
                            // An attention cancels nothing here, because each request has already
                            // run to its end before the next message is read. The client only gets
                            // a DONE carrying the attention flag, whereas SQL Server stops the
                            // request that is under way.
                            case 0x06: WriteDone(Done, DoneAttention, 0, 0); break;
                            default:
                                WriteError("TDS message type " + type + " is not supported");
                                WriteDone(Done, DoneError, 0, 0);
                                break;
                        }
                        Send(response.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("session ended: " + e.Message);
            }
        }

        /// <summary>Answers with the server version and encryption not supported.</summary>
        void PreLogin()
        {
            // Options (token, big-endian offset and length), terminator, then VERSION 11.0.2100,
            // ENCRYPTION 2 (ENCRYPT_NOT_SUP) and INSTOPT 0.
            w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 11, 0, 0x08, 0x34, 0, 0, 2, 0 });
        }

        /// <summary>
        /// Any login is accepted: the user name and password in LOGIN7 are never read or checked,
        /// and whatever database name the client sends is taken as it is. SQL Server authenticates
        /// the login and refuses a database it does not have.
        /// </summary>
        void Login(byte[] message)
        {
            int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
            string name = length > 0 ? Encoding.Unicode.GetString(message, offset, length * 2) : "master";
            WriteEnvChange(1, BVarChar(name), BVarChar("master"));
            WriteEnvChange(7, BVarByte(Collation), BVarByte(new byte[0]));
            byte[] program = BVarChar("SqlServer stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            w.Write(program);
            w.Write(new byte[] { 11, 0, 0x08, 0x34 });
            WriteEnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            WriteDone(Done, 0, 0, 0);
        }

        void Batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            bool succeeded = Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, object>>(), Done);
            WriteDone(Done, succeeded ? (ushort)0 : DoneError, 0, 0);
        }

        /// <summary>sp_executesql: the statement, its parameter declarations, then the parameters.</summary>
        void Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            // Only sp_executesql is run, whether the client names it or sends procedure id 10. SQL
            // Server runs any stored procedure.
            if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                WriteError("Procedure " + procedure + " is not supported");
                WriteDone(DoneProc, DoneError, 0, 0);
                return;
            }
            string statement = (string)parameters[0].Value;
            parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            bool failed = !Execute(statement, parameters, DoneInProc);
            w.Write((byte)0x79);
            w.Write(failed ? 1 : 0);
            WriteDone(DoneProc, failed ? DoneError : (ushort)0, 0, 0);
        }

        /// <summary>Begin, commit and rollback, carried out as SQLite transactions.</summary>
        void TransactionRequest(byte[] message)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            try
            {
                byte[] none = BVarByte(new byte[0]);
                // Only begin (5), commit (7) and rollback (8) are handled, and the isolation level
                // and transaction name that come with the request are never read. SQL Server also
                // serves save points, promotion and the other transaction manager requests.
                switch (request)
                {
                    case 5:
                        database.Run("BEGIN");
                        transaction = Interlocked.Increment(ref lastTransaction);
                        WriteEnvChange(8, BVarByte(BitConverter.GetBytes(transaction)), none);
                        break;
                    case 7:
                    case 8:
                        database.Run(request == 7 ? "COMMIT" : "ROLLBACK");
                        WriteEnvChange((byte)(request == 7 ? 9 : 10), none, BVarByte(BitConverter.GetBytes(transaction)));
                        break;
                    default:
                        throw new NotSupportedException("Transaction request " + request + " is not supported");
                }
                WriteDone(Done, 0, 0, 0);
            }
            catch (Exception e)
            {
                WriteError(e.Message);
                WriteDone(Done, DoneError, 0, 0);
            }
        }

        /// <summary>Runs the statements, writing each one's rows and DONE token; false when one failed.</summary>
        bool Execute(string sql, IList<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            try
            {
                database.Execute(sql, parameters, result =>
                {
                    if (result.Names.Count > 0)
                    {
                        WriteColumns(result);
                        foreach (object[] row in result.Rows)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < row.Length; i++)
                            {
                                WriteValue(result.Types[i], row[i]);
                            }
                        }
                    }
                    int command = Array.IndexOf(new[] { "SELECT", "", "INSERT", "DELETE", "UPDATE" }, result.Verb);
                    command = command < 0 ? 0 : 0xC1 + command;
                    WriteDone(doneToken, (ushort)(DoneMore | (command != 0 ? DoneCount : 0)), (ushort)command, result.Count);
                });
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("statement failed: " + e.Message + "\n" + sql);
                WriteError(e.Message);
                return false;
            }
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN: tinyint, smallint, int, bigint
                case 0x68: // BITN
                    {
                        r.ReadByte();
                        byte[] data = r.ReadBytes(r.ReadByte());
                        switch (data.Length)
                        {
                            case 0: return DBNull.Value;
                            case 1: return type == 0x68 ? (object)(data[0] != 0) : data[0];
                            case 2: return BitConverter.ToInt16(data, 0);
                            case 4: return BitConverter.ToInt32(data, 0);
                            default: return BitConverter.ToInt64(data, 0);
                        }
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN, as SqlClient sends a decimal
                    {
                        r.ReadBytes(2);
                        byte scale = r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }
                        bool negative = r.ReadByte() == 0;
                        var magnitude = new byte[16];
                        r.Read(magnitude, 0, length - 1);
                        return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
                    }
                case 0xE7: // NVARCHAR, nvarchar(max) in PLP form
                case 0xA5: // BIGVARBINARY, varbinary(max) in PLP form
                    {
                        int maximum = r.ReadUInt16();
                        if (type == 0xE7)
                        {
                            r.ReadBytes(5);
                        }
                        byte[] data;
                        if (maximum == 0xFFFF)
                        {
                            data = ReadPlp(r);
                        }
                        else
                        {
                            int length = r.ReadUInt16();
                            data = length == 0xFFFF ? null : r.ReadBytes(length);
                        }
                        return data == null ? DBNull.Value : type == 0xA5 ? (object)data : Encoding.Unicode.GetString(data);
                    }
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
            }
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
            {
                data.Write(r.ReadBytes(chunk), 0, chunk);
            }
            return data.ToArray();
        }

        void WriteColumns(Result result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Names.Count);
            for (int i = 0; i < result.Names.Count; i++)
            {
                w.Write(0);
                // Every column is declared nullable. Strings and binary data are sent as
                // nvarchar(max) and varbinary(max) whatever their declared length, where SQL
                // Server reports each column's own nullability and length.
                w.Write((ushort)1); // nullable
                string type = result.Types[i];
                switch (BaseType(type))
                {
                    case "bit": w.Write(new byte[] { 0x68, 1 }); break;
                    case "tinyint": case "smallint": case "int": case "bigint": w.Write(new byte[] { 0x26, (byte)IntegerSize(type) }); break;
                    case "decimal": case "numeric":
                        Match size = Regex.Match(type, @"\((\d+)\s*(,\s*(\d+))?");
                        w.Write(new byte[] { 0x6A, 17, (byte)(size.Success ? int.Parse(size.Groups[1].Value) : 18), (byte)Scale(type) });
                        break;
                    case "varbinary": case "binary": case "image": w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                }
                w.Write(BVarChar(result.Names[i]));
            }
        }

        void WriteValue(string type, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (BaseType(type))
            {
                case "bit":
                    w.Write(isNull ? new byte[] { 0 } : new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
                    break;
                case "tinyint": case "smallint": case "int": case "bigint":
                    int size = isNull ? 0 : IntegerSize(type);
                    w.Write((byte)size);
                    w.Write(BitConverter.GetBytes(isNull ? 0 : Convert.ToInt64(value)), 0, size);
                    break;
                case "decimal": case "numeric":
                    if (isNull)
                    {
                        w.Write((byte)0);
                        break;
                    }
                    decimal number = Convert.ToDecimal(value), scaled = Math.Abs(number);
                    for (int i = Scale(type); i > 0; i--)
                    {
                        scaled *= 10;
                    }
                    int[] bits = decimal.GetBits(Math.Round(scaled));
                    w.Write(new byte[] { 17, (byte)(number < 0 ? 0 : 1) });
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    break;
                default:
                    if (isNull)
                    {
                        w.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        w.Write(data.Length);
                        w.Write(data);
                    }
                    w.Write(0);
                    break;
            }
        }

        static string BaseType(string type)
        {
            return Regex.Match(type, @"^\w+").Value;
        }

        static int IntegerSize(string type)
        {
            return type == "tinyint" ? 1 : type == "smallint" ? 2 : type == "bigint" ? 8 : 4;
        }

        static int Scale(string type)
        {
            Match scale = Regex.Match(type, @",\s*(\d+)");
            return scale.Success ? int.Parse(scale.Groups[1].Value) : 0;
        }

        void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        void WriteDone(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        void WriteError(string message)
        {
            byte[] server = BVarChar("SqlServer");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(server);
            w.Write((byte)0);
            w.Write(0);
        }

        static byte[] BVarChar(string text)
        {
            return BVarByte(Encoding.Unicode.GetBytes(text), text.Length);
        }

        static byte[] BVarByte(byte[] data, int length = -1)
        {
            var result = new byte[data.Length + 1];
            result[0] = (byte)(length < 0 ? data.Length : length);
            data.CopyTo(result, 1);
            return result;
        }

        byte[] Receive(out byte type)
        {
            var message = new MemoryStream();
            byte[] header;
            do
            {
                header = ReadExactly(8);
                byte[] body = header == null ? null : ReadExactly((header[2] << 8 | header[3]) - 8);
                if (body == null)
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        /// <summary>Sends a tabular result, split into packets of the negotiated size.</summary>
        void Send(byte[] data)
        {
            byte packet = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + size >= data.Length;
                // The SPID in each packet header is fixed at 51 for every session, where SQL
                // Server gives each connection its own.
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 51, packet++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
        }
    }
}
