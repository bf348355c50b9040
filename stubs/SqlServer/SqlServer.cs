// Stand-in for SQL Server and the SCADA database that the service reads (README): listens on
// 127.0.0.1 at the port given first on the command line and answers as much TDS 7.4 as
// SqlClient uses; each SQL batch runs unchanged on the SQLite database file given second, which
// gets the tables of schema.sql at start.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace nsWF2Nimbus.Stubs
{
	/// <summary>
	/// Any other message type ends the connection with no reply, so a parameterised SqlCommand,
	/// which SqlClient sends as an RPC request, fails here, while SQL Server runs it.
	/// </summary>
	public class SqlServer
	{
		// Latin1_General_CI_AS
		private static readonly byte[] bCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private const int PACKET_SIZE = 4096;
		private static string sDatabase;

		static void Main(string[] args)
		{
			int iPort = int.Parse(args[0]);
			sDatabase = args[1];
			using (SqliteConnection sqlite = Open())
			using (SqliteCommand sqlCommand = new SqliteCommand(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "schema.sql"), sqlite))
			{
				sqlCommand.ExecuteNonQuery();
			}

			TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", iPort, sDatabase);
			while (true)
			{
				TcpClient tcpclient = listener.AcceptTcpClient();
				new Thread(() => Serve(tcpclient)).Start();
			}
		}

		private static SqliteConnection Open()
		{
			SqliteConnection sqlite = new SqliteConnection("Data Source=" + sDatabase + ";Version=3");
			sqlite.Open();
			return sqlite;
		}

		private static void Serve(TcpClient tcpclient)
		{
			try
			{
				using (tcpclient)
				using (SqliteConnection sqlite = Open())
				{
					NetworkStream netstream = tcpclient.GetStream();
					byte bType;
					byte[] bMessage;
					while ((bMessage = ReadMessage(netstream, out bType)) != null)
					{
						MemoryStream sReply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(sReply);
						if (bType == 0x12)
							PreLogin(w);
						else if (bType == 0x10)
							Login(w);
						else if (bType == 0x01)
							Batch(w, sReply, sqlite, bMessage);
						else
							return;
						Send(netstream, sReply.ToArray());
					}
				}
			}
			catch (IOException)
			{
			}
		}

		// One message of one or more packets, up to the packet whose status has end of message
		private static byte[] ReadMessage(Stream sInput, out byte bType)
		{
			MemoryStream sMessage = new MemoryStream();
			byte[] bHeader = new byte[8];
			bType = 0;
			do
			{
				if (!ReadFully(sInput, bHeader, 8))
					return null;
				bType = bHeader[0];
				byte[] bData = new byte[((bHeader[2] << 8) | bHeader[3]) - 8];
				if (!ReadFully(sInput, bData, bData.Length))
					return null;
				sMessage.Write(bData, 0, bData.Length);
			}
			while ((bHeader[1] & 0x01) == 0);
			return sMessage.ToArray();
		}

		private static bool ReadFully(Stream sInput, byte[] bData, int iLen)
		{
			int iRead, iOffset = 0;
			while (iOffset < iLen)
			{
				if ((iRead = sInput.Read(bData, iOffset, iLen - iOffset)) <= 0)
					return false;
				iOffset += iRead;
			}
			return true;
		}

		private static void Send(Stream sOutput, byte[] bData)
		{
			int iOffset = 0;
			byte bPacket = 1;
			do
			{
				int iLen = Math.Min(bData.Length - iOffset, PACKET_SIZE - 8);
				byte bStatus = (byte)(iOffset + iLen == bData.Length ? 0x01 : 0x00);
				byte[] bHeader = { 0x04, bStatus, (byte)((iLen + 8) >> 8), (byte)(iLen + 8), 0, 0, bPacket++, 0 };
				sOutput.Write(bHeader, 0, 8);
				sOutput.Write(bData, iOffset, iLen);
				iOffset += iLen;
			}
			while (iOffset < bData.Length);
		}

		// Options VERSION, ENCRYPTION (not supported) and MARS (off), offsets and lengths big-endian
		private static void PreLogin(BinaryWriter w)
		{
			w.Write(new byte[] { 0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x04, 0, 23, 0, 1, 0xFF });
			w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 });
			w.Write((byte)0x02);
			w.Write((byte)0x00);
		}

		// Any login is accepted
		private static void Login(BinaryWriter w)
		{
			string sProgram = "SqlServer stand-in";
			// The login's user, password and database are never read, and the packet size is fixed
			// at 4096 whatever the client asks for, while SQL Server checks the credentials and
			// negotiates the size.
			w.Write((byte)0xAD);
			w.Write((ushort)(10 + 2 * sProgram.Length));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			WriteBVarChar(w, sProgram);
			w.Write(new byte[] { 15, 0, 0, 0 });

			string sSize = PACKET_SIZE.ToString();
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + 4 * sSize.Length));
			w.Write((byte)4);
			WriteBVarChar(w, sSize);
			WriteBVarChar(w, sSize);

			w.Write((byte)0xE3);
			w.Write((ushort)(3 + bCollation.Length));
			w.Write((byte)7);
			w.Write((byte)bCollation.Length);
			w.Write(bCollation);
			w.Write((byte)0);
			WriteDone(w, 0, 0);
		}

		// Every column goes back as NVARCHAR; a SQLite error as an ERROR token
		private static void Batch(BinaryWriter w, MemoryStream sReply, SqliteConnection sqlite, byte[] bMessage)
		{
			int iHeaders = BitConverter.ToInt32(bMessage, 0);
			string sQuery = Encoding.Unicode.GetString(bMessage, iHeaders, bMessage.Length - iHeaders);
			try
			{
				using (SqliteCommand sqlCommand = new SqliteCommand(sQuery, sqlite))
				using (SqliteDataReader sqlDataReader = sqlCommand.ExecuteReader())
				{
					long lRows = 0;
					if (sqlDataReader.FieldCount > 0)
					{
						w.Write((byte)0x81);
						w.Write((ushort)sqlDataReader.FieldCount);
						for (int i = 0; i < sqlDataReader.FieldCount; i++)
						{
							w.Write(0u);
							w.Write((ushort)1);
							w.Write((byte)0xE7);
							w.Write((ushort)8000);
							w.Write(bCollation);
							WriteBVarChar(w, sqlDataReader.GetName(i));
						}
						while (sqlDataReader.Read())
						{
							w.Write((byte)0xD1);
							for (int i = 0; i < sqlDataReader.FieldCount; i++)
							{
								if (sqlDataReader.IsDBNull(i))
								{
									w.Write((ushort)0xFFFF);
									continue;
								}
								byte[] bValue = Encoding.Unicode.GetBytes(Convert.ToString(sqlDataReader.GetValue(i), CultureInfo.InvariantCulture));
								w.Write((ushort)bValue.Length);
								w.Write(bValue);
							}
							lRows++;
						}
					}
					else
					{
						lRows = sqlDataReader.RecordsAffected;
					}
					WriteDone(w, 0x10, lRows);
				}
			}
			catch (Exception Ex)
			{
				sReply.SetLength(0);
				byte[] bText = Encoding.Unicode.GetBytes(Ex.Message);
				w.Write((byte)0xAA);
				w.Write((ushort)(14 + bText.Length));
				// Every SQLite error goes out with number 50000, state 1 and class 16, while SQL
				// Server gives each error its own number and severity.
				w.Write(50000);
				w.Write((byte)1);
				w.Write((byte)16);
				w.Write((ushort)(bText.Length / 2));
				w.Write(bText);
				w.Write((byte)0);
				w.Write((byte)0);
				w.Write(1);
				WriteDone(w, 0x02, 0);
			}
		}

		private static void WriteBVarChar(BinaryWriter w, string sText)
		{
			w.Write((byte)sText.Length);
			w.Write(Encoding.Unicode.GetBytes(sText));
		}

		private static void WriteDone(BinaryWriter w, ushort iStatus, long lRows)
		{
			w.Write((byte)0xFD);
			w.Write(iStatus);
			w.Write((ushort)0);
			w.Write(lRows);
		}
	}
}
