/*
 * Checks each export path of the console run: the generic file, a TCP client, the two DLL export
 * methods, and the stop message in the daily log. Every test builds a ConsoleRun, adds alarms,
 * starts the service with an INI, changes OnlineAlarms rows, and waits until the expected line
 * shows up in the file, socket or output.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace nsWF2Nimbus.Tests
{
	public class JobTests
	{
		[Fact]
		public void GenericFileGetsNewAcknowledgedAndClearedAlarms()
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				string sFile = Path.Combine(run.sDir, "Nimbus.txt");
				// OLD goes active before the service starts; the final count of three lines shows
				// it is never written.
				run.AddAlarm(10, "OLD");
				run.AddAlarm(11, "PUMP");
				run.Raise(10);
				run.Start("[Nimbus]\nExportMethod=2\nGenericFile={1}/Nimbus.txt\n" + ConsoleRun.SQL_SECTION);

				run.Raise(11);
				ConsoleRun.WaitFor(() => File.Exists(sFile) && File.ReadAllText(sFile).Contains(ConsoleRun.Line(1, "PUMP")), "new alarm");
				// Setting dateack is what turns the line's status to 2, and dateoff below turns it
				// to 0.
				run.Sql("UPDATE OnlineAlarms SET dateack = '2026-12-13 10:01:00' WHERE alarmid = @p0", 11);
				ConsoleRun.WaitFor(() => File.ReadAllText(sFile).Contains(ConsoleRun.Line(2, "PUMP")), "acknowledgement");
				run.Sql("UPDATE OnlineAlarms SET dateoff = '2026-12-13 10:02:00' WHERE alarmid = @p0", 11);
				ConsoleRun.WaitFor(() => File.ReadAllText(sFile).Contains(ConsoleRun.Line(0, "PUMP")), "clearing");
				run.Stop();

				string[] sLines = File.ReadAllLines(sFile);
				// The first line may begin with a byte order mark, which is trimmed before
				// comparing.
				Assert.Equal(new[] { ConsoleRun.Line(1, "PUMP"), ConsoleRun.Line(2, "PUMP"), ConsoleRun.Line(0, "PUMP") }, new[] { sLines[0].TrimStart('\uFEFF'), sLines[1], sLines[2] });
				Assert.Equal(3, sLines.Length);
			}
		}

		[Fact]
		public void TcpClientGetsPingRepliesAndAlarmLines()
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				int iPort = ConsoleRun.FreePort();
				run.AddAlarm(10, "PUMP");
				run.Start("[Nimbus]\nExportMethod=1\nNimbusPort=" + iPort + "\n" + ConsoleRun.SQL_SECTION);
				using (TcpClient client = new TcpClient("127.0.0.1", iPort))
				{
					NetworkStream netstream = client.GetStream();
					netstream.ReadTimeout = 15000;
					// A ping of 'p' and a line feed is answered with an empty line.
					netstream.Write(new byte[] { (byte)'p', (byte)'\n' }, 0, 2);
					StreamReader reader = new StreamReader(netstream);
					Assert.Equal("", reader.ReadLine());

					// Scans start once the client is connected; the first only fills the list
					Thread.Sleep(3000);
					run.Raise(10);
					Assert.Equal(ConsoleRun.Line(1, "PUMP"), reader.ReadLine());
				}
				run.Stop();
			}
		}

		[Theory]
		[InlineData(0, "Nimbus2.DLL")]
		[InlineData(3, "Nimbus3.DLL")]
		public void DllExportCallsSetCommandEntry(int iExportMethod, string sDll)
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				run.AddAlarm(10, "PUMP");
				run.Start("[Nimbus]\nExportMethod=" + iExportMethod + "\n" + ConsoleRun.SQL_SECTION);
				run.Raise(10);
				// Methods 0 and 3 go to Nimbus2.DLL and Nimbus3.DLL; each call is logged with
				// queue 0, the alarm line after "TA:" and "|57" at its end.
				run.WaitFor(sDll + " SetCommandEntry queue 0: TA:" + ConsoleRun.Line(1, "PUMP") + "|57");
				run.Stop();
			}
		}

		[Fact]
		public void EnterStopsTheConsoleRunAndEndsTheDailyLog()
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				run.Start("[Nimbus]\nExportMethod=2\nGenericFile={1}/Nimbus.txt\n" + ConsoleRun.SQL_SECTION);
				run.Stop();

				Assert.Contains("WF2Nimbus was stopped (was run as application in console mode)", run.Output);
				// The log is named after today's date under Logfiles in the run folder.
				string sLog = File.ReadAllText(Path.Combine(run.sDir, "Logfiles", DateTime.Now.ToString("yyyyMMdd") + ".Log"));
				// The stop message is followed by a line of 120 dashes that ends the day's log
				// entry.
				Assert.Contains("WF2Nimbus was stopped (was run as application in console mode)" + Environment.NewLine + new string('-', 120) + Environment.NewLine, sLog);
			}
		}
	}
}
