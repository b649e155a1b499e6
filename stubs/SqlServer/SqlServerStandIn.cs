// A stand-in for SQL Server, not a SQL Server. It speaks the part of TDS that Microsoft.Data.SqlClient uses
// for this project (no encryption, any login accepted, SQL batches and sp_executesql) and hands each statement
// to one in-memory SQLite database, after rewriting the few T-SQL forms of the project's statements that
// SQLite does not take.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

/// <summary>
/// Serves SQL Server clients on a loopback port from an in-memory SQLite database.
/// </summary>
internal static class SqlServerStandIn
{
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private static readonly DateTime Epoch = new(1900, 1, 1);

    /// <summary>
    /// Opens the database, runs each script on it and listens on 127.0.0.1:port (0 takes a free port).
    /// </summary>
    internal static TcpListener Start(int port, IEnumerable<string> scripts)
    {
        var db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        db.CreateFunction("DATEPART", (string part, string? date) => date is null ? (long?)null : IsMonth(part) ? Date(date).Month : Date(date).Year);
        db.CreateFunction("DATENAME", (string part, string? date) => date is null ? null : IsMonth(part) ? Date(date).ToString("MMMM", CultureInfo.InvariantCulture) : Date(date).Year.ToString(CultureInfo.InvariantCulture));
        foreach (var script in scripts)
        {
            using var command = new SqliteCommand(Translate(script), db);
            command.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client, db));
            }
        });
        return listener;
    }

    /// <summary>
    /// Answers one client's messages until it closes the connection.
    /// </summary>
    private static void Serve(TcpClient client, SqliteConnection db)
    {
        using var stream = client.GetStream();
        while (Receive(stream) is var (type, data))
        {
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
            {
                // PRELOGIN: VERSION and ENCRYPTION (not supported)
                reply.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
            }
            else if (type == 0x10)
            {
                // LOGIN7, whatever the login: collation ENVCHANGE, LOGINACK, DONE
                reply.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
                reply.Write([0xAD, 22, 0, 1, 0x74, 0, 0, 4]);
                WriteName(reply, "SQLite");
                reply.Write([16, 0, 0, 0]);
                WriteDone(reply, 0, 0, 0);
            }
            else if (type == 0x01)
            {
                var start = BitConverter.ToInt32(data);
                Execute(db, reply, Encoding.Unicode.GetString(data, start, data.Length - start), []);
            }
            else if (type == 0x03)
            {
                var parameters = ReadRpc(data);
                Execute(db, reply, (string)parameters[0].Value!, parameters.Skip(2));
            }
            Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }

    /// <summary>
    /// Reads one message, joining its packets; null when the client has gone.
    /// </summary>
    private static (byte Type, byte[] Data)? Receive(Stream stream)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (header[0], data.ToArray());
    }

    /// <summary>
    /// Sends a reply in packets of 4096 bytes, the last one marked as such.
    /// </summary>
    private static void Send(Stream stream, byte[] reply)
    {
        byte id = 1;
        for (var at = 0; at < reply.Length; at += 4088)
        {
            var n = Math.Min(4088, reply.Length - at);
            stream.Write([0x04, (byte)(at + n == reply.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0]);
            stream.Write(reply, at, n);
        }
    }

    /// <summary>
    /// The parameters of an sp_executesql call: @stmt, @params, then the command's own.
    /// </summary>
    private static List<(string Name, object? Value)> ReadRpc(byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data));
        reader.BaseStream.Position = BitConverter.ToInt32(data) + 6; // ALL_HEADERS, 0xFFFF, ProcID, option flags
        var parameters = new List<(string, object?)>();
        while (reader.BaseStream.Position < data.Length)
        {
            var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            reader.ReadByte(); // status
            var type = reader.ReadByte();
            if (type == 0xE7)
            {
                reader.ReadBytes(7); // max length, collation
                var length = reader.ReadUInt16();
                parameters.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length))));
                continue;
            }
            reader.ReadByte(); // max length
            var value = reader.ReadBytes(reader.ReadByte());
            parameters.Add((name, value.Length == 0 ? null : type switch
            {
                0x6F => Epoch.AddDays(BitConverter.ToInt32(value)).AddMilliseconds(BitConverter.ToUInt32(value, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                0x6D => BitConverter.ToDouble(value),
                _ => value.Length == 4 ? BitConverter.ToInt32(value) : BitConverter.ToInt64(value),
            }));
        }
        return parameters;
    }

    /// <summary>
    /// Runs a statement on SQLite and writes its result sets and DONE, or an ERROR with SQLite's message.
    /// </summary>
    private static void Execute(SqliteConnection db, BinaryWriter reply, string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        lock (db)
        {
            try
            {
                using var command = new SqliteCommand(Translate(sql), db);
                foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0) WriteResult(reply, reader);
                }
                while (reader.NextResult());
                WriteDone(reply, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), 0, Math.Max(reader.RecordsAffected, 0));
            }
            catch (Exception e)
            {
                var message = Encoding.Unicode.GetBytes(e.Message);
                reply.BaseStream.SetLength(0);
                reply.Write((byte)0xAA);
                reply.Write((ushort)(14 + message.Length));
                reply.Write(50000);
                reply.Write([1, 16]); // state, class 16: the statement fails, the connection stays
                reply.Write((ushort)(message.Length / 2));
                reply.Write(message);
                reply.Write([0, 0]); // server and procedure names
                reply.Write(1);
                WriteDone(reply, 0x02, 0, 0);
            }
        }
    }

    /// <summary>
    /// Writes one result set: read first, since its column types come from the declared type (datetime)
    /// or from the values (bigint, float, else nvarchar).
    /// </summary>
    private static void WriteResult(BinaryWriter reply, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        var dates = new bool[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
            for (var i = 0; i < row.Length; i++) dates[i] |= reader.GetDataTypeName(i).Equals("datetime", StringComparison.OrdinalIgnoreCase);
        }
        var types = new byte[reader.FieldCount];
        reply.Write((byte)0x81);
        reply.Write((ushort)types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            var values = rows.Select(row => row[i]).Where(v => v is not DBNull).ToList();
            types[i] = dates[i] ? (byte)0x6F : values.Count == 0 || values.Any(v => v is not (long or double)) ? (byte)0xE7 : values.All(v => v is long) ? (byte)0x26 : (byte)0x6D;
            reply.Write(0); // user type
            reply.Write((ushort)1); // nullable
            reply.Write(types[i]);
            if (types[i] == 0xE7)
            {
                reply.Write((ushort)8000);
                reply.Write(Collation);
            }
            else reply.Write((byte)8);
            WriteName(reply, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            reply.Write((byte)0xD1);
            for (var i = 0; i < types.Length; i++) WriteValue(reply, types[i], row[i]);
        }
        WriteDone(reply, 0x11, 0xC1, rows.Count);
    }

    private static void WriteValue(BinaryWriter reply, byte type, object value)
    {
        if (value is DBNull)
        {
            if (type == 0xE7) reply.Write((ushort)0xFFFF);
            else reply.Write((byte)0);
            return;
        }
        if (type == 0xE7)
        {
            var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            reply.Write((ushort)text.Length);
            reply.Write(text);
            return;
        }
        reply.Write((byte)8);
        if (type == 0x26) reply.Write((long)value);
        else if (type == 0x6D) reply.Write(Convert.ToDouble(value));
        else
        {
            var date = Date(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            reply.Write((date.Date - Epoch).Days);
            reply.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
        }
    }

    private static void WriteName(BinaryWriter reply, string name)
    {
        reply.Write((byte)name.Length);
        reply.Write(Encoding.Unicode.GetBytes(name));
    }

    private static void WriteDone(BinaryWriter reply, ushort status, ushort command, long count)
    {
        reply.Write((byte)0xFD);
        reply.Write(status);
        reply.Write(command);
        reply.Write(count);
    }

    private static DateTime Date(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);

    private static bool IsMonth(string part) => part.Equals("month", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites the T-SQL forms of the project's statements that SQLite does not take, and nothing else:
    /// ISNULL, TOP n in a scalar subquery, DATEPART/DATENAME(month|year, x), + beside a string literal,
    /// and the [name]=expr and name=expr items of a SELECT list.
    /// </summary>
    private static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\(\s*SELECT\s+TOP\s+\d+\s+", "(SELECT ", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\b(DATEPART|DATENAME)\s*\(\s*(month|year)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<='[^']*'\s*)\+|\+(?=\s*'[^']*')", "||");
        if (!sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)) return sql;
        var start = sql.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase) + 6;
        var items = new List<string>();
        var (depth, from, quoted) = (0, start, false);
        for (var i = start; i < sql.Length - 4; i++)
        {
            if (sql[i] == '\'') quoted = !quoted;
            if (quoted) continue;
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')') depth--;
            else if (depth == 0 && sql[i] == ',')
            {
                items.Add(sql[from..i]);
                from = i + 1;
            }
            else if (depth == 0 && char.IsWhiteSpace(sql[i - 1]) && string.Compare(sql, i, "FROM", 0, 4, StringComparison.OrdinalIgnoreCase) == 0 && char.IsWhiteSpace(sql[i + 4]))
            {
                items.Add(sql[from..i]);
                return sql[..start] + string.Join(",", items.Select(item => Regex.Replace(item, @"^\s*(\[[^\]]+\]|\w+)\s*=(.*)$", " $2 AS $1 ", RegexOptions.Singleline))) + sql[i..];
            }
        }
        return sql;
    }
}
