/*
 * Polls a WebFactory SQL database for open alarms and forwards each alarm's appearance,
 * acknowledgement and disappearance to Nimbus by one of four export methods chosen in the INI
 * file. Run, started on its own thread by WF2NimbusService, reads the settings, starts the
 * NimbusThread listener for the TCP method, then calls UpdateFromDatabase every scan interval
 * until bIsRunning is cleared. UpdateFromDatabase keeps the static AlarmObjects list in step with
 * the query result and calls AppendNewAlarmEvent for each change, which formats the message and
 * sends it over TCP, to a file or through a Nimbus DLL. Shutdown is a handshake: the service
 * clears bIsRunning and waits for Run to set bRunHasExit.
 */
using System;

using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Data.SqlClient;

using System.Collections;
using System.ServiceProcess;

using System.Net.Sockets;


namespace nsWF2Nimbus
{
	/// <summary>
	/// WF2Nimbus, service that will export alarm states from WebFactory to Nimbus
	/// </summary>
	public class WF2Nimbus
	{
		/// <summary>
		/// Stop handshake with WF2NimbusService: it clears bIsRunning and polls until Run sets
		/// bRunHasExit at its very end.
		/// </summary>
		public static bool bRunHasExit		= false;
		public static bool bIsRunning		= false;

		/// <summary>
		/// Set by the /console argument or when the service cannot be found; when true, Run skips
		/// AppEventLog, which is only created in OnStart.
		/// </summary>
		public static bool bRunAsConsoleApp = false;
		public static SysLogClass SysLog = new SysLogClass();
		/// <summary>
		/// These two flags make each kind of database failure logged once: set on the first failure
		/// and cleared on the next success, so a database that stays down does not add a log line
		/// every scan.
		/// </summary>
		public static bool bSQLUpdateIsInErrorCondition = false;
		public static bool bSQLConnectionIsInErrorCondition = false;

		/// <summary>
		/// Directory of the running module, ending in a path separator; set at the start of Run and
		/// used by SysLogClass for its Logfiles folder.
		/// </summary>
		public static string		sRunPath = "";
		public static string		sIniFile = "";


		/// <summary>
		/// Alarms seen in the last scan, each an AlarmObject matched by Fields[0]; it is read and
		/// changed in UpdateFromDatabase.
		/// </summary>
		public static ArrayList		AlarmObjects = new ArrayList();

		public static EventLog AppEventLog;

		

		public static int iNimbusPort			= 0;
		public static int iExportMethod			= 0;
		public static int iSQLScanRate			= 5000;
		public static int iSQLCommandTimeout	= 15000;
		private static NimbusThread nimbusthread = null;
		/// <summary>
		/// Set and cleared by NimbusThread as Nimbus connects and disconnects; for the TCP method
		/// Run only reads the database while this is non-null, and AppendNewAlarmEvent writes
		/// events to it.
		/// </summary>
		public static NetworkStream netstream = null;
		public static string sSQLCommand		= "";
		public static string sSQLConnectionString = "";
		public static string sGenericFile		= "";
		/// <summary>
		/// Column names read into AlarmObject.Fields, in this order: tag, group, type, URL, description,
		/// priority.
		/// </summary>
		public static string[] sField			= new string[6];

		[DllImport("KERNEL32.DLL", EntryPoint="GetPrivateProfileStringW", SetLastError=true, 
		  CharSet=CharSet.Unicode, ExactSpelling=true, 
		  CallingConvention=CallingConvention.StdCall)]
		private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, 
			int nSize, string lpFilename);

		[DllImport("KERNEL32.DLL", EntryPoint="GetPrivateProfileIntW", SetLastError=true, 
		  CharSet=CharSet.Unicode, ExactSpelling=true, 
		  CallingConvention=CallingConvention.StdCall)]
		private static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int lpDefault, string lpFilename);

		/// <summary>
		/// The DLL named here is only looked up when the method is first called, so only the DLL of
		/// the chosen export method has to be present.
		/// </summary>
		[DllImport("Nimbus2.DLL", EntryPoint="SetCommandEntry", SetLastError=true, 
		  CharSet=CharSet.Ansi, ExactSpelling=true, 
		  CallingConvention=CallingConvention.StdCall)]
		private static extern int SetCommandEntryNimbus2(string szCommand, int iCommandQueue);

		[DllImport("Nimbus3.DLL", EntryPoint="SetCommandEntry", SetLastError=true, 
		  CharSet=CharSet.Ansi, ExactSpelling=true, 
		  CallingConvention=CallingConvention.StdCall)]
		private static extern int SetCommandEntryNimbus3(string szCommand, int iCommandQueue);



		/// <summary>
		/// The buffer gives room for 1024 characters; splitting at '\0' keeps only the text before
		/// the first NUL and drops the rest of the buffer. sDefault is returned the same way when
		/// the key is absent.
		/// </summary>
		private static string GetIniFileString(string sCategory, string sKey, string sDefault, string sIniFile)
			{
			string sTemp = new string(' ', 1024);
			GetPrivateProfileString(sCategory, sKey, sDefault, sTemp, 1024, sIniFile);
			return sTemp.Split('\0')[0];
		}


		public static void Run()
		{
			// Worker thread entry point

			bool bFirstUpdate = true;
			string sTemp;



			bool bFatalError = false;

			bIsRunning = true;
			// The module's full path minus its file name gives its folder, e.g.
			// C:\App\WF2Nimbus.exe minus WF2Nimbus.exe leaves C:\App\, which is where the INI file
			// is read from.
			Module[] all = Assembly.GetExecutingAssembly().GetModules(false);
			Module me = all[0];
			sRunPath = me.FullyQualifiedName.Substring(0, me.FullyQualifiedName.Length - me.Name.Length);
			sIniFile = sRunPath + "WF2Nimbus.INI";

			sTemp = "WF2Nimbus is starting, using " + sIniFile;
			SysLog.Write(sTemp);
			if (!bRunAsConsoleApp) 
			{
				AppEventLog.WriteEntry(sTemp, EventLogEntryType.Information);
			}

			// Get ini file strings and assign them to our supported alarm fields

			iNimbusPort = GetPrivateProfileInt("Nimbus", "NimbusPort", 14000, sIniFile);	
			sGenericFile = GetIniFileString("Nimbus", "GenericFile", "", sIniFile);
			// Defaults to the Nimbus2 DLL call when the INI has no ExportMethod; a value outside 0
			// to 3 becomes a fatal error in the switch below.
			iExportMethod = GetPrivateProfileInt("Nimbus", "ExportMethod", Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2, sIniFile);
			
			sField[0] = "AlarmTag";
			sField[1] = "AlarmGroup";
			sField[2] = "AlarmType";
			sField[3] = "URL";
			sField[4] = "Description";
			sField[5] = "Priority";
			

			// Each INI key Field0 to Field5 may rename the column read into that slot; the
			// defaults above match the column aliases of the built-in query.
			for (int i=0;i<6;i++)
			{
				sField[i] = GetIniFileString("Nimbus", "Field" + i.ToString(), sField[i], sIniFile);
			}
						
			iSQLScanRate = GetPrivateProfileInt("SQL", "SQLScanRate", 5000, sIniFile);
			// Scan rate and timeout are in milliseconds and raised to at least one second, e.g.
			// SQLScanRate=200 becomes 1000.
			if (iSQLScanRate < 1000) 
			{
				iSQLScanRate = 1000;
			}


			iSQLCommandTimeout = GetPrivateProfileInt("SQL", "SQLCommandTimeout", 15000, sIniFile);
			if (iSQLCommandTimeout < 1000) 
			{
				iSQLCommandTimeout = 1000;
			}

			sSQLConnectionString = GetIniFileString("SQL", "SQLConnectionString", "", sIniFile);
			// Without a connection string the service keeps running, but bFatalError stops the
			// loop from ever calling UpdateFromDatabase.
			if (sSQLConnectionString == "") 
			{
				SysLog.Write("SQL Connection string is missing!");
				bFatalError = true;
			}

			// WebFactory 2.14
		
			sSQLCommand = "SELECT oa.DateOn, al.Priority AS Priority, al.AlarmTag AS AlarmTag, st1.TextName AS AlarmGroup, st2.TextName AS Description, st3.TextName AS AlarmType, al.alarmlinkurl AS URL, oa.dateack, us.name ";
			sSQLCommand += "FROM [OnlineAlarms] as oa ";
			sSQLCommand += "LEFT OUTER JOIN [Alarms] as al on al.alarmid = oa.alarmid ";
			sSQLCommand += "LEFT OUTER JOIN [Alarmgroups] as ag on ag.alarmgroupid = al.alarmgroupid ";
			sSQLCommand += "LEFT OUTER JOIN [SymbolicTexts] as st1 on st1.id = ag.alarmgroupid ";
			sSQLCommand += "LEFT OUTER JOIN [SymbolicTexts] as st2 on st2.id = al.alarmid ";
			sSQLCommand += "LEFT OUTER JOIN [SymbolicTexts] as st3 on st3.id = al.alarmtypeid ";
			sSQLCommand += "LEFT OUTER JOIN [Users] as us on us.id = oa.ackuserid ";
			sSQLCommand += "where oa.dateoff is null ";
			sSQLCommand += "ORDER BY oa.dateon DESC ";

			// An SQLCommand in the INI replaces the whole built-in query. UpdateFromDatabase reads
			// alarmtag and dateack by name, so a replacement without them makes every update fail;
			// a missing field column only leaves that field empty.
			sSQLCommand = GetIniFileString("SQL", "SQLCommand", sSQLCommand, sIniFile);

			// Start the tcp thread if we are using TCP as export method
			
			switch(iExportMethod)
			{
				case Nimbus.EXPORTMETHOD_TCPSOCKET:
					nimbusthread = new NimbusThread();
					// The listener runs on its own thread and hands over the accepted stream
					// through netstream; at shutdown Run waits for it through its bHasExited flag.
					new System.Threading.Thread(new System.Threading.ThreadStart(nimbusthread.Run)).Start();
					break;

				case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2:
					break;

				case Nimbus.EXPORTMETHOD_GENERICFILE:
					break;

				case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS3:
					break;

				default:
					SysLog.Write("Unknown connection method");
					bFatalError = true;
					break;
			}


			// Enter service loop

			while (bIsRunning)
			{

				// Skip updates on fatal errors 

				if (!bFatalError) 
				{
					// If we are using TCP/IP as export method, but no connection is available, do not attempt to 
					// read alarms from the database

					if ((netstream != null) || (iExportMethod != Nimbus.EXPORTMETHOD_TCPSOCKET))
					{
						// The first call that actually runs only records the alarms already open,
						// sending nothing; with TCP that first call waits until Nimbus has
						// connected.
						UpdateFromDatabase(bFirstUpdate);
						bFirstUpdate = false;
					}

				}

				// Sleeping in 250 ms steps lets a stop request be seen within about a quarter
				// second; a 5000 ms scan rate gives 20 steps.
				int iT = iSQLScanRate;
				do
				{
					Thread.Sleep(250);
					iT-=250;
				}
				while ((iT > 0) && bIsRunning);
			}


			// Close the tcp thread 
			
			if (iExportMethod == Nimbus.EXPORTMETHOD_TCPSOCKET)
			{
				// Order matters: bPleaseExit ends NimbusThread's loops, stopping the listener
				// unblocks a waiting AcceptTcpClient, and CloseConnection ends a blocked read, so
				// the thread can reach bHasExited.
				nimbusthread.bPleaseExit = true;
				nimbusthread.listener.Stop();
				nimbusthread.CloseConnection();


				// Wait for the tcp thread to quit

				while (!nimbusthread.bHasExited)
				{
					Thread.Sleep(50);
				}
			}

			// Set last, after the TCP thread has exited, so WF2NimbusService.Stop returns only
			// when all work has ended.
			bRunHasExit = true;
		}

		/// <summary>
		/// One scan: opens a new connection, runs the query and compares the rows with AlarmObjects
		/// by mark and sweep; on bFirstUpdate the list is filled without sending events.
		/// </summary>
		private static void UpdateFromDatabase(bool bFirstUpdate)
		{
			SqlConnection	sqlConnection	= null;
			SqlCommand		sqlCommand		= null;

			// Connect to SQL database
			//////////////////

			sqlConnection = new SqlConnection();
		
			if (sqlConnection != null)
			{

				try
				{
					sqlConnection.ConnectionString = sSQLConnectionString;
					sqlConnection.Open();

					sqlCommand = new SqlCommand();
					sqlCommand.Connection = sqlConnection;
					bSQLConnectionIsInErrorCondition = false;
				}
				catch(Exception Ex)
				{
					if (!bSQLConnectionIsInErrorCondition)
					{
						SysLog.Write("SQL Export can't open connection, error: {0}", Ex.Message);
						bSQLConnectionIsInErrorCondition = true;
					}

				}


				// Get Alarm list
				/////////////////

				SqlDataReader sqlDataReader;

				// sqlCommand stays null when opening failed, so the query is skipped and only the
				// connection is closed.
				if (sqlCommand != null)
				{
					sqlCommand.CommandText = sSQLCommand;
					// CommandTimeout is in seconds, so the millisecond setting is divided: 15000
					// becomes 15, and 1500 is cut to 1.
					sqlCommand.CommandTimeout = iSQLCommandTimeout / 1000;

					try
					{
						// Execute query

						sqlCommand.ExecuteNonQuery();
						sqlDataReader = sqlCommand.ExecuteReader();
						

						// Mark all alarms as not existing

						foreach(AlarmObject AO in AlarmObjects)
						{
							// Mark phase: every known alarm is presumed gone until a row with its
							// tag sets StillExist again.
							AO.StillExist = false;
						}


						// Loop thrugh alarms            
		

						while (sqlDataReader.Read())
						{


							// The tag is read from the column named alarmtag, while matching uses
							// Fields[0], which holds whatever column Field0 names; with the
							// defaults both are the same column.
							string sAlarmTag =  sqlDataReader["alarmtag"].ToString();
							bool bFoundIt = false;

							// See if this alarm is already in our arraylist

							foreach(AlarmObject AO in AlarmObjects)
							{
								// We found it
								// Alarm comment from NIMBUS: If returned, value TA:NNN100D[Status Text]|57 

								if (AO.Fields[0].CompareTo(sAlarmTag) == 0)
								{

									// Only the change from unacknowledged to acknowledged sends an
									// event; once DateAck is set this test fails on every later
									// scan, so the ack is sent once.
									if ((AO.DateAck == null) && (sqlDataReader["dateack"].ToString() != ""))
									{
										AO.DateAck = sqlDataReader["dateack"].ToString();
										AO.Status = Nimbus.STATUS_ACKED;
										if (!bFirstUpdate)
										{
											AppendNewAlarmEvent(AO, sqlDataReader);
										}
									}

									AO.StillExist = true;
									bFoundIt = true;

									break;
								}
							}


							// A tag not yet known is a new alarm: it is sent as active, except on
							// the first scan, where it is only recorded.
							if (!bFoundIt)
							{
								// We did not find it, add it to the global ArrayList

								AlarmObject AO = new AlarmObject(sqlDataReader);
							
								AO.Status = Nimbus.STATUS_ACTIVE;
								if (!bFirstUpdate)
								{
									AppendNewAlarmEvent(AO, sqlDataReader);
								}

								// On the first scan an already acknowledged alarm keeps its
								// dateack, so the test above never sends an ack for it. A new
								// alarm on a later scan gets no DateAck here, so if it is already
								// acknowledged, the next scan sends its ack.
								if (bFirstUpdate)
								{
									if (sqlDataReader["dateack"].ToString() != "")
									{
										AO.DateAck = sqlDataReader["dateack"].ToString();
									}
								}

								AlarmObjects.Add(AO);
							}
						}



						// Remove all alarms that are not currently in the database        

						int iT = 0;
						// Sweep phase: RemoveAt shifts later items down, so the index only
						// advances past kept items; with A gone and B kept, A is removed at index
						// 0, and B, now at 0, is then checked and kept.
						while (iT<AlarmObjects.Count)
						{
							AlarmObject AO = (AlarmObject)AlarmObjects[iT];

							if (!AO.StillExist)
							{
								AO.Status = Nimbus.STATUS_INACTIVE;
								if (!bFirstUpdate)
								{
									// Each vanished alarm is sent as inactive before it leaves the
									// list, except on the first scan.
									AppendNewAlarmEvent(AO, sqlDataReader);
								}
								AlarmObjects.RemoveAt(iT);
							}
							else
							{
								iT++;
							}

						}

					
						sqlDataReader.Close();
						bSQLUpdateIsInErrorCondition = false;
					}
					catch(Exception Ex)
					{
						if (!bSQLUpdateIsInErrorCondition)
						{
							SysLog.Write("SQL Database update cannot execute query '{0}' {1}", sqlCommand.CommandText, Ex.Message);
							bSQLUpdateIsInErrorCondition = true;
						}
					}

					

				}

				// The connection is opened and closed on every scan; nothing is held between
				// scans.
				sqlConnection.Close();
				sqlCommand = null;
				sqlConnection = null;

			}
			
		}


		/// <summary>
		/// Chooses between console mode, where WF2NimbusService is started directly and stopped
		/// when Enter is pressed, and service mode, where the service control manager drives it.
		/// </summary>
		static void Main(string[] args)
		{
			foreach (String arg in args) 
			{
				try
				{
					// Matches /console in any case, e.g. /CONSOLE or /Console.
					if (arg.ToLower().CompareTo("/console") == 0) 
					{
						bRunAsConsoleApp = true;
					}
				}
				catch(Exception Ex)
				{
					SysLog.Write(Ex.Message);
				}
			}

			///////////////////
			// Detect if we are running as console application or as Windows NT service or error condition
			///////////////////
			if (!bRunAsConsoleApp) 
			{
				// We are currently not running as a console application, but might be running as a service
				/////////////////
				try
				{
					// Check if we are installed as a Service
					///////////////
					ServiceController SC;
				
					// Reading ServiceHandle fails when no service of this name is installed, and
					// the catch below then falls back to console mode.
					SC = new ServiceController("WF2Nimbus");				
					if (SC.ServiceHandle == null) 
					{
						bRunAsConsoleApp =  true;
					}
				}
				catch(Exception)
				{
					// We are console app.
					bRunAsConsoleApp = true;
				}
			}

			if (bRunAsConsoleApp) 
			{
				// We are running as a console application
				////////////////
				WF2NimbusService Service;

				Service = new WF2NimbusService();

				SysLog.Write("WF2Nimbus is starting as normal application in console mode");
				Service.Start();
				Console.WriteLine("Press Enter to exit WF2Nimbus");
				Console.ReadLine();

			
				SysLog.Write("WF2Nimbus is stopping (running as application in console mode)");
				Service.Stop();
				SysLog.Write("WF2Nimbus was stopped (was run as application in console mode)");
				// An empty format makes SysLogClass write a separator line to the log file,
				// marking the end of this run.
				SysLog.Write("");
			}
			else
			{
				Console.WriteLine("WF2Nimbus startparameter /Console is missing!\r\nIf the intention is to run WF2Nimbus as a service this might be ok, you need however use the InstallUtil application to install WF2Nimbus as a service.\r\n\r\nIf you wish to run WF2Nimbus from a command prompt use /Console start parameter.\r\n");
				ServiceBase[] ServicesToRun;

				ServicesToRun = new ServiceBase[] { new WF2NimbusService() };

				ServiceBase.Run(ServicesToRun);
			}
			




		}

		/// <summary>
		/// Builds one pipe-separated message from the alarm's status and its six fields and sends
		/// it by the configured export method; each failure is logged and the event is not tried
		/// again.
		/// </summary>
		private static void  AppendNewAlarmEvent(AlarmObject Alarm, SqlDataReader sqlDataReader)
		{

			string sMessage;


			// Create Nimbus event message

			try
			{	
				// Example: Status 1 with fields T1, G, Ty, U, D, 5 gives 1|||T1|G|Ty|U|D|5.
				sMessage = String.Format("{0}|||{1}|{2}|{3}|{4}|{5}|{6}",
											  Alarm.Status, 
											  Alarm.Fields[0],
											  Alarm.Fields[1],
											  Alarm.Fields[2],
											  Alarm.Fields[3],
											  Alarm.Fields[4],
											  Alarm.Fields[5]);

				Console.WriteLine("Alarm to Nimbus: {0}", sMessage);
			}
			catch(Exception Ex)
			{
				SysLog.Write("Failed to create Nimbus message, Tag: {0}, Status: {1}, Error: {2}", Alarm.Fields[0], Alarm.Status, Ex.Message);
				return;
			} 
			

			// Send message

			switch(iExportMethod)
			{
				case Nimbus.EXPORTMETHOD_TCPSOCKET:

					try
					{
						// Send over TCP

						sMessage += "\n";
						// The appended newline ends the message, matching the newline framing
						// NimbusThread uses for what it reads; the text is encoded with the system
						// default encoding.
						Byte[] Out = System.Text.Encoding.Default.GetBytes(sMessage);
						netstream.Write(Out, 0, Out.Length);

						
						SysLog.Write("Sent message to Nimbus using TCP, Tag: {0}, Status: {1}", Alarm.Fields[0], Alarm.Status);
					}
					catch (Exception Ex)
					{
						SysLog.Write("Failed to send Nimbus message, Tag: {0}, Status: {1}, Error: {2}", Alarm.Fields[0], Alarm.Status, Ex.Message);
						return;
					} 
					break;

				case Nimbus.EXPORTMETHOD_GENERICFILE:

					try
					{
						// Create file

						StreamWriter SW = new StreamWriter(sGenericFile, true, System.Text.Encoding.Default);
						// The file is opened in append mode, so each event adds one line to it.
						SW.WriteLine(sMessage);
						SW.Close();
						SysLog.Write("Wrote message to Nimbus using Generic File, Tag: {0}, Status: {1}", Alarm.Fields[0], Alarm.Status);
					}
					catch(Exception Ex)
					{
						SysLog.Write("Failed to create Nimbus Generic File, Tag: {0}, Status: {1}, Error: {2}", Alarm.Fields[0], Alarm.Status, Ex.Message);
						return;
					} 
					break;

				case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2:

					try
					{
						// Make Win32 call to Nimbus framework
						sMessage = "TA:" + sMessage + "|57";
						// Both DLL methods wrap the message as TA:message|57, e.g.
						// TA:1|||T1|G|Ty|U|D|5|57, and pass it with command queue 0.
						SetCommandEntryNimbus2(sMessage, 0);
						SysLog.Write("Send message to Nimbus 2 using DLL call, Tag: {0}, Status: {1}", Alarm.Fields[0], Alarm.Status);

					}
					catch(Exception Ex)
					{
						SysLog.Write("Failed to send event to Nimbus2.DLL, Tag: {0}, Status: {1}, Error: {2}", Alarm.Fields[0], Alarm.Status, Ex.Message);
						return;
					} 			
					break;

				case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS3:

					try
					{
						// Make Win32 call to Nimbus framework
						sMessage = "TA:" + sMessage + "|57";
						SetCommandEntryNimbus3(sMessage, 0);
						SysLog.Write("Send message to Nimbus 3 using DLL call, Tag: {0}, Status: {1}", Alarm.Fields[0], Alarm.Status);

					}
					catch(Exception Ex)
					{
						SysLog.Write("Failed to send event to Nimbus3.DLL, Tag: {0}, Status: {1}, Error: {2}", Alarm.Fields[0], Alarm.Status, Ex.Message);
						return;
					} 			
					break;
				
			} 

		}

	}

	/// <summary>
	/// One tracked alarm: Fields holds the six configured columns, Status one of Nimbus's STATUS
	/// values, DateAck the acknowledgement time once known, and StillExist the mark used by the
	/// sweep in UpdateFromDatabase.
	/// </summary>
	public class AlarmObject
	{
			public string[] Fields = new string[6];
			public int Status;
			public string DateAck;
			public bool StillExist;

			public AlarmObject(SqlDataReader sqlDataReader)
			{

				// Map standard fields

				for(int iT=0; iT<6; iT++)
				{
					// A column missing from the result throws, which leaves that field empty
					// instead of failing the row; a database NULL becomes an empty string through
					// ToString.
					try
					{
						if (sqlDataReader[WF2Nimbus.sField[iT]] != null) 
						{
							Fields[iT] = sqlDataReader[WF2Nimbus.sField[iT]].ToString();
						}
					}
					catch
					{
						Fields[iT] = "";
					}
				}


				// The caller sets the status it sends; STATUS_NONE stands until then.
				Status = Nimbus.STATUS_NONE;
				StillExist = true;
				DateAck = null;
			}
	}
}
