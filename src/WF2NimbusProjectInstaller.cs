/*
 * Registers the program as an automatically starting Windows service when run through the .NET
 * installer tools. Context parameters can rename the service, add a key suffix and pick its
 * account; OnBeforeInstall and OnBeforeUninstall build the name the same way, so install and
 * uninstall reach the same registry entry. After installation the service's registry key gets a
 * description and, with a key, a /Key argument appended to its command line.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;

using System.ServiceProcess;
using Microsoft.Win32;



namespace nsWF2Nimbus
{
	[RunInstaller(true)]
	public class WF2NimbusProjectInstaller : Installer
	{
		private ServiceInstaller m_ServiceInstaller;
		private ServiceProcessInstaller m_ServiceProcessInstaller;
		/// <summary>
		/// The value of the key parameter, read in OnBeforeInstall and OnBeforeUninstall and used
		/// later in Install.
		/// </summary>
		private string m_Key;

		public WF2NimbusProjectInstaller()
		{
			m_ServiceProcessInstaller = new ServiceProcessInstaller();
			m_ServiceInstaller = new ServiceInstaller();

			// Set ServiceProcessInstaller to an initial state

			m_ServiceProcessInstaller.Account = ServiceAccount.LocalSystem;

		// Set ServiceInstaller to an initial state

			m_ServiceInstaller.StartType = ServiceStartMode.Automatic;
			m_ServiceInstaller.ServiceName = "WF2Nimbus";


			// Add installer to collection

			Installers.Add(m_ServiceInstaller);
			Installers.Add(m_ServiceProcessInstaller);
		}

		/// <summary>
		/// Reads an installer context parameter
		/// </summary>
		/// <param name="key">Name of parameter</param>
		/// <returns>The value of parameter or an empty string if parameter doesn't exist</returns>
		public string GetContextParameter(string key)
		{
			string sValue = "";
			try
			{
				// Parameters returns null for an absent key, so ToString throws and the catch
				// turns that into an empty string.
				sValue = Context.Parameters[key].ToString();
			}
			catch
			{
				sValue = "";
			}
			return(sValue);
		}

		protected override void OnBeforeInstall(IDictionary savedState)
		{

			m_Key = GetContextParameter("key");
			base.OnBeforeInstall(savedState);

			string name = GetContextParameter("name");
			if (name.Length > 0) 
			{	
				m_ServiceInstaller.ServiceName = name;
			}
			
			if (m_Key.Length > 0)  
			{
				// Example: name=WF2Nimbus and key=Site1 give the service name WF2Nimbus (Site1).
				m_ServiceInstaller.ServiceName = m_ServiceInstaller.ServiceName + " (" + m_Key + ")";
				
			}
			

			// Any other value, including none, installs under LocalSystem; the user account also
			// takes the user and password parameters.
			switch(GetContextParameter("account"))
			{
				case "user":
					m_ServiceProcessInstaller.Account = ServiceAccount.User;
					m_ServiceProcessInstaller.Username = GetContextParameter("user");
					m_ServiceProcessInstaller.Password = GetContextParameter("password");
					break;
				case "localservice":
					m_ServiceProcessInstaller.Account = ServiceAccount.LocalService;
					break;
				case "localsystem":
					m_ServiceProcessInstaller.Account = ServiceAccount.LocalSystem;	
					break;
                case "networkservice":
                    m_ServiceProcessInstaller.Account = ServiceAccount.NetworkService;
                    break;
				default:
					m_ServiceProcessInstaller.Account = ServiceAccount.LocalSystem;	
					break;
			}
		}



		public override void Install(System.Collections.IDictionary stateSaver)
		{
            base.Install(stateSaver);

			// Modify description

			RegistryKey RegT = Registry.LocalMachine.OpenSubKey("System");
			RegistryKey RegCCT = RegT.OpenSubKey("CurrentControlSet");
			RegistryKey RegS = RegCCT.OpenSubKey("Services");
			// This key exists only after base.Install has created the service, so these steps must
			// follow it; it is opened writable for the SetValue calls.
			RegistryKey RegID = RegS.OpenSubKey(m_ServiceInstaller.ServiceName, true);
			RegID.SetValue("Description", "WebFactory to Nimbus service");
			Console.WriteLine("ImagePath: " + RegID.GetValue("ImagePath"));
		
			if (m_Key.Length > 0)
			{
				String sImagePath = (string)RegID.GetValue("ImagePath");
				// Example: with key Site1, ImagePath C:\App\WF2Nimbus.exe becomes
				// C:\App\WF2Nimbus.exe /Key:Site1.
				sImagePath = sImagePath + " /Key:" + m_Key;
				RegID.SetValue("ImagePath", sImagePath);
			}

			RegID.Close();
			RegS.Close();
			RegCCT.Close();
			RegT.Close();
		}


		/// <summary>
		/// Called before Uninstall()
		/// </summary>
		/// <param name="savedState"></param>
		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			m_Key = GetContextParameter("key");
			base.OnBeforeUninstall(savedState);
			string name = GetContextParameter("name");
			if (name.Length > 0) 
			{	
				m_ServiceInstaller.ServiceName = name;
			}
			else 
			{
				// Resetting to WF2Nimbus before the suffix is added builds the same name
				// OnBeforeInstall built from the same parameters.
				m_ServiceInstaller.ServiceName = "WF2Nimbus";
			}
			
			if (m_Key.Length > 0)  
			{
				m_ServiceInstaller.ServiceName = m_ServiceInstaller.ServiceName + " (" + m_Key + ")";
			}

		}



		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			// Runs before base.Uninstall, which deletes the service and with it its registry key.
			RegistryKey RegT = Registry.LocalMachine.OpenSubKey("System");
			RegistryKey RegCCT = RegT.OpenSubKey("CurrentControlSet");
			RegistryKey RegS = RegCCT.OpenSubKey("Services");
			RegistryKey RegID = RegS.OpenSubKey(m_ServiceInstaller.ServiceName, true);

			try
			{
				// Deleting a Parameters subkey that does not exist throws, and that is ignored so
				// the uninstall continues.
				RegID.DeleteSubKeyTree("Parameters");
			}
			catch{}

			RegID.Close();
			RegS.Close();
			RegCCT.Close();
			RegT.Close();
			base.Uninstall(savedState);

		}

	}
}
