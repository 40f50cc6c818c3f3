// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that speaks as much of the protocol as
// Mono's System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls
// with input and output parameters, transaction requests, result sets, return values, DONE and
// ERROR tokens). It keeps the repository, msdb and master in memory (Database.cs) and prints one
// line per request. It is not SQL Server: it runs only the procedures and statements the library sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Database database = new Database();
            Console.WriteLine("listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => new TdsConnection(client, database).Run());
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }

    /// <summary>
    /// An error raised to the client as an ERROR token.
    /// </summary>
    internal sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlError(int number, byte errorClass, string message) : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }

    /// <summary>
    /// The type of a parameter as the client sent it.
    /// </summary>
    internal sealed class TypeInfo
    {
        public byte Code;
        public int MaxLength;
        public byte Scale;
        public byte[] Raw;
    }

    /// <summary>
    /// A parameter of an RPC call.
    /// </summary>
    internal sealed class Parameter
    {
        public string Name;
        public bool IsOutput;
        public TypeInfo Type;
        public object Value;
    }

    /// <summary>
    /// One connection: reads requests and writes their responses.
    /// </summary>
    internal sealed class TdsConnection
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static int transactionCounter;

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Database database;
        private string databaseName = "master";
        private long transaction;

        public TdsConnection(TcpClient client, Database database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(Login(message)); break;
                        case 0x01: Send(Execute(() => Batch(message), false)); break;
                        case 0x03: Send(Execute(() => Rpc(message), true)); break;
                        case 0x0E: Send(Execute(() => TransactionRequest(message), false)); break;
                        case 0x06: TokenWriter attention = new TokenWriter(); attention.Done(0xFD, 0x20, 0); Send(attention.ToArray()); break;
                        default: Console.WriteLine("unsupported packet type 0x{0:X2}", type); return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (database)
                    if (transaction != 0)
                        database.Rollback(transaction);
                client.Close();
            }
        }

        #region Packets

        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + chunk >= data.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Bytes 4 and 5, the SPID, stay zero here, where SQL Server sends the session's
                // ID.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);
            stream.Flush();
        }

        #endregion

        #region Login

        private static byte[] PreLoginResponse()
        {
            byte[] data = { 0x00, 0x00, 26, 0x00, 6, 0x01, 0x00, 32, 0x00, 1, 0x02, 0x00, 33, 0x00, 1, 0x03, 0x00, 34, 0x00, 4, 0x04, 0x00, 38, 0x00, 1, 0xFF,
                            15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
            return data;
        }

        private byte[] Login(byte[] login)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2));
            string user = field(40);
            string database = field(68);
            // A SQL login without a password is refused, as SQL Server refuses a wrong one.
            if (user.Length > 0 && BitConverter.ToUInt16(login, 46) == 0)
            {
                Console.WriteLine("login {0} refused", user);
                TokenWriter refused = new TokenWriter();
                refused.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
                refused.Done(0xFD, 0x02, 0);
                return refused.ToArray();
            }
            // Any password is accepted here, and the requested database is taken without checking
            // that it exists; SQL Server checks both and fails the login otherwise.
            if (database.Length > 0)
                databaseName = database;
            Console.WriteLine("login {0} database {1}", user, databaseName);

            TokenWriter w = new TokenWriter();
            w.EnvChange(1, Encoding.Unicode.GetBytes(databaseName), databaseName.Length, new byte[0], 0);
            w.EnvChange(7, Collation, Collation.Length, new byte[0], 0);
            // The packet size is always reported as 4096, whatever the client asked for, while SQL
            // Server takes up the size the client requests.
            w.EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), PacketSize.ToString().Length, Encoding.Unicode.GetBytes(PacketSize.ToString()), PacketSize.ToString().Length);
            string program = "Microsoft SQL Server";
            w.Byte(0xAD).UShort((ushort)(10 + 2 * program.Length)).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar(program).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            // When the client asks for feature extensions, an acknowledgement listing none is
            // sent, so no feature the client requested is taken up.
            if ((login[27] & 0x10) != 0)
                w.Byte(0xAE).Byte(0xFF);
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        #endregion

        #region Requests

        /// <summary>
        /// Runs a request under the database's lock; an error becomes an ERROR token and a DONE with the error bit.
        /// </summary>
        private byte[] Execute(Func<byte[]> request, bool isRpc)
        {
            lock (database)
            {
                try
                {
                    return request();
                }
                catch (Exception failure)
                {
                    // Any exception that is not an SqlError is reported as error 50000 at class 16
                    // with its message, not under the number SQL Server would give that failure.
                    SqlError error = failure as SqlError ?? new SqlError(50000, 16, failure.Message);
                    Console.WriteLine("  error {0}: {1}", error.Number, error.Message);
                    TokenWriter w = new TokenWriter();
                    w.Error(error.Number, error.Class, error.Message);
                    w.Done(isRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                    return w.ToArray();
                }
            }
        }

        private static int SkipHeaders(byte[] data)
        {
            return (int)BitConverter.ToUInt32(data, 0);
        }

        private byte[] Batch(byte[] message)
        {
            int start = SkipHeaders(message);
            string text = Encoding.Unicode.GetString(message, start, message.Length - start);
            Console.WriteLine("batch {0}", text.Trim());
            Call call = new Call(databaseName, new List<Parameter>());
            database.ExecuteText(call, text);
            TokenWriter w = new TokenWriter();
            foreach (ResultSet result in call.Results)
            {
                w.ResultSet(result);
                w.Done(0xFD, 0x11, result.Rows.Count);
            }
            w.Done(0xFD, 0x10, call.RowsAffected);
            return w.ToArray();
        }

        private byte[] Rpc(byte[] message)
        {
            Reader r = new Reader(message, SkipHeaders(message));
            int nameLength = r.UShort();
            // Only procedure ID 10 is known here; any other well-known procedure sent by ID is
            // looked up under the name sp_unknown, which SQL Server would instead run as the ID
            // says.
            string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "sp_unknown") : r.Unicode(nameLength);
            // The RPC option flags, such as with-recompile and no-metadata, are read and ignored
            // here.
            r.UShort();
            List<Parameter> parameters = new List<Parameter>();
            while (r.Position < message.Length && message[r.Position] != 0x80 && message[r.Position] != 0xFF)
            {
                Parameter p = new Parameter();
                p.Name = r.Unicode(r.Byte());
                p.IsOutput = (r.Byte() & 0x01) != 0;
                p.Type = r.TypeInfo();
                p.Value = r.Value(p.Type);
                parameters.Add(p);
            }
            List<string> shown = parameters.ConvertAll(p => string.Format("{0}={1}", p.Name, Show(p.Value)));
            Console.WriteLine("rpc {0} {1}", name, string.Join(", ", shown.ToArray()));

            Call call = new Call(databaseName, parameters);
            if (name == "sp_executesql")
            {
                call = new Call(databaseName, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)));
                database.ExecuteText(call, (string)parameters[0].Value);
            }
            else
            {
                database.ExecuteProcedure(call, name);
            }

            TokenWriter w = new TokenWriter();
            foreach (ResultSet result in call.Results)
            {
                w.ResultSet(result);
                w.Done(0xFF, 0x11, result.Rows.Count);
            }
            w.Byte(0x79).Int(call.ReturnValue);
            for (int i = 0; i < parameters.Count; i++)
                if (parameters[i].IsOutput)
                    w.ReturnValue(i, parameters[i], call.Get(parameters[i].Name));
            w.Done(0xFE, 0x10, call.RowsAffected);
            return w.ToArray();
        }

        private byte[] TransactionRequest(byte[] message)
        {
            Reader r = new Reader(message, SkipHeaders(message));
            int request = r.UShort();
            TokenWriter w = new TokenWriter();
            byte[] descriptor = BitConverter.GetBytes(transaction);
            // Only begin (5), commit (7) and rollback (8) are handled; other requests, such as a
            // save point, end in error 3902. The isolation level and name of a begin, and the
            // begin-new flag of a commit or rollback, are not read.
            switch (request)
            {
                case 5:
                    transaction = Interlocked.Increment(ref transactionCounter);
                    database.Begin(transaction);
                    Console.WriteLine("begin transaction {0}", transaction);
                    w.EnvChange(8, BitConverter.GetBytes(transaction), 8, new byte[0], 0);
                    break;
                case 7:
                case 8:
                    if (request == 7)
                        database.Commit(transaction);
                    else
                        database.Rollback(transaction);
                    Console.WriteLine("{0} transaction {1}", request == 7 ? "commit" : "rollback", transaction);
                    w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], 0, descriptor, 8);
                    transaction = 0;
                    break;
                default:
                    throw new SqlError(3902, 16, "The transaction request is not supported.");
            }
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        private static string Show(object value)
        {
            if (value == null)
                return "NULL";
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            return value.ToString();
        }

        #endregion
    }

    #region Reader and TokenWriter

    /// <summary>
    /// Reads the fields of a request.
    /// </summary>
    internal sealed class Reader
    {
        private readonly byte[] data;
        public int Position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            Position = position;
        }

        public byte Byte() { return data[Position++]; }
        public int UShort() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }
        public int Int() { Position += 4; return BitConverter.ToInt32(data, Position - 4); }
        public byte[] Bytes(int count) { byte[] b = new byte[count]; Buffer.BlockCopy(data, Position, b, 0, count); Position += count; return b; }
        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(2 * chars)); }

        public TypeInfo TypeInfo()
        {
            int start = Position;
            TypeInfo t = new TypeInfo();
            t.Code = Byte();
            switch (t.Code)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
                    t.MaxLength = Byte();
                    break;
                case 0x6A: case 0x6C:
                    t.MaxLength = Byte();
                    Byte();
                    t.Scale = Byte();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    t.MaxLength = UShort();
                    Bytes(5);
                    break;
                case 0xA5: case 0xAD:
                    t.MaxLength = UShort();
                    break;
                case 0x63: case 0x23:
                    t.MaxLength = Int();
                    Bytes(5);
                    break;
                default:
                    // Types outside this list, such as sql_variant, date, time, datetime2 and
                    // table-valued parameters, end in error 8016 here, though SQL Server accepts
                    // them.
                    throw new SqlError(8016, 16, string.Format("The parameter type 0x{0:X2} is not supported.", t.Code));
            }
            t.Raw = new byte[Position - start];
            Buffer.BlockCopy(data, start, t.Raw, 0, t.Raw.Length);
            return t;
        }

        public object Value(TypeInfo t)
        {
            byte[] bytes;
            switch (t.Code)
            {
                case 0x63: case 0x23:
                    int length = Int();
                    bytes = length < 0 ? null : Bytes(length);
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    bytes = t.MaxLength == 0xFFFF ? Plp() : VarBytes(UShort(), 0xFFFF);
                    break;
                default:
                    bytes = VarBytes(Byte(), 0);
                    break;
            }
            if (bytes == null)
                return null;
            switch (t.Code)
            {
                case 0x26:
                    return bytes.Length == 1 ? (object)bytes[0] : bytes.Length == 2 ? (object)BitConverter.ToInt16(bytes, 0) : bytes.Length == 4 ? (object)BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                case 0x68: return bytes[0] != 0;
                case 0x6D: return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                case 0x24: return new Guid(bytes);
                case 0x6F:
                    return bytes.Length == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                case 0x6A: case 0x6C:
                    byte[] mantissa = new byte[bytes.Length];
                    Buffer.BlockCopy(bytes, 1, mantissa, 0, bytes.Length - 1);
                    decimal value = (decimal)new BigInteger(mantissa);
                    for (int i = 0; i < t.Scale; i++)
                        value /= 10;
                    return bytes[0] == 1 ? value : -value;
                case 0x6E:
                    return bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) / 10000m : (((long)BitConverter.ToInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4)) / 10000m;
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(bytes);
                case 0xA7: case 0xAF: case 0x23: return Encoding.GetEncoding(1252).GetString(bytes);
                default: return bytes;
            }
        }

        private byte[] VarBytes(int length, int nullLength)
        {
            return length == nullLength ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            Position += 8;
            if (BitConverter.ToInt64(data, Position - 8) == -1)
                return null;
            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = Int()) > 0)
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }
    }

    /// <summary>
    /// Writes the tokens of a response.
    /// </summary>
    internal sealed class TokenWriter
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream data = new MemoryStream();

        public TokenWriter Byte(byte value) { data.WriteByte(value); return this; }
        public TokenWriter Bytes(byte[] value) { data.Write(value, 0, value.Length); return this; }
        public TokenWriter UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }
        public TokenWriter Int(int value) { return Bytes(BitConverter.GetBytes(value)); }
        public TokenWriter BVarChar(string value) { return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }
        public TokenWriter USVarChar(string value) { return UShort(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }
        public byte[] ToArray() { return data.ToArray(); }

        public void EnvChange(byte type, byte[] newValue, int newLength, byte[] oldValue, int oldLength)
        {
            Byte(0xE3).UShort(3 + newValue.Length + oldValue.Length).Byte(type);
            Byte((byte)newLength).Bytes(newValue).Byte((byte)oldLength).Bytes(oldValue);
        }

        public void Done(byte token, int status, long rows)
        {
            // The current-command field is always 0xC1 here, where SQL Server sets it from the
            // statement that ran.
            Byte(token).UShort(status).UShort(0xC1).Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(int number, byte errorClass, string message)
        {
            string server = "SQLSTANDIN";
            Byte(0xAA).UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
            // The state is always 1, the server name fixed, the procedure name empty and the line
            // number 1, where SQL Server reports the real procedure and line.
            Int(number).Byte(1).Byte(errorClass).USVarChar(message).BVarChar(server).BVarChar("").Int(1);
        }

        public void ResultSet(ResultSet result)
        {
            Byte(0x81).UShort(result.Columns.Count);
            foreach (Column column in result.Columns)
            {
                // Each column goes out with user type 0 and the same flags, the nullable bit among
                // them, whatever the column is.
                Int(0).UShort(0x0009);
                TypeOf(column);
                BVarChar(column.Name);
            }
            foreach (object[] row in result.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < result.Columns.Count; i++)
                    Value(result.Columns[i].Type, result.Columns[i].Scale, row[i]);
            }
        }

        private void TypeOf(Column column)
        {
            Type type = column.Type;
            // Column types follow the .NET type alone: decimals always at precision 38, byte
            // arrays as varbinary(max), and all else, strings included, as nvarchar(max) with the
            // fixed collation, where SQL Server sends each column's declared type.
            if (type == typeof(int)) Byte(0x26).Byte(4);
            else if (type == typeof(long)) Byte(0x26).Byte(8);
            else if (type == typeof(short)) Byte(0x26).Byte(2);
            else if (type == typeof(byte)) Byte(0x26).Byte(1);
            else if (type == typeof(bool)) Byte(0x68).Byte(1);
            else if (type == typeof(double)) Byte(0x6D).Byte(8);
            else if (type == typeof(DateTime)) Byte(0x6F).Byte(8);
            else if (type == typeof(Guid)) Byte(0x24).Byte(16);
            else if (type == typeof(decimal)) Byte(0x6A).Byte(17).Byte(38).Byte(column.Scale);
            else if (type == typeof(byte[])) Byte(0xA5).UShort(0xFFFF);
            else Byte(0xE7).UShort(0xFFFF).Bytes(Collation);
        }

        /// <summary>
        /// Writes a value in the form of its type: a length byte and the value, or PLP chunks for strings and binaries.
        /// </summary>
        private void Value(Type type, byte scale, object value)
        {
            if (value == null || value is DBNull)
            {
                if (type == typeof(string) || type == typeof(byte[]))
                    Bytes(BitConverter.GetBytes(-1L));
                else
                    Byte(0);
                return;
            }
            byte[] bytes;
            if (type == typeof(string) || type == typeof(byte[]))
            {
                bytes = type == typeof(string) ? Encoding.Unicode.GetBytes(Convert.ToString(value)) : (byte[])value;
                Bytes(BitConverter.GetBytes((long)bytes.Length));
                if (bytes.Length > 0)
                    Int(bytes.Length).Bytes(bytes);
                Int(0);
                return;
            }
            if (type == typeof(int)) bytes = BitConverter.GetBytes(Convert.ToInt32(value));
            else if (type == typeof(long)) bytes = BitConverter.GetBytes(Convert.ToInt64(value));
            else if (type == typeof(short)) bytes = BitConverter.GetBytes(Convert.ToInt16(value));
            else if (type == typeof(byte)) bytes = new byte[] { Convert.ToByte(value) };
            else if (type == typeof(bool)) bytes = new byte[] { (byte)(Convert.ToBoolean(value) ? 1 : 0) };
            else if (type == typeof(double)) bytes = BitConverter.GetBytes(Convert.ToDouble(value));
            else if (type == typeof(Guid)) bytes = ((Guid)value).ToByteArray();
            else if (type == typeof(DateTime))
            {
                DateTime time = (DateTime)value;
                TimeSpan since = time - new DateTime(1900, 1, 1);
                bytes = new byte[8];
                Buffer.BlockCopy(BitConverter.GetBytes((int)Math.Floor(since.TotalDays)), 0, bytes, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3)), 0, bytes, 4, 4);
            }
            else
            {
                decimal number = Convert.ToDecimal(value);
                for (int i = 0; i < scale; i++)
                    number *= 10;
                byte[] mantissa = new BigInteger(decimal.Truncate(Math.Abs(number))).ToByteArray();
                bytes = new byte[17];
                bytes[0] = (byte)(number < 0 ? 0 : 1);
                Buffer.BlockCopy(mantissa, 0, bytes, 1, Math.Min(16, mantissa.Length));
            }
            Byte((byte)bytes.Length).Bytes(bytes);
        }

        /// <summary>
        /// Writes an output parameter back with the type the client sent.
        /// </summary>
        public void ReturnValue(int ordinal, Parameter p, object value)
        {
            Byte(0xAC).UShort(ordinal).BVarChar(p.Name).Byte(0x01).Int(0).UShort(0x0009).Bytes(p.Type.Raw);
            byte code = p.Type.Code;
            if (value == null)
            {
                if (code == 0xE7 || code == 0xA7 || code == 0xEF || code == 0xAF || code == 0xA5 || code == 0xAD)
                    Bytes(p.Type.MaxLength == 0xFFFF ? BitConverter.GetBytes(-1L) : new byte[] { 0xFF, 0xFF });
                else
                    Byte(0);
                return;
            }
            switch (code)
            {
                case 0x26:
                    Type type = p.Type.MaxLength == 1 ? typeof(byte) : p.Type.MaxLength == 2 ? typeof(short) : p.Type.MaxLength == 4 ? typeof(int) : typeof(long);
                    Value(type, 0, value);
                    break;
                case 0xE7: case 0xEF:
                    if (p.Type.MaxLength == 0xFFFF)
                    {
                        Value(typeof(string), 0, value);
                        break;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                    UShort(text.Length).Bytes(text);
                    break;
                case 0x68: Value(typeof(bool), 0, value); break;
                case 0x24: Value(typeof(Guid), 0, value); break;
                case 0x6F: Value(typeof(DateTime), 0, value); break;
                case 0x6D: Value(typeof(double), 0, value); break;
                case 0x6A: case 0x6C: Value(typeof(decimal), p.Type.Scale, value); break;
                default: throw new SqlError(8016, 16, "The output parameter type is not supported.");
            }
        }
    }

    #endregion
}
