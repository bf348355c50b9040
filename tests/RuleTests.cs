/*
 * Checks the rules the service applies before and during scanning: fatal settings stop it from
 * scanning at all, a failing SQL connection is reported only once, and FieldN entries with a
 * custom SQLCommand choose the columns of each line. The last test calls NimbusThread.Framer
 * directly, without a running service.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace nsWF2Nimbus.Tests
{
	public class RuleTests
	{
		[Theory]
		[InlineData("[Nimbus]\nExportMethod=2\nGenericFile={1}/Nimbus.txt\n[SQL]\nSQLScanRate=1000\n", "SQL Connection string is missing!")]
		[InlineData("[Nimbus]\nExportMethod=7\n" + ConsoleRun.SQL_SECTION, "Unknown connection method")]
		public void FatalSettingsAreLoggedAndNothingIsSent(string sIni, string sMessage)
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				run.AddAlarm(10, "PUMP");
				run.Start(sIni);
				run.Raise(10);
				// Two and a half seconds at a 1000 ms scan rate would let at least two scans run
				// had the settings allowed them.
				Thread.Sleep(2500);
				run.Stop();

				Assert.Contains(sMessage, run.Output);
				// No scan: none sent, and no connection tried
				Assert.DoesNotContain("Alarm to Nimbus", run.Output);
				Assert.DoesNotContain("SQL Export", run.Output);
			}
		}

		[Fact]
		public void FailingConnectionIsLoggedOnce()
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				// Nothing listens on the free port, and Connect Timeout=1 keeps each failed try
				// short, so four seconds hold several scan attempts that must still give a single
				// message.
				run.Start("[Nimbus]\nExportMethod=2\nGenericFile={1}/Nimbus.txt\n[SQL]\nSQLScanRate=1000\nSQLConnectionString=Data Source=127.0.0.1," + ConsoleRun.FreePort() + ";User ID=test;Password=test;Connect Timeout=1\n");
				Thread.Sleep(4000);
				run.Stop();

				Assert.Single(Regex.Matches(run.Output, "SQL Export can't open connection"));
			}
		}

		[Fact]
		public void IniFieldsAndSQLCommandChooseWhatIsRead()
		{
			using (ConsoleRun run = new ConsoleRun())
			{
				run.AddAlarm(10, "PUMP");
				// Each FieldN names a result column by its alias; Missing names none and leaves
				// its field empty.
				run.Start("[Nimbus]\nExportMethod=2\nGenericFile={1}/Nimbus.txt\nField0=alarmtag\nField1=Started\nField2=Prio\nField3=Missing\n"
					+ ConsoleRun.SQL_SECTION
					+ "SQLCommand=SELECT al.AlarmTag AS alarmtag, oa.dateack, oa.DateOn AS Started, al.Priority AS Prio FROM [OnlineAlarms] AS oa JOIN [Alarms] AS al ON al.alarmid = oa.alarmid WHERE oa.dateoff IS NULL\n");
				run.Raise(10);
				// Traced: status 1 (dateack is null), two empty fields, PUMP, the DateOn from
				// Raise, priority 5, then empty fields from Missing on.
				run.WaitFor("Alarm to Nimbus: 1|||PUMP|2026-12-13 10:00:00|5|||");
				run.Stop();
			}
		}

		[Fact]
		public void FramerSplitsOnSeveralByteDelimiterAndKeepsCutOffFrame()
		{
			// "thr" has no delimiter after it but is still returned at end of stream, and only
			// then does NextToken give null.
			MemoryStream sInput = new MemoryStream(Encoding.ASCII.GetBytes("one\r\ntwo\r\nthr"));
			byte[] bDelimiter = Encoding.ASCII.GetBytes("\r\n");

			Assert.Equal("one", Encoding.ASCII.GetString(NimbusThread.Framer.NextToken(sInput, bDelimiter)));
			Assert.Equal("two", Encoding.ASCII.GetString(NimbusThread.Framer.NextToken(sInput, bDelimiter)));
			Assert.Equal("thr", Encoding.ASCII.GetString(NimbusThread.Framer.NextToken(sInput, bDelimiter)));
			Assert.Null(NimbusThread.Framer.NextToken(sInput, bDelimiter));

			// A line longer than MAX_PACKET_SIZE is cut there
			MemoryStream sLong = new MemoryStream(new byte[NimbusThread.MAX_PACKET_SIZE + 10]);
			Assert.Equal(NimbusThread.MAX_PACKET_SIZE, NimbusThread.Framer.NextToken(sLong, bDelimiter).Length);
			Assert.Equal(10, NimbusThread.Framer.NextToken(sLong, bDelimiter).Length);
		}
	}
}
