// SQL Server stand-in, not SQL Server: lets Common.HBSDataBase run under Mono on Linux.
// It speaks as much TDS 7.4 as Mono's System.Data.SqlClient needs for the project's calls:
// pre-login without encryption, LOGIN7 (the Windows sign-in blob is taken unchecked; the initial
// catalog picks the database), MARS, SQL batches and sp_executesql with nvarchar and int
// parameters, rows with column names, done counts and error messages.
// Each database is one SQLite file, <folder>/<name>.db, run through Mono.Data.Sqlite; the only
// T-SQL translated is what HBSDataBase sends and SQLite does not speak: a leading "use [name]",
// "@p + '...'" and sys.tables.
// Usage: mono SqlServer.exe <folder> [port]   (port 1433 on 127.0.0.1 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", port, folder);
            while (true)
            {
                Connection connection = new Connection(listener.AcceptTcpClient(), folder);
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: plain TDS until the login is answered, then SMP frames when the
    /// client asked for MARS.
    /// </summary>
    class Connection
    {
        /// <summary>
        /// Replies are cut into packets of this size whatever size the client's LOGIN7 asks for,
        /// and the login reply announces no packet size, whereas SQL Server agrees the size at
        /// login and reports it in an ENVCHANGE token.
        /// </summary>
        const int PacketSize = 4096;
        static readonly Regex UseStatement = new Regex(@"^\s*use\s+(?:\[((?:[^\]]|\]\])+)\]|(\w+))\s*;?", RegexOptions.IgnoreCase);

        readonly TcpClient client;
        readonly Stream stream;
        readonly string folder;
        string loginDatabase;
        string database;
        bool mars;
        byte packetId;
        readonly Dictionary<ushort, Session> sessions = new Dictionary<ushort, Session>();

        /// <summary>A MARS session: the request being put together and the sequence numbers.</summary>
        class Session
        {
            public ushort id;
            public MemoryStream request = new MemoryStream();
            public bool reset;
            public uint seq;
            public uint clientSeq;
        }

        public Connection(TcpClient client, string folder)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                bool reset;
                byte[] message = ReadMessage(out type, out reset);
                mars = PreLoginMars(message);
                Reply(null, 0x04, PreLoginReply());
                message = ReadMessage(out type, out reset);
                if (!Login(message))
                    return;
                while (true)
                {
                    if (mars)
                    {
                        ReadFrame();
                    }
                    else
                    {
                        message = ReadMessage(out type, out reset);
                        Handle(null, type, reset, message);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.WriteLine("connection failed: " + e);
            }
            finally
            {
                client.Close();
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = stream.Read(buffer, done, count - done);
                if (n == 0)
                    throw new IOException("closed");
                done += n;
            }
            return buffer;
        }

        /// <summary>Reads plain TDS packets up to the one marked last.</summary>
        byte[] ReadMessage(out byte type, out bool reset)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            reset = false;
            do
            {
                header = ReadExactly(8);
                reset |= (header[1] & 0x18) != 0;
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>Reads one SMP frame; a DATA frame carries one TDS packet of a session's request.</summary>
        void ReadFrame()
        {
            byte[] header = ReadExactly(16);
            byte flags = header[1];
            ushort id = BitConverter.ToUInt16(header, 2);
            byte[] body = ReadExactly((int)BitConverter.ToUInt32(header, 4) - 16);
            Session session;
            if ((flags & 0x01) != 0)
                sessions[id] = new Session { id = id };
            if ((flags & 0x04) != 0)
                sessions.Remove(id);
            if ((flags & 0x08) == 0 || !sessions.TryGetValue(id, out session))
                return;

            session.clientSeq = BitConverter.ToUInt32(header, 8);
            WriteFrame(session, 0x02, new byte[0]);
            session.reset |= (body[1] & 0x18) != 0;
            session.request.Write(body, 8, body.Length - 8);
            if ((body[1] & 0x01) != 0)
            {
                byte[] message = session.request.ToArray();
                bool reset = session.reset;
                session.request = new MemoryStream();
                session.reset = false;
                Handle(session, body[0], reset, message);
            }
        }

        void WriteFrame(Session session, byte flags, byte[] packet)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter w = new BinaryWriter(frame);
            w.Write((byte)0x53);
            w.Write(flags);
            w.Write(session.id);
            w.Write((uint)(16 + packet.Length));
            w.Write(flags == 0x08 ? ++session.seq : session.seq);
            w.Write(session.clientSeq + 4);
            w.Write(packet);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        /// <summary>Sends a reply as TDS packets of at most PacketSize bytes, framed for the session under MARS.</summary>
        void Reply(Session session, byte type, byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = ++packetId;
                Array.Copy(data, offset, packet, 8, length);
                if (session != null)
                    WriteFrame(session, 0x08, packet);
                else
                    stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }

        static bool PreLoginMars(byte[] message)
        {
            for (int i = 0; message[i] != 0xFF; i += 5)
            {
                if (message[i] == 0x04)
                    return message[(message[i + 1] << 8) | message[i + 2]] == 0x01;
            }
            return false;
        }

        byte[] PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { (byte)(mars ? 1 : 0) } };
            MemoryStream reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options)
                reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        /// <summary>Answers LOGIN7: the initial catalog must be a database in the folder.</summary>
        bool Login(byte[] message)
        {
            database = loginDatabase = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            if (loginDatabase.Length == 0)
                database = loginDatabase = "master";
            Tokens reply = new Tokens();
            bool exists = File.Exists(DatabasePath(database));
            if (exists)
            {
                reply.DatabaseChange(database, "master");
                reply.LoginAck();
                reply.CollationChange();
                reply.Done(0, 0);
            }
            else
            {
                reply.Message(0xAA, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                reply.Done(0x02, 0);
            }
            Reply(null, 0x04, reply.ToArray());
            return exists;
        }

        string DatabasePath(string name)
        {
            return Path.Combine(folder, name + ".db");
        }

        void Handle(Session session, byte type, bool reset, byte[] message)
        {
            if (reset)
                database = loginDatabase;
            Tokens reply = new Tokens();
            try
            {
                if (type == 0x06)
                {
                    reply.Done(0x20, 0);
                }
                else
                {
                    int start = (int)BitConverter.ToUInt32(message, 0);
                    if (type == 0x01)
                        Execute(reply, Encoding.Unicode.GetString(message, start, message.Length - start), new Dictionary<string, object>());
                    else if (type == 0x03)
                        ExecuteRpc(reply, message, start);
                    else
                        throw new NotSupportedException("TDS message type 0x" + type.ToString("X2"));
                }
            }
            catch (Exception e)
            {
                // Every failure, a SQLite error included, comes back as error 50000 at severity 16
                // with the exception's text, whereas SQL Server reports each error under its own
                // number and severity.
                reply.Message(0xAA, 50000, 16, e.Message);
                reply.Done(0x02, 0);
            }
            Reply(session, 0x04, reply.ToArray());
        }

        /// <summary>Runs sp_executesql: the statement, its declaration, then the named values.</summary>
        void ExecuteRpc(Tokens reply, byte[] message, int p)
        {
            ushort procedure = BitConverter.ToUInt16(message, p + 2);
            if (BitConverter.ToUInt16(message, p) != 0xFFFF || procedure != 10)
                throw new NotSupportedException("only sp_executesql is served");
            p += 6;
            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (p < message.Length && message[p] != 0x80 && message[p] != 0xFF)
            {
                string name = Encoding.Unicode.GetString(message, p + 1, message[p] * 2);
                p += 1 + message[p] * 2 + 1;
                object value = ReadValue(message, ref p);
                values.Add(value);
                if (values.Count > 2)
                    parameters[name] = value;
            }
            Execute(reply, (string)values[0], parameters);
        }

        static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0x26)
            {
                int length = m[p + 1];
                p += 2 + length;
                return length == 0 ? null : length == 8 ? BitConverter.ToInt64(m, p - 8) : (object)BitConverter.ToInt32(m, p - 4);
            }
            if (type != 0xE7)
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            ushort maxLength = BitConverter.ToUInt16(m, p);
            p += 7;
            if (maxLength != 0xFFFF)
            {
                ushort length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF)
                    return null;
                p += length;
                return Encoding.Unicode.GetString(m, p - length, length);
            }
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue)
                return null;
            MemoryStream text = new MemoryStream();
            for (int chunk; (chunk = (int)BitConverter.ToUInt32(m, p)) != 0; p += chunk)
            {
                p += 4;
                text.Write(m, p, chunk);
            }
            p += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>Runs a batch on the current database's SQLite file and writes its results.</summary>
        void Execute(Tokens reply, string sql, Dictionary<string, object> parameters)
        {
            Console.WriteLine("[{0}] {1}", database, sql.Trim());
            Match use = UseStatement.Match(sql);
            if (use.Success)
            {
                string name = use.Groups[1].Success ? use.Groups[1].Value.Replace("]]", "]") : use.Groups[2].Value;
                if (!File.Exists(DatabasePath(name)))
                {
                    reply.Message(0xAA, 911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
                    reply.Done(0x02, 0);
                    return;
                }
                reply.DatabaseChange(name, database);
                reply.Message(0xAB, 5701, 0, string.Format("Changed database context to '{0}'.", name));
                database = name;
                sql = sql.Substring(use.Length);
            }
            sql = Regex.Replace(sql, @"\bsys\.tables\b", "(select name from sqlite_master where type = 'table')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(@\w+)\s*\+\s*'", "$1 || '");
            int affected = -1;
            if (sql.Trim().Length > 0)
            {
                using (SqliteConnection db = new SqliteConnection("Data Source=" + DatabasePath(database)))
                {
                    db.Open();
                    SqliteCommand command = db.CreateCommand();
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                reply.Results(reader);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            // One DONE closes the whole batch with the reader's total affected count, whereas SQL
            // Server sends a DONE for each statement in the batch.
            reply.Done(affected > 0 ? 0x10 : 0, affected > 0 ? affected : 0);
        }
    }

    /// <summary>Writes TDS reply tokens (little-endian unless a field says otherwise).</summary>
    class Tokens
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter w;

        public Tokens()
        {
            w = new BinaryWriter(data, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return data.ToArray();
        }

        static void Text(BinaryWriter to, string text)
        {
            to.Write((byte)text.Length);
            to.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Writes a token whose body is preceded by its u16 length.</summary>
        void Sized(byte token, Action<BinaryWriter> body)
        {
            MemoryStream part = new MemoryStream();
            body(new BinaryWriter(part));
            w.Write(token);
            w.Write((ushort)part.Length);
            w.Write(part.ToArray());
        }

        public void DatabaseChange(string name, string old)
        {
            Sized(0xE3, b => { b.Write((byte)1); Text(b, name); Text(b, old); });
        }

        public void CollationChange()
        {
            Sized(0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
        }

        public void LoginAck()
        {
            Sized(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); Text(b, "SQL Server stand-in"); b.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
        }

        /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
        public void Message(byte token, int number, byte severity, string message)
        {
            Sized(token, b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                // The server name is always localhost, the procedure name always empty and the
                // line number always 1, whereas SQL Server gives its own name and the procedure
                // and line the message came from.
                Text(b, "localhost");
                Text(b, "");
                b.Write(1);
            });
        }

        public void Done(int status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        /// <summary>COLMETADATA, the rows and a DONE with their count. Whole-number columns go
        /// as int (bigint past its range), other numbers as float, everything else as nvarchar.</summary>
        public void Results(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Column types come from the values fetched, not from the declared types that SQL
            // Server sends: a column holding only NULLs goes as nvarchar, and a column mixing
            // numbers with text goes as nvarchar.
            byte[] sizes = new byte[count];
            for (int c = 0; c < count; c++)
            {
                foreach (object[] row in rows)
                {
                    byte kind = Kind(row[c]);
                    if (kind != 0 && sizes[c] != kind)
                        sizes[c] = sizes[c] == 0 ? kind : (sizes[c] | kind) == 12 ? (byte)8 : (byte)0xE7;
                }
            }
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (sizes[c] == 4 || sizes[c] == 8)
                    w.Write(new byte[] { 0x26, sizes[c] });
                else if (sizes[c] == 0x6D)
                    w.Write(new byte[] { 0x6D, 8 });
                else
                {
                    sizes[c] = 0xE7;
                    w.Write(sizes[c]);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                Text(w, reader.GetName(c));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < count; c++)
                {
                    object v = row[c];
                    if (sizes[c] == 0xE7)
                    {
                        byte[] text = v is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        if (text != null)
                            w.Write(text);
                    }
                    else if (v is DBNull)
                        w.Write((byte)0);
                    else if (sizes[c] == 0x6D)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(v));
                    }
                    else
                    {
                        w.Write(sizes[c]);
                        if (sizes[c] == 4)
                            w.Write(Convert.ToInt32(v));
                        else
                            w.Write(Convert.ToInt64(v));
                    }
                }
            }
            Done(0x11, rows.Count);
        }

        /// <summary>4 or 8 for a whole number (int or bigint), 0x6D for float, 0xE7 for nvarchar, 0 for NULL.</summary>
        static byte Kind(object v)
        {
            if (v is DBNull)
                return 0;
            if (v is int || v is short || v is byte)
                return 4;
            if (v is long)
                return (long)v >= int.MinValue && (long)v <= int.MaxValue ? (byte)4 : (byte)8;
            return v is double || v is float ? (byte)0x6D : (byte)0xE7;
        }
    }
}
