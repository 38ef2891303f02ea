// Stand-in for a school's SQL Server (see README, "Stand-ins"): one client connection spoken in
// TDS 7.4 without encryption: PRELOGIN, LOGIN7 with SQL logins, SQL batches and RPC calls
// (sp_executesql and stored procedures by name), transaction manager begin, commit and rollback;
// answers with result sets, counts and errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed class TdsConnection
    {
        private const int PacketSize = 4096;
        private const byte SqlBatchPacket = 1;
        private const byte RpcPacket = 3;
        private const byte ReplyPacket = 4;
        private const byte AttentionPacket = 6;
        private const byte TransactionManagerPacket = 14;
        private const byte Login7Packet = 16;
        private const byte PreLoginPacket = 18;
        private const ushort DoneMore = 0x01;
        private const ushort DoneError = 0x02;
        private const ushort DoneCount = 0x10;
        private const ushort DoneAttention = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SqlSession _session;
        private long _transaction;

        public TdsConnection(TcpClient client, ServerData data)
        {
            _client = client;
            _stream = client.GetStream();
            _session = new SqlSession { Data = data };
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
                        case PreLoginPacket:
                            Send(PreLoginReply());
                            break;
                        case Login7Packet:
                            if (!Login(message))
                            {
                                return;
                            }

                            break;
                        case SqlBatchPacket:
                            Execute(false, message);
                            break;
                        case RpcPacket:
                            Execute(true, message);
                            break;
                        case AttentionPacket:
                            Send(Done(new TokenWriter(), 0xFD, DoneAttention, 0, 0));
                            break;
                        case TransactionManagerPacket:
                            // TM_BEGIN_XACT (5) begins a transaction, TM_COMMIT_XACT (7) and TM_ROLLBACK_XACT (8) end it: ENVCHANGE 8, 9 or 10 with its descriptor
                            var request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                            if (request != 5 && request != 7 && request != 8)
                            {
                                goto default;
                            }

                            // Beginning a transaction here only raises a counter and sends the
                            // environment change, and commit or rollback only echo it. Each
                            // batch's changes are saved when the batch ends, so a rollback keeps
                            // them, unlike SQL Server, which undoes the transaction's work.
                            var descriptor = new byte[] { 8 }.Concat(BitConverter.GetBytes(request == 5 ? ++_transaction : _transaction)).ToArray();
                            var none = new byte[] { 0 };
                            Send(Done(new TokenWriter().Byte(0xE3).Length(w => w.Byte((byte)(request == 5 ? 8 : request + 2)).Bytes(request == 5 ? descriptor : none).Bytes(request == 5 ? none : descriptor)), 0xFD, 0, 0, 0));
                            break;
                        default:
                            Send(Error(new TokenWriter(), new SqlError(40000, 16, "The stand-in does not support TDS packet type " + type + ".")).Done(0xFD, DoneError));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Connection closed: " + e.Message);
            }
            finally
            {
                _client.Close();
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            while (true)
            {
                var header = ReadExact(8);
                if (header == null)
                {
                    return null;
                }

                type = header[0];
                var body = ReadExact(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }

                read += n;
            }

            return buffer;
        }

        private void Send(TokenWriter tokens)
        {
            var payload = tokens.ToArray();
            byte packetId = 1;
            var offset = 0;
            do
            {
                var size = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + size == payload.Length;
                // Every reply packet, on every connection, carries the same fixed SPID in header
                // bytes 4 and 5, while SQL Server gives each session its own.
                var header = new byte[] { ReplyPacket, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0x34, packetId++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(payload, offset, size);
                offset += size;
            }
            while (offset < payload.Length);
        }

        private static TokenWriter PreLoginReply()
        {
            var reply = new TokenWriter();
            byte[][] options = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0, 1, 2, 4 };
            var offset = (options.Length * 5) + 1;
            for (var i = 0; i < options.Length; i++)
            {
                reply.Byte(ids[i]).BigEndian((ushort)offset).BigEndian((ushort)options[i].Length);
                offset += options[i].Length;
            }

            reply.Byte(0xFF);
            foreach (var option in options)
            {
                reply.Bytes(option);
            }

            return reply;
        }

        private bool Login(byte[] message)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
            var userName = field(40);
            var password = Encoding.Unicode.GetString(message.Skip(BitConverter.ToUInt16(message, 44)).Take(BitConverter.ToUInt16(message, 46) * 2)
                .Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)((b << 4) | (b >> 4))).ToArray());
            var catalog = field(68);
            if (catalog.Length == 0)
            {
                catalog = "master";
            }

            var reply = new TokenWriter();
            lock (_session.Data)
            {
                var login = ServerData.Find(_session.Data.Root, "Login", userName);
                if ((message[25] & 0x80) != 0 || login == null || (string)login.Attribute("password") != password)
                {
                    Send(Error(reply, new SqlError(18456, 14, "Login failed for user '" + userName + "'.")).Done(0xFD, DoneError));
                    return false;
                }

                var database = ServerData.Find(_session.Data.Root, "Database", catalog) ?? (catalog.Equals("master", StringComparison.OrdinalIgnoreCase) ? new XElement("Database", new XAttribute("name", "master")) : null);
                if (database == null || (!ServerData.Flag(login, "sysadmin") && ServerData.Find(database, "User", userName, "login") == null))
                {
                    Error(reply, new SqlError(4060, 11, "Cannot open database \"" + catalog + "\" requested by the login. The login failed."));
                    Send(Error(reply, new SqlError(18456, 14, "Login failed for user '" + userName + "'.")).Done(0xFD, DoneError));
                    return false;
                }

                _session.Login = login;
                _session.Database = database;
            }

            reply.Byte(0xE3).Length(w => w.Byte(1).BVarChar(ServerData.NameOf(_session.Database)).BVarChar("master"));
            reply.Byte(0xE3).Length(w => w.Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0));
            // The packet size is always announced as 4096, whatever the client asked for in
            // LOGIN7, unlike SQL Server, which agrees to the size the client requested.
            reply.Byte(0xE3).Length(w => w.Byte(4).BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
            reply.Byte(0xAD).Length(w => w.Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarChar("SQL Server stand-in").Bytes(new byte[] { 13, 0, 0x07, 0xD0 }));
            Send(Done(reply, 0xFD, 0, 0, 0));
            return true;
        }

        private void Execute(bool rpc, byte[] message)
        {
            var results = new List<QueryResult>();
            SqlError error = null;
            lock (_session.Data)
            {
                try
                {
                    var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    SqlBatch.Execute(_session, ReadRequest(rpc, message, parameters), parameters, results);
                }
                catch (SqlError e)
                {
                    error = e;
                }
                catch (Exception e)
                {
                    error = new SqlError(50000, 16, e.Message);
                }

                if (_session.Changed && _session.Database.Parent != null)
                {
                    _session.Data.Save();
                }

                _session.Changed = false;
            }

            var reply = new TokenWriter();
            var done = rpc ? (byte)0xFF : (byte)0xFD;
            foreach (var result in results)
            {
                if (result.IsRowSet)
                {
                    WriteRowSet(reply, result);
                }

                Done(reply, done, DoneMore | DoneCount, (ushort)(result.IsRowSet ? 0xC1 : 0), result.Count);
            }

            if (error != null)
            {
                Error(reply, error);
            }

            if (rpc)
            {
                // The return status is fixed at 0, or -6 after an error, rather than the value the
                // procedure returns as in SQL Server. No RETURNVALUE tokens are sent, so output
                // parameters never come back; the status byte read for each parameter is ignored.
                reply.Byte(0x79).Int(error == null ? 0 : -6);
            }

            Send(Done(reply, rpc ? (byte)0xFE : (byte)0xFD, error == null ? (ushort)0 : DoneError, 0, 0));
        }

        private static string ReadRequest(bool rpc, byte[] message, Dictionary<string, object> parameters)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32();
            if (!rpc)
            {
                return new string(reader.ReadChars((int)((message.Length - reader.BaseStream.Position) / 2)));
            }

            var nameLength = reader.ReadUInt16();
            var name = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length && message[reader.BaseStream.Position] != 0xFF && message[reader.BaseStream.Position] != 0x80)
            {
                var parameterName = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(parameterName, ReadValue(reader)));
            }

            foreach (var value in values.Skip(name == "#10" ? 2 : 0))
            {
                parameters[value.Key] = value.Value;
            }

            return name == "#10" ? (string)values[0].Value : "EXEC " + name;
        }

        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                    {
                        reader.ReadByte();
                        var length = reader.ReadByte();
                        var bytes = reader.ReadBytes(length);
                        if (length == 0)
                        {
                            return null;
                        }

                        if (type == 0x68)
                        {
                            return bytes[0] != 0;
                        }

                        // A bigint parameter (length 8) is cut down to an int, so values outside
                        // the int range wrap, unlike SQL Server, which keeps all 64 bits.
                        return length == 4 ? BitConverter.ToInt32(bytes, 0) : (int)BitConverter.ToInt64(bytes.Concat(new byte[8]).ToArray(), 0);
                    }

                case 0xE7:
                    {
                        var maximum = reader.ReadUInt16();
                        reader.ReadBytes(5);
                        byte[] bytes;
                        if (maximum == 0xFFFF)
                        {
                            if (reader.ReadUInt64() == ulong.MaxValue)
                            {
                                return null;
                            }

                            var chunks = new MemoryStream();
                            for (var length = reader.ReadUInt32(); length != 0; length = reader.ReadUInt32())
                            {
                                chunks.Write(reader.ReadBytes((int)length), 0, (int)length);
                            }

                            bytes = chunks.ToArray();
                        }
                        else
                        {
                            var length = reader.ReadUInt16();
                            if (length == 0xFFFF)
                            {
                                return null;
                            }

                            bytes = reader.ReadBytes(length);
                        }

                        return Encoding.Unicode.GetString(bytes);
                    }

                case 0x63:
                    {
                        reader.ReadBytes(9);
                        var length = reader.ReadInt32();
                        return length < 0 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }

                default:
                    // Only int-family, bit, nvarchar and ntext parameters are read. Others, such
                    // as decimal or datetime, fail with error 8016 here, while SQL Server accepts
                    // them.
                    throw new SqlError(8016, 16, "The stand-in does not support parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        private static void WriteRowSet(TokenWriter reply, QueryResult result)
        {
            var types = result.Names.Select((n, i) =>
            {
                var values = result.Rows.Select(r => r[i]).Where(v => v != null).ToList();
                // Column types are inferred from the values rather than declared. A column whose
                // non-null values are all bool is sent as bit, all int as int, and anything else,
                // including an all-null column, as nvarchar, where SQL Server sends each column's
                // real type.
                return values.Count > 0 && values.All(v => v is bool) ? 'b' : values.Count > 0 && values.All(v => v is int) ? 'i' : 's';
            }).ToList();

            reply.Byte(0x81).UShort((ushort)types.Count);
            for (var i = 0; i < types.Count; i++)
            {
                reply.Int(0).UShort(1);
                switch (types[i])
                {
                    case 'b':
                        reply.Byte(0x68).Byte(1);
                        break;
                    case 'i':
                        reply.Byte(0x26).Byte(4);
                        break;
                    default:
                        reply.Byte(0xE7).UShort(8000).Bytes(Collation);
                        break;
                }

                reply.BVarChar(result.Names[i]);
            }

            foreach (var row in result.Rows)
            {
                reply.Byte(0xD1);
                for (var i = 0; i < types.Count; i++)
                {
                    var value = row[i];
                    if (types[i] == 's')
                    {
                        var text = value == null ? null : Encoding.Unicode.GetBytes(value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        reply.UShort(text == null ? (ushort)0xFFFF : (ushort)text.Length).Bytes(text ?? new byte[0]);
                    }
                    else if (value == null)
                    {
                        reply.Byte(0);
                    }
                    else if (types[i] == 'b')
                    {
                        reply.Byte(1).Byte((bool)value ? (byte)1 : (byte)0);
                    }
                    else
                    {
                        reply.Byte(4).Int((int)value);
                    }
                }
            }
        }

        private static TokenWriter Error(TokenWriter reply, SqlError error)
        {
            // The error's state is fixed at 1, its procedure name is empty and its line number is
            // 1, unlike SQL Server, which reports the real state, procedure and line.
            return reply.Byte(0xAA).Length(w => w.Int(error.Number).Byte(1).Byte(error.Class).UsVarChar(error.Message).BVarChar("SQL Server stand-in").BVarChar(string.Empty).Int(1));
        }

        private static TokenWriter Done(TokenWriter reply, byte token, ushort status, ushort command, long count)
        {
            return reply.Byte(token).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(count));
        }

        private sealed class TokenWriter
        {
            private readonly MemoryStream _buffer = new MemoryStream();

            public TokenWriter Byte(byte value)
            {
                _buffer.WriteByte(value);
                return this;
            }

            public TokenWriter Bytes(byte[] value)
            {
                _buffer.Write(value, 0, value.Length);
                return this;
            }

            public TokenWriter UShort(ushort value)
            {
                return Bytes(BitConverter.GetBytes(value));
            }

            public TokenWriter Int(int value)
            {
                return Bytes(BitConverter.GetBytes(value));
            }

            public TokenWriter BigEndian(ushort value)
            {
                return Byte((byte)(value >> 8)).Byte((byte)value);
            }

            public TokenWriter BVarChar(string value)
            {
                return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
            }

            public TokenWriter UsVarChar(string value)
            {
                return UShort((ushort)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
            }

            public TokenWriter Length(Action<TokenWriter> body)
            {
                var inner = new TokenWriter();
                body(inner);
                var bytes = inner.ToArray();
                return UShort((ushort)bytes.Length).Bytes(bytes);
            }

            public TokenWriter Done(byte token, ushort status)
            {
                return TdsConnection.Done(this, token, status, 0, 0);
            }

            public byte[] ToArray()
            {
                return _buffer.ToArray();
            }
        }
    }
}
