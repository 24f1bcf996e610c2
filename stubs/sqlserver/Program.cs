// Stand-in for SQL Server: the part of TDS that System.Data.SqlClient uses here, on 127.0.0.1,
// over the PostgreSQL database named at login. Usage: sqlserver PORT POSTGRESQL-CONNECTION-STRING
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace sqlserver
{
    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client, args[1])).Start();
            }
        }

        static void serve(TcpClient client, string pg)
        {
            NpgsqlConnection db = null;
            try
            {
                NetworkStream s = client.GetStream();
                byte[] data;
                int type;
                while ((data = read(s, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION at 11, ENCRYPTION at 17 (not supported).
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        // The user and password in LOGIN7 are not checked here, unlike SQL Server,
                        // which rejects wrong credentials; only the database name is read, and
                        // PostgreSQL is reached with the credentials in the connection string
                        // given on the command line.
                        db = login(w, data, pg);
                    }
                    else if (type == 0x01)
                    {
                        // The batch text goes to PostgreSQL unchanged, so T-SQL syntax is not
                        // translated, and only the first result set is returned.
                        query(w, data, db);
                    }
                    // Message types other than PRELOGIN, LOGIN7 and SQL batch, such as RPC, leave
                    // the reply empty, so no packet is sent back, where SQL Server would answer.
                    send(s, reply.ToArray());
                }
            }
            catch (Exception ex)
            {
                // A PostgreSQL error ends the connection; the client reports its own error.
                Console.WriteLine(ex.Message);
            }
            db?.Dispose();
            client.Close();
        }

        // LOGIN7: the database name's offset and length stand at 68 and 70.
        static NpgsqlConnection login(BinaryWriter w, byte[] data, string pg)
        {
            string name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            NpgsqlConnection db = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(pg) { Database = name }.ConnectionString);
            db.Open();
            string program = "sqlserver";
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + name.Length * 2));
            w.Write((byte)1);
            varchar(w, name);
            varchar(w, "");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + program.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            varchar(w, program);
            w.Write(0);
            done(w, 0, 0, 0);
            return db;
        }

        // SQL batch: the text follows the headers block, whose length comes first.
        static void query(BinaryWriter w, byte[] data, NpgsqlConnection db)
        {
            int headers = BitConverter.ToInt32(data, 0);
            using (NpgsqlCommand cmd = new NpgsqlCommand(Encoding.Unicode.GetString(data, headers, data.Length - headers), db))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                w.Write((byte)0x81);
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Each column as a nullable NVARCHAR of 8000 bytes.
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    varchar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        byte[] value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i)));
                        w.Write((ushort)(value == null ? 0xFFFF : value.Length));
                        w.Write(value ?? new byte[0]);
                    }
                }
                done(w, 0x10, 0xC1, rows);
            }
        }

        // Reads one message, packet by packet up to the one marked last; null once the client has gone.
        static byte[] read(Stream s, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] head = new byte[8];
            do
            {
                if (s.ReadAtLeast(head, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                s.ReadExactly(body);
                message.Write(body);
            }
            while ((head[1] & 1) == 0);
            type = head[0];
            return message.ToArray();
        }

        // Sends a reply in packets of at most 4096 bytes, the last one marked.
        static void send(Stream s, byte[] payload)
        {
            byte id = 1;
            for (int at = 0; at < payload.Length; at += 4088)
            {
                int size = Math.Min(4088, payload.Length - at);
                byte last = (byte)(at + size == payload.Length ? 1 : 0);
                s.Write(new byte[] { 4, last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                s.Write(payload, at, size);
            }
        }

        static void varchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void done(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }
    }
}
