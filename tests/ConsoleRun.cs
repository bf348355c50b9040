using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace nsWF2Nimbus.Tests
{
	// WF2Nimbus.exe /console started as the README says, in a folder of its own with its own
	// WF2Nimbus.INI, beside the SQL Server stand-in on a free port with a new database
	public class ConsoleRun : IDisposable
	{
		// {0}: a connection string to the stand-in, {1}: the run's folder
		public const string SQL_SECTION = "[SQL]\nSQLScanRate=1000\nSQLConnectionString={0}\n";

		public static readonly string sBinPath = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// A GUID per run keeps the INI, database and Logfiles of one test apart from any other
		/// run.
		/// </summary>
		public readonly string sDir = Path.Combine(Path.GetTempPath(), "WF2Nimbus." + Guid.NewGuid().ToString("N"));
		public readonly string sConnectionString;
		/// <summary>
		/// Started in the constructor, while wf2nimbus stays null until Start, which Dispose has to
		/// allow for.
		/// </summary>
		private readonly Process sqlServer;
		private Process wf2nimbus;
		/// <summary>
		/// Filled from the process's event threads, so every read and append locks it.
		/// </summary>
		private readonly StringBuilder sOutput = new StringBuilder();

		public ConsoleRun()
		{
			Directory.CreateDirectory(sDir);
			foreach (string sFile in new[] { "WF2Nimbus.exe", "WF2Nimbus.exe.config", "kernel32.so", "Nimbus2.so", "Nimbus3.so" })
			{
				File.Copy(Path.Combine(sBinPath, sFile), Path.Combine(sDir, sFile));
			}
			int iSqlPort = FreePort();
			sConnectionString = "Data Source=127.0.0.1," + iSqlPort + ";Initial Catalog=WebFactory;User ID=test;Password=test";
			StringBuilder sSqlOutput = new StringBuilder();
			sqlServer = Launch("SqlServer.exe " + iSqlPort + " \"" + Path.Combine(sDir, "alarms.db") + "\"", sBinPath, sSqlOutput);
			WaitFor(sSqlOutput, "listening");

			// Ids 1 and 2 are the texts AddAlarm links as group and type, which Line prints as
			// Group1 and Type1; the tests use other alarm ids, since each alarm's description text
			// takes its alarm id.
			Sql("INSERT INTO SymbolicTexts (id, TextName) VALUES (1, 'Group1'), (2, 'Type1')");
			Sql("INSERT INTO Alarmgroups (alarmgroupid) VALUES (1)");
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return iPort;
		}

		public string Output
		{
			get { lock (sOutput) return sOutput.ToString(); }
		}

		public void Sql(string sCommand, params object[] pArgs)
		{
			using (SqliteConnection sqlite = new SqliteConnection("Data Source=" + Path.Combine(sDir, "alarms.db") + ";Version=3"))
			using (SqliteCommand sqlCommand = new SqliteCommand(sCommand, sqlite))
			{
				sqlite.Open();
				for (int i = 0; i < pArgs.Length; i++)
				{
					sqlCommand.Parameters.AddWithValue("@p" + i, pArgs[i]);
				}
				sqlCommand.ExecuteNonQuery();
			}
		}

		// An alarm of group Group1 and type Type1, described as "Description TAG", priority 5;
		// it goes active with Raise
		public void AddAlarm(int iAlarmId, string sTag)
		{
			Sql("INSERT INTO Alarms (alarmid, Priority, AlarmTag, alarmgroupid, alarmtypeid, alarmlinkurl) VALUES (@p0, 5, @p1, 1, 2, @p2)", iAlarmId, sTag, "http://scada/" + sTag);
			Sql("INSERT INTO SymbolicTexts (id, TextName) VALUES (@p0, @p1)", iAlarmId, "Description " + sTag);
		}

		public void Raise(int iAlarmId)
		{
			Sql("INSERT INTO OnlineAlarms (alarmid, DateOn) VALUES (@p0, '2026-12-13 10:00:00')", iAlarmId);
		}

		public static string Line(int iStatus, string sTag)
		{
			// Gives the line the service writes: status first (1 new, 2 acknowledged, 0 cleared in
			// JobTests), two empty fields, then tag, group, type, link, description and priority
			// 5, as AddAlarm stored them.
			return iStatus + "|||" + sTag + "|Group1|Type1|http://scada/" + sTag + "|Description " + sTag + "|5";
		}

		// Writes the INI (String.Format with the connection string and the folder), starts the
		// service and waits for its first scans
		public void Start(string sIni)
		{
			// String.Format means any literal brace in an INI must be written doubled.
			File.WriteAllText(Path.Combine(sDir, "WF2Nimbus.INI"), String.Format(sIni, sConnectionString, sDir));
			wf2nimbus = Launch("WF2Nimbus.exe /console", sDir, sOutput);
			WaitFor(sOutput, "Press Enter to exit WF2Nimbus");
			Thread.Sleep(3000);
		}

		// Enter, as a user would
		public void Stop()
		{
			wf2nimbus.StandardInput.WriteLine();
			if (!wf2nimbus.WaitForExit(15000))
				throw new TimeoutException("WF2Nimbus did not stop:\n" + Output);
			// The parameterless wait also lets the redirected output handlers finish, so Output
			// holds the last lines.
			wf2nimbus.WaitForExit();
		}

		public void WaitFor(string sText)
		{
			WaitFor(sOutput, sText);
		}

		public static void WaitFor(Func<bool> fCondition, string sWhat)
		{
			// Up to 150 tries 100 ms apart, about 15 seconds; the check after the loop makes the
			// last state count.
			for (int i = 0; i < 150 && !fCondition(); i++)
			{
				Thread.Sleep(100);
			}
			if (!fCondition())
				throw new TimeoutException("Not seen: " + sWhat);
		}

		private static void WaitFor(StringBuilder sText, string sWhat)
		{
			// The timeout message carries all output so far, to show what was seen instead.
			WaitFor(() => { lock (sText) return sText.ToString().Contains(sWhat); }, sWhat + "\n" + sText);
		}

		private static Process Launch(string sArguments, string sWorkingDirectory, StringBuilder sText)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", sArguments);
			psi.WorkingDirectory = sWorkingDirectory;
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			// MONO_IOMAP=all lets Mono resolve file names regardless of case and with backslashes.
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			Process process = new Process();
			process.StartInfo = psi;
			// At end of stream e.Data is null and only a line break is appended.
			DataReceivedEventHandler Append = (sender, e) => { lock (sText) sText.AppendLine(e.Data); };
			process.OutputDataReceived += Append;
			process.ErrorDataReceived += Append;
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		public void Dispose()
		{
			// Either may be null or gone already: wf2nimbus if Start never ran, sqlServer if it
			// exited.
			foreach (Process process in new[] { wf2nimbus, sqlServer })
			{
				if (process != null && !process.HasExited)
					process.Kill();
			}
			sqlServer.WaitForExit();
			try
			{
				Directory.Delete(sDir, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
