// Stand-in for SQL Server, for running the program here: it listens on 127.0.0.1, speaks the part of
// TDS that System.Data.SqlClient uses and runs every SQL batch as written on SQLite in memory, with a
// second in-memory database attached as dbo. Start: dotnet run --project stubs/SqlServer -- <port> [script.sql ...]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            new SqliteCommand("ATTACH DATABASE ':memory:' AS dbo", db).ExecuteNonQuery();

            for (int i = 1; i < args.Length; i++)
            {
                new SqliteCommand(File.ReadAllText(args[i]), db).ExecuteNonQuery();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                // One client is served at a time, and the next connection waits until this one
                // closes, whereas SQL Server handles many connections at once.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), db);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        // Answers one message after another until the client closes the connection.
        private static void Serve(NetworkStream stream, SqliteConnection db)
        {
            byte[] header = new byte[8];

            while (stream.ReadAtLeast(header, 8, false) == 8)
            {
                int type = header[0];
                MemoryStream payload = new MemoryStream();

                while (true)
                {
                    byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(data);
                    payload.Write(data);

                    if ((header[1] & 1) == 1)
                    {
                        break;
                    }

                    stream.ReadExactly(header);
                }

                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply);

                if (type == 0x12)
                {
                    // PRELOGIN: VERSION at offset 11, ENCRYPTION at 17 (not supported), end of options.
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                }
                else if (type == 0x10)
                {
                    // Any login gets a LOGINACK without checking user or password, unlike SQL
                    // Server, which rejects wrong credentials.
                    byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                    w.Write((byte)0xAD);
                    w.Write((short)(10 + name.Length));
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                    w.Write(name);
                    w.Write(new byte[] { 16, 0, 0, 0 });
                    WriteDone(w, 0, 0);
                }
                else if (type == 0x01)
                {
                    byte[] batch = payload.ToArray();
                    int headers = BitConverter.ToInt32(batch, 0);
                    RunBatch(w, db, Encoding.Unicode.GetString(batch, headers, batch.Length - headers));
                }

                // Message types other than prelogin, login and SQL batch, such as RPC requests,
                // get an empty reply here, while SQL Server runs them.
                Send(stream, reply.ToArray());
            }
        }

        // Runs the SQL on SQLite and writes its columns and rows, all as NVARCHAR, or its error.
        private static void RunBatch(BinaryWriter w, SqliteConnection db, string sql)
        {
            try
            {
                using (SqliteDataReader rdr = new SqliteCommand(sql, db).ExecuteReader())
                {
                    long count = 0;

                    if (rdr.FieldCount > 0)
                    {
                        w.Write((byte)0x81);
                        w.Write((short)rdr.FieldCount);

                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)rdr.GetName(i).Length });
                            w.Write(Encoding.Unicode.GetBytes(rdr.GetName(i)));
                        }
                    }

                    while (rdr.Read())
                    {
                        w.Write((byte)0xD1);

                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            byte[] value = rdr.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(rdr.GetString(i));
                            w.Write((ushort)(value == null ? 0xFFFF : value.Length));
                            w.Write(value ?? new byte[0]);
                        }

                        count++;
                    }

                    WriteDone(w, 0x10, rdr.FieldCount > 0 ? count : rdr.RecordsAffected);
                }
            }
            catch (SqliteException e)
            {
                w.BaseStream.SetLength(0);
                byte[] message = Encoding.Unicode.GetBytes(e.Message);
                byte[] server = Encoding.Unicode.GetBytes("SqlServer");
                // Every SQLite error is sent as error number 50000 with severity 16, whereas SQL
                // Server reports each error's own number and severity.
                w.Write((byte)0xAA);
                w.Write((short)(14 + message.Length + server.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((short)e.Message.Length);
                w.Write(message);
                w.Write((byte)(server.Length / 2));
                w.Write(server);
                w.Write(new byte[] { 0, 1, 0, 0, 0 });
                WriteDone(w, 2, 0);
            }
        }

        private static void WriteDone(BinaryWriter w, short status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)0);
            w.Write(count);
        }

        // Sends the reply as one message of type 0x04, in packets of at most 4096 bytes.
        private static void Send(NetworkStream stream, byte[] reply)
        {
            int offset = 0;

            do
            {
                int size = Math.Min(4088, reply.Length - offset);
                bool last = offset + size == reply.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
                stream.Write(reply, offset, size);
                offset += size;
            }
            while (offset < reply.Length);
        }
    }
}
