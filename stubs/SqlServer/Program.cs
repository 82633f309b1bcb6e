// *** Stand-in for SQL Server, for trying and testing the generator where no SQL Server can be had.
// *** It is not SQL Server: it speaks the part of TDS that SqlClient uses (PRELOGIN, LOGIN7 with
// *** any SQL login, SQL batches) in clear on the loopback address, and hands each batch to SQLite.
// *** Usage: dotnet run --project stubs/SqlServer -- <sqlite file> [port, 1433 by default]
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public class Program
	{
		const int PacketSize = 4096;
		static string ConnectionString;

		static void Main(string[] Args)
		{
			ConnectionString = new SqliteConnectionStringBuilder { DataSource = Args[0] }.ToString();
			TcpListener loListener = new TcpListener(IPAddress.Loopback, Args.Length > 1 ? int.Parse(Args[1]) : 1433);
			loListener.Start();
			Console.WriteLine("Listening on 127.0.0.1," + ((IPEndPoint) loListener.LocalEndpoint).Port);

			while (true)
			{
				TcpClient loClient = loListener.AcceptTcpClient();
				new Thread(() => Serve(loClient)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// Answers one client's messages until it disconnects.
		/// </summary>
		static void Serve(TcpClient Client)
		{
			using (Client)
			using (SqliteConnection loDb = new SqliteConnection(ConnectionString))
			{
				loDb.Open();
				NetworkStream loStream = Client.GetStream();
				try
				{
					while (true)
					{
						byte lnType;
						byte[] lbData = ReadMessage(loStream, out lnType);
						if (lbData == null)
							return;

						MemoryStream loReply = new MemoryStream();
						BinaryWriter loOut = new BinaryWriter(loReply);
						if (lnType == 0x12)
							PreLogin(loOut);
						else if (lnType == 0x10)
							Login(loOut, lbData);
						else if (lnType == 0x01)
							Batch(loOut, lbData, loDb);
						else
							Done(loOut, 0x0002, 0, 0);
						Send(loStream, loReply.ToArray());
					}
				}
				catch (IOException) { }
			}
		}

		/// <summary>
		/// Reads the packets of one message; returns null when the client has gone.
		/// </summary>
		static byte[] ReadMessage(Stream Input, out byte Type)
		{
			MemoryStream loMessage = new MemoryStream();
			byte[] lbHeader = new byte[8];
			Type = 0;
			do
			{
				if (Input.ReadAtLeast(lbHeader, 8, false) < 8)
					return null;
				Type = lbHeader[0];
				byte[] lbBody = new byte[(lbHeader[2] << 8 | lbHeader[3]) - 8];
				if (Input.ReadAtLeast(lbBody, lbBody.Length, false) < lbBody.Length)
					return null;
				loMessage.Write(lbBody, 0, lbBody.Length);
			} while ((lbHeader[1] & 0x01) == 0);
			return loMessage.ToArray();
		}

		/// <summary>
		/// Sends a reply as tabular result packets of at most PacketSize bytes.
		/// </summary>
		static void Send(Stream Output, byte[] Data)
		{
			int lnOffset = 0;
			byte lnPacket = 1;
			do
			{
				int lnLength = Math.Min(PacketSize - 8, Data.Length - lnOffset);
				bool llLast = lnOffset + lnLength == Data.Length;
				byte[] lbHeader = { 0x04, (byte) (llLast ? 1 : 0), (byte) ((lnLength + 8) >> 8), (byte) (lnLength + 8), 0, 0, lnPacket++, 0 };
				Output.Write(lbHeader, 0, 8);
				Output.Write(Data, lnOffset, lnLength);
				lnOffset += lnLength;
			} while (lnOffset < Data.Length);
		}

		/// <summary>
		/// Options VERSION and ENCRYPTION (2: not supported), so the connection stays in clear.
		/// </summary>
		static void PreLogin(BinaryWriter Out)
		{
			Out.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
		}

		/// <summary>
		/// Any login is accepted; the database named in LOGIN7 is reported back.
		/// </summary>
		static void Login(BinaryWriter Out, byte[] Login7)
		{
			string lcDatabase = Encoding.Unicode.GetString(Login7, BitConverter.ToUInt16(Login7, 68), 2 * BitConverter.ToUInt16(Login7, 70));
			Token(Out, 0xE3, w => { w.Write((byte) 1); VarChar(w, lcDatabase); VarChar(w, "master"); });
			Token(Out, 0xE3, w => { w.Write((byte) 4); VarChar(w, PacketSize.ToString()); VarChar(w, PacketSize.ToString()); });
			Token(Out, 0xAD, w => { w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); VarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
			Done(Out, 0, 0, 0);
		}

		/// <summary>
		/// Runs a SQL batch in SQLite; exec sp_help lists the tables and views.
		/// </summary>
		static void Batch(BinaryWriter Out, byte[] Data, SqliteConnection Db)
		{
			int lnHeaders = BitConverter.ToInt32(Data, 0);
			string lcSql = Encoding.Unicode.GetString(Data, lnHeaders, Data.Length - lnHeaders).Trim();
			if (Regex.IsMatch(lcSql, @"^exec(ute)?\s+sp_help$", RegexOptions.IgnoreCase))
				lcSql = "select name as Name, 'dbo' as Owner, case type when 'table' then 'user table' else type end as Object_type " +
					"from sqlite_master where type in ('table','view') and name not like 'sqlite%' order by name";

			try
			{
				using (SqliteCommand loCommand = new SqliteCommand(lcSql, Db))
				using (SqliteDataReader loReader = loCommand.ExecuteReader())
				{
					if (loReader.FieldCount == 0)
					{
						Done(Out, 0x0010, 0, loReader.RecordsAffected);
						return;
					}

					// *** COLMETADATA: user type, flags (nullable), type info and name of each column
					bool llRow = loReader.Read();
					byte[][] laTypes = new byte[loReader.FieldCount][];
					Out.Write((byte) 0x81);
					Out.Write((ushort) laTypes.Length);
					for (int i = 0; i < laTypes.Length; i++)
					{
						laTypes[i] = SqlType(loReader.GetDataTypeName(i));
						Out.Write(0);
						Out.Write((ushort) 0x0001);
						Out.Write(laTypes[i]);
						VarChar(Out, loReader.GetName(i));
					}

					long lnRows = 0;
					for (; llRow; llRow = loReader.Read(), lnRows++)
					{
						Out.Write((byte) 0xD1);
						for (int i = 0; i < laTypes.Length; i++)
							WriteValue(Out, laTypes[i], loReader.GetValue(i));
					}
					Done(Out, 0x0010, 0xC1, lnRows);
				}
			}
			catch (Exception e)
			{
				// *** Drop what was written and answer with an ERROR token holding the message
				Out.Flush();
				Out.BaseStream.SetLength(0);
				Token(Out, 0xAA, w =>
				{
					w.Write(50000);
					w.Write((byte) 1);
					w.Write((byte) 16);
					w.Write((ushort) e.Message.Length);
					w.Write(Encoding.Unicode.GetBytes(e.Message));
					VarChar(w, "SQL Server stand-in");
					VarChar(w, "");
					w.Write(1);
				});
				Done(Out, 0x0002, 0, 0);
			}
		}

		/// <summary>
		/// TYPE_INFO of the SQL Server type for a SQLite declared type (or, without one, the type
		/// of the value): nullable fixed-length types, decimal(38,4), varbinary and nvarchar.
		/// </summary>
		static byte[] SqlType(string DeclaredType)
		{
			string lcType = DeclaredType.ToLower();
			foreach (Tuple<string, byte[]> loType in Types)
				if (lcType.Contains(loType.Item1))
					return loType.Item2;
			return new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 };
		}

		static readonly Tuple<string, byte[]>[] Types =
		{
			Tuple.Create("bigint", new byte[] { 0x26, 8 }), Tuple.Create("int", new byte[] { 0x26, 4 }),
			Tuple.Create("bit", new byte[] { 0x68, 1 }), Tuple.Create("bool", new byte[] { 0x68, 1 }),
			Tuple.Create("dec", new byte[] { 0x6A, 17, 38, 4 }), Tuple.Create("numeric", new byte[] { 0x6A, 17, 38, 4 }), Tuple.Create("money", new byte[] { 0x6A, 17, 38, 4 }),
			Tuple.Create("float", new byte[] { 0x6D, 8 }), Tuple.Create("real", new byte[] { 0x6D, 8 }), Tuple.Create("double", new byte[] { 0x6D, 8 }),
			Tuple.Create("date", new byte[] { 0x6F, 8 }),
			Tuple.Create("binary", new byte[] { 0xA5, 0x40, 0x1F }), Tuple.Create("image", new byte[] { 0xA5, 0x40, 0x1F }), Tuple.Create("blob", new byte[] { 0xA5, 0x40, 0x1F })
		};

		static void WriteValue(BinaryWriter Out, byte[] Info, object Value)
		{
			// *** varbinary and nvarchar values have a two-byte length, the others a one-byte one
			bool llVarLength = Info[0] == 0xA5 || Info[0] == 0xE7;
			if (Value is DBNull)
			{
				if (llVarLength)
					Out.Write((ushort) 0xFFFF);
				else
					Out.Write((byte) 0);
				return;
			}
			if (!llVarLength)
				Out.Write(Info[1]);

			CultureInfo loInvariant = CultureInfo.InvariantCulture;
			switch (Info[0])
			{
				case 0x26:
					if (Info[1] == 8)
						Out.Write(Convert.ToInt64(Value));
					else
						Out.Write(Convert.ToInt32(Value));
					break;
				case 0x68:
					Out.Write(Convert.ToBoolean(Value));
					break;
				case 0x6A:
					// *** Sign, then the value times 10^4 as a 128-bit integer
					decimal lnValue = decimal.Round(Convert.ToDecimal(Value, loInvariant) * 10000m);
					int[] laBits = decimal.GetBits(decimal.Truncate(Math.Abs(lnValue)));
					Out.Write((byte) (lnValue < 0 ? 0 : 1));
					Out.Write(laBits[0]);
					Out.Write(laBits[1]);
					Out.Write(laBits[2]);
					Out.Write(0);
					break;
				case 0x6D:
					Out.Write(Convert.ToDouble(Value, loInvariant));
					break;
				case 0x6F:
					// *** Days since 1900, then three-hundredths of a second since midnight
					DateTime ldValue = Value is string ? DateTime.Parse((string) Value, loInvariant) : Convert.ToDateTime(Value, loInvariant);
					Out.Write((int) (ldValue.Date - new DateTime(1900, 1, 1)).TotalDays);
					Out.Write((uint) Math.Round(ldValue.TimeOfDay.TotalMilliseconds * 0.3));
					break;
				case 0xA5:
					byte[] lbValue = (byte[]) Value;
					Out.Write((ushort) lbValue.Length);
					Out.Write(lbValue);
					break;
				default:
					byte[] lbText = Encoding.Unicode.GetBytes(Convert.ToString(Value, loInvariant));
					Out.Write((ushort) lbText.Length);
					Out.Write(lbText);
					break;
			}
		}

		/// <summary>
		/// Writes a token with a two-byte length before its body.
		/// </summary>
		static void Token(BinaryWriter Out, byte Type, Action<BinaryWriter> Body)
		{
			MemoryStream loBody = new MemoryStream();
			Body(new BinaryWriter(loBody));
			Out.Write(Type);
			Out.Write((ushort) loBody.Length);
			Out.Write(loBody.ToArray());
		}

		static void VarChar(BinaryWriter Out, string Text)
		{
			Out.Write((byte) Text.Length);
			Out.Write(Encoding.Unicode.GetBytes(Text));
		}

		/// <summary>
		/// DONE: the client counts Rows as records affected unless Command is 0xC1 (a select).
		/// </summary>
		static void Done(BinaryWriter Out, ushort Status, ushort Command, long Rows)
		{
			Out.Write((byte) 0xFD);
			Out.Write(Status);
			Out.Write(Command);
			Out.Write(Rows);
		}
	}
}
