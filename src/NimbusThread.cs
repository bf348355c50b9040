using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace nsWF2Nimbus
{
	public class NimbusThread
	{

		/// <summary>
		/// Longest frame read; a longer one is cut there and the rest comes as the next frame.
		/// </summary>
		public const int MAX_PACKET_SIZE = 16384;	

		public TcpListener	listener;
		public TcpClient	tcpclient;

		public bool bPleaseExit;
		public bool bHasExited;
		
		public class Framer
		{

			/// <summary>
			/// Frames messages
			/// </summary>
			/// <param name="sInput">Input stream</param>
			/// <param name="bDelimiter">Framing character</param>
			/// <returns>Data from the beginning of the input stream</returns>
			public static byte[] NextToken(Stream sInput, byte[] bDelimiter)
			{
				// Returns null only when the stream is already at end before the first byte.
				int iData = sInput.ReadByte();
				
				if (iData == -1)
					return null;

				MemoryStream sMemory = new MemoryStream();

				while (iData != -1)
				{
					sMemory.WriteByte((byte)iData);
					// Copies the whole buffer for every byte read, so cost grows with the square
					// of the frame length.
					byte[] bData = sMemory.ToArray();
					if (EndsWith(bData, bDelimiter))
					{
						int iLen = bData.Length - bDelimiter.Length;
						byte[] bDataOut = new byte[iLen];
						Array.Copy(bData, 0, bDataOut, 0, iLen);
						return bDataOut;
					}
					if (bData.Length >= MAX_PACKET_SIZE)
						break;
					iData = sInput.ReadByte();
				}
				
				// A final frame with no delimiter is returned as is, so data cut off by a
				// disconnect or at MAX_PACKET_SIZE still comes through.
				return sMemory.ToArray();

			}

			private static bool EndsWith(byte[] bValue, byte[] bSuffix)
			{
				if (bValue.Length < bSuffix.Length)
					return false;
				for (int i = 1; i <= bSuffix.Length; i++) 
					if (bValue[bValue.Length - i] != bSuffix[bSuffix.Length - i])                     
						return false;            
				return true;
			}


		}


		public NimbusThread()
		{
		}


		public void Run()
		{
			Encoding encoding = Encoding.GetEncoding("ascii");
			byte[] bNewLine = encoding.GetBytes("\n");
			
			try
			{
				// The listener is created only once and reused each time Run is entered.
				if (listener == null)
				{
					listener = new TcpListener(IPAddress.Any, WF2Nimbus.iNimbusPort);					
					WF2Nimbus.SysLog.Write("Listening for Nimbus connection attempts at port " + WF2Nimbus.iNimbusPort.ToString());
				}
				listener.Start();
			}
			catch(SocketException Ex)
			{
				WF2Nimbus.SysLog.Write("Could not set Nimbus socket in listening mode (" + Ex.Message + ")");
				// If binding fails, the thread idles until asked to exit; the loop below then
				// fails on every pass because the listener never started.
				while (!bPleaseExit)
				{
					Thread.Sleep(100);
				}
			}

			while (!bPleaseExit)
			{
				try
				{
					// Wait for connection

					tcpclient = listener.AcceptTcpClient();
					// Publishing the stream is what lets the main loop start database updates and
					// send alarms.
					WF2Nimbus.netstream = tcpclient.GetStream();
					WF2Nimbus.SysLog.Write("Nimbus {0} connected using TCP", tcpclient.Client.RemoteEndPoint.ToString());

					// Loop until connection lost or we are asked to exit

					while (!bPleaseExit)
					{

						// Frame incomming messages and discard (so Nimbus won't stop server at full buffer)

						string sIn = encoding.GetString(Framer.NextToken(WF2Nimbus.netstream, bNewLine));
						
						// GetString(null) throws before this check, so a disconnect actually
						// leaves through the catch below.
						if (sIn == null)
						{
							break;
						}

						// Reply to ping (discard all other messages)
						
						WF2Nimbus.netstream.WriteByte(bNewLine[0]);
						
						sIn = null;
					}
				}
				catch{} 
				
				// Drops the current client before accepting the next one, so only one client is
				// served at a time.
				CloseConnection();
			}
			CloseConnection();
			WF2Nimbus.SysLog.Write("Closed Nimbus Server listen socket");
			// The main thread waits on this flag after stopping the listener.
			bHasExited = true;
		}


		public void CloseConnection()
		{
			try
			{
				// Also called from the main thread during shutdown, so both threads can close the
				// same objects.
				if ( WF2Nimbus.netstream != null)
				{
					WF2Nimbus.netstream.Close();
					WF2Nimbus.netstream = null;
					WF2Nimbus.SysLog.Write("Nimbus disconnected");
				}

				// Close our tcp client
				if (tcpclient != null) 
				{
					tcpclient.Close();
					tcpclient = null;
				}
			}
			catch (Exception  Ex)
			{
				WF2Nimbus.SysLog.Write("Failed to close sockets (" + Ex.Message + ")");
			}
		}







	}
}
