using System;
using System.Management;

namespace ZMUtilities
{
	/// <summary>
	/// Reads what the host knows of its network adapters, through WMI
	/// </summary>
	public static class DevicesUtil
	{
		/// <summary>
		/// The DHCP state and the first IP address of the adapter configuration whose Description
		/// is the given name; false and empty strings when there is none.
		/// </summary>
		public static void getDHCPData(string name, out bool dhcpEnabled, out string dhcpServer, out string ipAddress)
		{
			dhcpEnabled = false;
			dhcpServer = ipAddress = "";

			foreach (ManagementObject mo in new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances())
				if (mo.Properties["Description"].Value.ToString() == name)
				{
					dhcpEnabled = (bool)mo.Properties["DHCPEnabled"].Value;
					dhcpServer = (string)mo.Properties["DHCPServer"].Value ?? "";
					string[] addresses = (string[])mo.Properties["IPAddress"].Value;
					if (addresses != null && addresses.Length > 0)
						ipAddress = addresses[0];
					break;
				}
		}

		/// <summary>
		/// The MAC address (00:FA:4D:03:28:44) of the access point that the adapter with this
		/// SettingID is associated with; "" when there is none.
		/// </summary>
		public static string getAPMacAddress(string classGUID)
		{
			string description = null;

			foreach (ManagementObject mo in new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances())
				if ((string)mo.Properties["SettingID"].Value == classGUID)
					description = (string)mo.Properties["Description"].Value;

			foreach (ManagementObject mo in new ManagementClass(@"root\WMI:MSNdis_80211_BaseServiceSetIdentifier").GetInstances())
				if ((string)mo.Properties["InstanceName"].Value == description)
					return BitConverter.ToString((byte[])mo.Properties["Ndis80211MacAddress"].Value).Replace('-', ':');

			return "";
		}
	}
}
