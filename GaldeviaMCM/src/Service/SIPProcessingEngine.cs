using System.Management;

namespace Galdevia.MCM.Service
{
	public class SIPProcessingEngine
	{
		private const string ApplicationName = "MCM";

		/// <summary>
		/// Removes the MCM application's registration from the communications server, through
		/// the server's WMI settings.
		/// </summary>
		public static void UnregisterApplication()
		{
			ManagementObjectSearcher msp = new ManagementObjectSearcher("SELECT * FROM MSFT_SIPApplicationSetting");
			foreach (ManagementObject mProp in msp.Get())
			{
				if (mProp["Name"] != null && mProp["Name"].ToString() == ApplicationName)
				{
					mProp.Delete();
				}
			}
		}
	}
}
