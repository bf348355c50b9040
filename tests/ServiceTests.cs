/*
 * Plays the Service Control Manager and InstallUtil inside the test process, calling the protected
 * OnStart, OnStop and installer hooks through Call. The service test writes its INI into the bin
 * folder, starts the service, waits for the worker's listen line in the daily log and stops it.
 * The installer test points Mono's registry at a new temp folder, creates the service key itself,
 * installs, checks the service name, account and the key's values, then uninstalls with a fresh
 * installer and checks that Parameters is gone.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace nsWF2Nimbus.Tests
{
	// What the Service Control Manager and InstallUtil do, done here in the test's own process
	public class ServiceTests
	{
		private static void Call(object target, string sMethod, params object[] pArgs)
		{
			// Finds a non-public instance method by name; a wrong name gives null and a
			// NullReferenceException, and an exception inside the method arrives wrapped in a
			// TargetInvocationException.
			target.GetType().GetMethod(sMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, pArgs);
		}

		// InstallUtil's part: its command line (/name=Alarms ...) as the Context's parameters
		private static InstallContext InstallUtilContext()
		{
			InstallContext context = new InstallContext();
			// Name and key together make the service name "Alarms (K1)" that the install test
			// expects.
			context.Parameters["name"] = "Alarms";
			context.Parameters["key"] = "K1";
			context.Parameters["account"] = "user";
			context.Parameters["user"] = "operator";
			context.Parameters["password"] = "secret";
			return context;
		}

		[Fact]
		public void ServiceStartsTheWorkerFromTheIniAndStopsIt()
		{
			int iPort = ConsoleRun.FreePort();
			// The service runs in this process, so it reads its INI from the bin folder; only the
			// listen socket is needed, no scan has to succeed.
			File.WriteAllText(Path.Combine(ConsoleRun.sBinPath, "WF2Nimbus.INI"), "[Nimbus]\nExportMethod=1\nNimbusPort=" + iPort + "\n[SQL]\nSQLConnectionString=Data Source=127.0.0.1,1\n");

			// Where SysLogClass writes, with or without MONO_IOMAP
			string sLogFile = Path.Combine(ConsoleRun.sBinPath, "Logfiles\\" + DateTime.Now.ToString("yyyyMMdd") + ".Log");
			// Removes today's log from earlier runs, so the wait below sees only this run's lines;
			// a missing file does not throw.
			File.Delete(sLogFile);

			WF2NimbusService service = new WF2NimbusService();
			// OnStart gets an empty argument array, as for a service started without arguments.
			Call(service, "OnStart", new object[] { new string[0] });
			ConsoleRun.WaitFor(() => File.Exists(sLogFile) && File.ReadAllText(sLogFile).Contains("Listening for Nimbus connection attempts at port " + iPort), "worker");
			Call(service, "OnStop");

			string sLog = File.ReadAllText(sLogFile);
			Assert.Contains("WF2Nimbus was started as a Service", sLog);
			Assert.Contains("Closed Nimbus Server listen socket", sLog);
			Assert.Contains("WF2Nimbus was stopped (was run as Service)", sLog);
		}

		[Fact]
		public void InstallNamesTheServiceAndUninstallRemovesItsParameters()
		{
			string sRegistry = Path.Combine(Path.GetTempPath(), "WF2Nimbus.registry." + Guid.NewGuid().ToString("N"));
			// Mono keeps its registry under MONO_REGISTRY_PATH, so Registry.LocalMachine below
			// writes into this fresh folder.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sRegistry);

			WF2NimbusProjectInstaller installer = new WF2NimbusProjectInstaller();
			installer.Context = InstallUtilContext();
			// Applies the Context's name, key and account before Install, as InstallUtil does.
			Call(installer, "OnBeforeInstall", new Hashtable());
			// The Service Control Manager's part: the service key with its start command
			using (RegistryKey regService = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\Alarms (K1)"))
			{
				// Install then adds " /Key:K1" to this path and writes the Description, as the
				// assertions below check.
				regService.SetValue("ImagePath", "\"/opt/WF2Nimbus/WF2Nimbus.exe\"");
				regService.CreateSubKey("Parameters").Close();
			}
			installer.Install(new Hashtable());

			// Installers[0] is the ServiceInstaller and Installers[1] the ServiceProcessInstaller,
			// by their order in the collection.
			ServiceProcessInstaller processInstaller = (ServiceProcessInstaller)installer.Installers[1];
			Assert.Equal("Alarms (K1)", ((ServiceInstaller)installer.Installers[0]).ServiceName);
			Assert.Equal(ServiceAccount.User, processInstaller.Account);
			Assert.Equal("operator", processInstaller.Username);
			Assert.Equal("secret", processInstaller.Password);
			using (RegistryKey regService = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Alarms (K1)"))
			{
				Assert.Equal("WebFactory to Nimbus service", regService.GetValue("Description"));
				Assert.Equal("\"/opt/WF2Nimbus/WF2Nimbus.exe\" /Key:K1", regService.GetValue("ImagePath"));
			}

			// A new installer, as a separate InstallUtil run would use, gets its name from the
			// same parameters.
			WF2NimbusProjectInstaller uninstaller = new WF2NimbusProjectInstaller();
			uninstaller.Context = InstallUtilContext();
			Call(uninstaller, "OnBeforeUninstall", new Hashtable());
			uninstaller.Uninstall(new Hashtable());
			using (RegistryKey regService = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Alarms (K1)"))
			{
				// The service key itself remains, since it opens here; only its Parameters subkey
				// is removed.
				Assert.Null(regService.OpenSubKey("Parameters"));
			}
			// MONO_REGISTRY_PATH stays set for the rest of the process while its folder is
			// deleted.
			Directory.Delete(sRegistry, true);
		}
	}
}
