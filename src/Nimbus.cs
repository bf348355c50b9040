namespace nsWF2Nimbus
{
	/// <summary>
	/// Status values are sent as the first field of every message; the export method values match
	/// the "ExportMethod" INI setting.
	/// </summary>
	public class Nimbus
	{
		//These values must correspond to Nimbus alarm returns.  Therefore, use only the values
		//defined here.  Otherwise Nimbus will apply and re-apply a modification on every status update.

		//NONE Alarm status
		public const int STATUS_NONE = -1;

		/// <summary>
		/// Alarm is no longer active.
		/// </summary>
		public const int STATUS_INACTIVE = 0;
		/// <summary>
		/// Alarm has first just appeared.
		/// </summary>
		public const int STATUS_ACTIVE = 1;
		/// <summary>
		/// Alarm has been acknowledged.
		/// </summary>
		public const int STATUS_ACKED = 2;

		/// <summary>
		/// Use NIMBUS2 FRAMEWORK.DLL
		/// </summary>
		public const int EXPORTMETHOD_DLLCALL_NIMBUS2 = 0;
		/// <summary>
		/// Send to Nimbus using TCP
		/// </summary>
		public const int EXPORTMETHOD_TCPSOCKET = 1;
		/// <summary>
		/// Write to generic file
		/// </summary>
		public const int EXPORTMETHOD_GENERICFILE = 2;
		/// <summary>
		/// Use NIMBUS3 FRAMEWORK.DLL
		/// </summary>
		public const int EXPORTMETHOD_DLLCALL_NIMBUS3 = 3;
		

	}
}
