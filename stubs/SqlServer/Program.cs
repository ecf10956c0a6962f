// Stand-in for SQL Server: answers the page's SqlClient in TDS on 127.0.0.1:1433 and runs each stored-procedure
// call in PostgreSQL as SELECT * FROM <procedure>(<parameters in the order sent>). Only what MSE_LIB's calls need.
// Usage: SqlServer "<PostgreSQL connection string>"
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

// Each accepted connection is served on its own thread, which joins packets into one message until
// a packet carries the last-packet bit, answers by the message type and sends the reply split into
// packets. Call reads one procedure call's parameters in order, runs it and returns every result
// column as Unicode text whatever its PostgreSQL type, unlike SQL Server, which sends each column
// with its own type.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var codePage1252 = Encoding.GetEncoding(1252);
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
var dataSource = NpgsqlDataSource.Create(args[0]);
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var header = new byte[8];
            var message = new MemoryStream();
            do
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            if (header[0] == 0x12)
                // PRELOGIN: VERSION 15.0.2000, ENCRYPTION not supported
                writer.Write([0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02]);
            else if (header[0] == 0x10)
            {
                // LOGIN7: LOGINACK (TDS 7.4), ENVCHANGE to the collation of code page 1252, DONE
                const string program = "SqlServer stand-in";
                writer.Write((byte)0xAD);
                writer.Write((ushort)(10 + 2 * program.Length));
                writer.Write([0x01, 0x74, 0x00, 0x00, 0x04]);
                WriteName(writer, program);
                writer.Write([0x0F, 0x00, 0x07, 0xD0]);
                writer.Write([0xE3, 0x08, 0x00, 0x07, 0x05, .. collation, 0x00]);
                WriteDone(writer, 0xFD, 0);
            }
            else if (header[0] == 0x03)
                Call(message.ToArray(), writer);
            else
                WriteDone(writer, 0xFD, 0);
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException) { }
}

void Call(byte[] message, BinaryWriter writer)
{
    try
    {
        var reader = new BinaryReader(new MemoryStream(message));
        reader.BaseStream.Position = reader.ReadInt32();
        var procedure = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadUInt16()));
        reader.ReadUInt16();
        var parameters = new List<NpgsqlParameter>();
        while (reader.BaseStream.Position < message.Length)
        {
            // Parameter names are skipped, so values bind by position only, unlike SQL Server,
            // which matches named parameters to the procedure's own parameter names.
            reader.ReadBytes(2 * reader.ReadByte() + 1);
            var type = reader.ReadByte();
            if (type == 0xA7)
            {
                reader.ReadBytes(7);
                int length = reader.ReadUInt16();
                parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Varchar, Value = length == 0xFFFF ? DBNull.Value : codePage1252.GetString(reader.ReadBytes(length)) });
            }
            else if (type == 0x26)
            {
                reader.ReadByte();
                parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Integer, Value = reader.ReadByte() == 0 ? DBNull.Value : reader.ReadInt32() });
            }
            else if (type == 0x6F)
            {
                reader.ReadByte();
                parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Timestamp, Value = reader.ReadByte() == 0 ? DBNull.Value : new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadUInt32() * 10.0 / 3) });
            }
            else
                throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
        using var command = dataSource.CreateCommand($"SELECT * FROM {procedure}({string.Join(", ", parameters.Select((_, i) => "$" + (i + 1)))})");
        command.Parameters.AddRange(parameters.ToArray());
        using var rows = command.ExecuteReader();
        writer.Write((byte)0x81);
        writer.Write((ushort)rows.FieldCount);
        for (int i = 0; i < rows.FieldCount; i++)
        {
            writer.Write(0);
            writer.Write((ushort)0x0001);
            writer.Write([0xE7, 0x40, 0x1F, .. collation]);
            WriteName(writer, rows.GetName(i));
        }
        while (rows.Read())
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < rows.FieldCount; i++)
            {
                var value = rows.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(rows.GetValue(i).ToString()!);
                writer.Write((ushort)(value == null ? 0xFFFF : value.Length));
                writer.Write(value ?? []);
            }
        }
        WriteDone(writer, 0xFE, 0);
    }
    catch (Exception e)
    {
        // ERROR (number 50000, state 1, class 16), then DONEPROC with the error bit
        writer.BaseStream.SetLength(0);
        writer.Write((byte)0xAA);
        writer.Write((ushort)(14 + 2 * e.Message.Length));
        writer.Write(50000);
        writer.Write([0x01, 0x10]);
        writer.Write((ushort)e.Message.Length);
        writer.Write(Encoding.Unicode.GetBytes(e.Message));
        writer.Write([0x00, 0x00]);
        writer.Write(0);
        WriteDone(writer, 0xFE, 0x02);
    }
}

void WriteName(BinaryWriter writer, string name)
{
    writer.Write((byte)name.Length);
    writer.Write(Encoding.Unicode.GetBytes(name));
}

void WriteDone(BinaryWriter writer, byte token, ushort status)
{
    writer.Write(token);
    writer.Write(status);
    writer.Write((ushort)0);
    writer.Write(0L);
}

void Send(Stream stream, byte[] reply)
{
    const int size = 4096 - 8;
    for (int offset = 0, id = 1; offset == 0 || offset < reply.Length; offset += size, id++)
    {
        int length = Math.Min(size, reply.Length - offset);
        bool last = offset + length >= reply.Length;
        stream.Write([0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0x00, 0x00, (byte)id, 0x00]);
        stream.Write(reply, offset, length);
    }
}
