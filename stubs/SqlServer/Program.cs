// A stand-in for SQL Server, for running the page here: it listens on 127.0.0.1:1433 and speaks
// just the part of SQL Server's wire protocol (TDS 7.4) that SqlClient under Mono uses for the
// page (PRELOGIN, LOGIN7 and RPC), and runs each RPC call as a call of the PostgreSQL function of
// the same name, whose rows go back as one result set of NVARCHAR columns. It takes any login.
// Argument: the PostgreSQL connection string.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServer
{
	public static class Program
	{
		// LCID 0x0409 (code page 1252), the collation that the login hands to the client
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		static NpgsqlDataSource dataSource;

		public static void Main(string[] args)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			dataSource = NpgsqlDataSource.Create(args[0]);
			TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client));
			}
		}

		static void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					int packetSize = 4096;
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						MemoryStream answer = new MemoryStream();
						BinaryWriter w = new BinaryWriter(answer, Encoding.Unicode);
						if (type == 0x12)
							// PRELOGIN: VERSION and ENCRYPTION (not supported), then the versions and the 0x02
							w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
						else if (type == 0x10)
						{
							packetSize = BitConverter.ToInt32(message, 12);
							w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
							string program = "SqlServer";
							w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * program.Length)); w.Write((byte)1);
							w.Write(new byte[] { message[7], message[6], message[5], message[4] });
							w.Write((byte)program.Length); w.Write(program.ToCharArray()); w.Write(new byte[] { 16, 0, 0, 0 });
							WriteDone(w, 0xFD, 0, 0, 0);
						}
						else if (type == 0x03)
							Call(message, w);
						else
							throw new InvalidDataException("message type " + type + " is not served");
						WriteMessage(stream, answer.ToArray(), packetSize);
					}
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
		}

		// Reads one message, which may span packets; null at the end of the stream.
		static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (stream.ReadAtLeast(header, 8, false) < 8)
					return null;
				type = header[0];
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(payload);
				message.Write(payload);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		// Sends an answer (type 0x04) in packets no larger than the client's packet size.
		static void WriteMessage(Stream stream, byte[] data, int packetSize)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(data.Length - offset, packetSize - 8);
				bool last = offset + length == data.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
				stream.Write(data, offset, length);
				offset += length;
			} while (offset < data.Length);
		}

		static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
		{
			w.Write(token); w.Write(status); w.Write(command); w.Write(rows);
		}

		// RPC: the procedure's name, then its parameters; those sent as default are left to the
		// function's own defaults.
		static void Call(byte[] message, BinaryWriter w)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.BaseStream.Position = r.ReadUInt32();
			string procedure = new string(r.ReadChars(r.ReadUInt16())).Replace("[", "").Replace("]", "");
			r.ReadUInt16();
			List<string> arguments = new List<string>();
			NpgsqlCommand command = dataSource.CreateCommand();
			while (r.BaseStream.Position < message.Length)
			{
				string name = new string(r.ReadChars(r.ReadByte())).TrimStart('@');
				byte status = r.ReadByte();
				object value = ReadValue(r);
				if ((status & 0x02) != 0)
					continue;
				command.Parameters.Add(new NpgsqlParameter { Value = value });
				arguments.Add(name + " => $" + command.Parameters.Count);
			}
			command.CommandText = "SELECT * FROM " + procedure + "(" + string.Join(", ", arguments) + ")";
			long rows = 0;
			using (command)
			using (NpgsqlDataReader reader = command.ExecuteReader())
			{
				w.Write((byte)0x81); w.Write((ushort)reader.FieldCount);
				for (int i = 0; i < reader.FieldCount; i++)
				{
					w.Write(0); w.Write((ushort)0x0001); w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation);
					w.Write((byte)reader.GetName(i).Length); w.Write(reader.GetName(i).ToCharArray());
				}
				for (; reader.Read(); rows++)
				{
					w.Write((byte)0xD1);
					for (int i = 0; i < reader.FieldCount; i++)
					{
						if (reader.IsDBNull(i))
							w.Write((ushort)0xFFFF);
						else
						{
							byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i)));
							w.Write((ushort)text.Length); w.Write(text);
						}
					}
				}
			}
			w.Write((byte)0x79); w.Write(0);
			WriteDone(w, 0xFE, 0x0010, 0xE0, rows);
		}

		// The parameter types that the page sends: INTN and BIGVARCHAR (code page 1252).
		static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			if (type == 0x26)
			{
				r.ReadByte();
				int length = r.ReadByte();
				if (length == 0)
					return DBNull.Value;
				byte[] value = new byte[8];
				r.Read(value, 0, length);
				return length == 8 ? (object)BitConverter.ToInt64(value) : BitConverter.ToInt32(value);
			}
			if (type == 0xA7)
			{
				r.ReadUInt16();
				r.ReadBytes(5);
				int length = r.ReadUInt16();
				return length == 0xFFFF ? DBNull.Value : Encoding.GetEncoding(1252).GetString(r.ReadBytes(length));
			}
			throw new InvalidDataException("parameter type " + type + " is not served");
		}
	}
}
