// Stand-in for SQL Server, for T4MVCGen.Core's tests and example; not a database. It listens on
// 127.0.0.1 at the given port and speaks just enough TDS (no TLS) for System.Data.SqlClient to log
// in and run what Utility sends: the INFORMATION_SCHEMA.TABLES and INFORMATION_SCHEMA.COLUMNS
// queries and the catalog procedures sp_pkeys and sp_fkeys. It answers them with rows of the
// logged-in database (Initial Catalog) in the JSON file of databases read at its start, filtered
// by the request's parameters, every result column a nullable NVARCHAR; a catalog field that a
// column leaves out is NULL. Anything else is answered with an error.
// Start: dotnet run --project stubs/SqlServer -- PORT stubs/SqlServer/databases.json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServer
{
    public static class Program
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static JsonElement _databases;

        public static void Main(string[] args)
        {
            _databases = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement;
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                JsonElement database = default;
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // PRELOGIN: version 15.0, encryption not supported.
                            writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            packetSize = BitConverter.ToInt32(message, 8);
                            // The password in the login message is never read, so any user and
                            // password are accepted, unlike SQL Server, which rejects wrong
                            // credentials.
                            database = Login(message, packetSize, writer);
                        }
                        else if (type == 0x01 || type == 0x03)
                        {
                            Execute(type, message, database, writer);
                        }
                        else
                        {
                            // Other message types get no reply, including an attention (cancel)
                            // message, which SQL Server answers with a DONE token.
                            continue;
                        }
                        Send(stream, reply.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] payload, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                byte status = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static JsonElement Login(byte[] message, int packetSize, BinaryWriter writer)
        {
            string name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            JsonElement database;
            if (!_databases.TryGetProperty(name, out database))
            {
                WriteError(writer, 4060, "Cannot open database \"" + name + "\" requested by the login.");
                return database;
            }
            WriteEnvChange(writer, 1, VarChar(name), new byte[] { 0 });
            WriteEnvChange(writer, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            WriteEnvChange(writer, 4, VarChar(packetSize.ToString()), new byte[] { 0 });
            byte[] program = VarChar("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(9 + program.Length));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            writer.Write(program);
            writer.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(writer, 0x0000, 0);
            return database;
        }

        private static void Execute(byte type, byte[] message, JsonElement database, BinaryWriter writer)
        {
            // Both kinds start with ALL_HEADERS, whose first four bytes give its length.
            int offset = BitConverter.ToInt32(message, 0);
            string statement = null;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            if (type == 0x01)
            {
                statement = Encoding.Unicode.GetString(message, offset, message.Length - offset);
            }
            else
            {
                // RPC: a procedure by name, or 0xFFFF and an id (sp_executesql), then option flags.
                int nameLength = BitConverter.ToUInt16(message, offset);
                if (nameLength == 0xFFFF)
                {
                    offset += 6;
                }
                else
                {
                    statement = Encoding.Unicode.GetString(message, offset + 2, nameLength * 2);
                    offset += 4 + nameLength * 2;
                }
                while (offset < message.Length)
                {
                    // Name, status flags, NVARCHAR type info (type, maximum length, collation), value.
                    string name = Encoding.Unicode.GetString(message, offset + 1, message[offset] * 2);
                    offset += 1 + message[offset] * 2 + 1 + 8;
                    int length = BitConverter.ToUInt16(message, offset);
                    string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(message, offset + 2, length);
                    offset += 2 + (length == 0xFFFF ? 0 : length);
                    if (name.Length > 0)
                    {
                        parameters[name] = value;
                    }
                    else if (statement == null)
                    {
                        statement = value;
                    }
                }
            }

            string[] names;
            List<string[]> rows = new List<string[]>();
            JsonElement part;
            if (statement == "sp_pkeys")
            {
                // Only COLUMN_NAME is returned, unlike SQL Server's sp_pkeys, which also returns
                // TABLE_QUALIFIER, TABLE_OWNER, TABLE_NAME, KEY_SEQ and PK_NAME.
                names = new[] { "COLUMN_NAME" };
                if (TryGetTablePart(database, parameters["@table_name"], "primaryKey", out part))
                {
                    rows.AddRange(part.EnumerateArray().Select(column => new[] { column.GetString() }));
                }
            }
            else if (statement == "sp_fkeys")
            {
                // Only these two columns are returned, unlike SQL Server's sp_fkeys, which also
                // names the referenced table and column, KEY_SEQ and the update and delete rules.
                names = new[] { "FK_NAME", "FKCOLUMN_NAME" };
                if (TryGetTablePart(database, parameters["@fktable_name"], "foreignKeys", out part))
                {
                    rows.AddRange(part.EnumerateObject().SelectMany(key =>
                        key.Value.EnumerateArray().Select(column => new[] { key.Name, column.GetString() })));
                }
            }
            else if (statement.Contains("INFORMATION_SCHEMA.TABLES"))
            {
                names = SelectList(statement);
                // The WHERE clause and the bracketed database name are ignored; every table of the
                // logged-in database is listed. SQL Server honours both.
                rows.AddRange(database.EnumerateObject().Select(table => table.Name).Order(StringComparer.Ordinal)
                    .Select(table => names.Select(name => name == "TABLE_NAME" ? table : null).ToArray()));
            }
            else if (statement.Contains("INFORMATION_SCHEMA.COLUMNS"))
            {
                names = SelectList(statement);
                string tableParameter = Regex.Match(statement, @"TABLE_NAME = (@\w+)").Groups[1].Value;
                if (TryGetTablePart(database, parameters[tableParameter], "columns", out part))
                {
                    rows.AddRange(part.EnumerateArray().Select(column => names.Select(name =>
                        column.TryGetProperty(name, out JsonElement field) && field.ValueKind != JsonValueKind.Null
                            ? field.ToString() : null).ToArray()));
                }
            }
            else
            {
                WriteError(writer, 50000, "The SQL Server stand-in does not answer: " + statement);
                return;
            }
            WriteResult(writer, names, rows);
        }

        private static bool TryGetTablePart(JsonElement database, string tableName, string partName, out JsonElement part)
        {
            part = default;
            JsonElement table;
            return database.TryGetProperty(tableName, out table) && table.TryGetProperty(partName, out part);
        }

        // The result's column names: the last word of each item between SELECT and FROM.
        private static string[] SelectList(string statement)
        {
            string list = Regex.Match(statement, @"SELECT\s+(.*?)\s+FROM\s", RegexOptions.Singleline).Groups[1].Value;
            while (Regex.IsMatch(list, @"\([^()]*\)"))
            {
                list = Regex.Replace(list, @"\([^()]*\)", string.Empty);
            }
            return list.Split(',').Select(item => Regex.Match(item, @"(\w+)\s*$").Groups[1].Value).ToArray();
        }

        private static void WriteResult(BinaryWriter writer, string[] names, List<string[]> rows)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)names.Length);
            foreach (string name in names)
            {
                // User type, flags (nullable), NVARCHAR(4000) with its collation, name.
                writer.Write(0);
                writer.Write((ushort)0x0001);
                writer.Write((byte)0xE7);
                writer.Write((ushort)8000);
                writer.Write(Collation);
                writer.Write(VarChar(name));
            }
            foreach (string[] row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (string value in row)
                {
                    byte[] bytes = value == null ? new byte[0] : Encoding.Unicode.GetBytes(value);
                    writer.Write((ushort)(value == null ? 0xFFFF : bytes.Length));
                    writer.Write(bytes);
                }
            }
            WriteDone(writer, 0x0010, rows.Count);
        }

        private static void WriteError(BinaryWriter writer, int number, string text)
        {
            byte[] server = VarChar("stand-in");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(0);
            WriteDone(writer, 0x0002, 0);
        }

        private static void WriteEnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(rowCount);
        }

        // B_VARCHAR: a length in characters, one byte, then UCS-2.
        private static byte[] VarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }
    }
}
