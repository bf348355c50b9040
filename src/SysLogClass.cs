using System;
using System.IO;

namespace nsWF2Nimbus
{
	/// <summary>
	/// Write text to a file on disk
	/// </summary>
	public class SysLogClass
	{
		public string sFilePath;

		/// <summary>
		/// Log entries are prefixed with the time and written to one file per day
		/// </summary>
		public SysLogClass()
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sFormat">A String containing zero or more format items</param>
		/// <param name="pArg">An Object array containing zero or more objects to format.</param>
		public void Write(String sFormat, params Object[] pArg)
		{
			// If we are running as a Windows NT Service, we can't write to the console
			// but WF2Nimbus will still write its status to disk

			string strPre;

			// Only the time is written to the file, since the file name already holds the date.
			strPre = String.Format("{0:HH:mm:ss}", DateTime.Now) + " " ;

			string sText = strPre + String.Format(sFormat, pArg);

			// The file name changes at midnight, so entries roll over to a new daily file
			// automatically.
			string sFilePath = WF2Nimbus.sRunPath + "Logfiles\\" + String.Format("{0:yyyyMMdd}", DateTime.Now) + ".Log"; 

			// Always try to create the Logfiles subdirectory
			
			try
			{
				Directory.CreateDirectory(WF2Nimbus.sRunPath + "Logfiles\\");
			}				
				catch{}
				
			// Write to console
				Console.WriteLine(String.Format("{0:yyyy-MM-dd}", DateTime.Now) + " " + sText);

			// Write to file

			// The worker and the service's own thread write at once; without the lock one of two
			// lines written together is lost to the other's open file
			lock (this)
			{
				try
				{
					StreamWriter sw = File.AppendText(sFilePath);
					// An empty format writes a separator line; callers use Write("") to mark the end
					// of a run.
					if (sFormat.Length == 0)
						sw.WriteLine("------------------------------------------------------------------------------------------------------------------------");
					else
						sw.WriteLine(sText);
					sw.Close();
				}					
				catch{}
			}



		}

	}

}
