/*
 * Picks one adapter configuration from WMI, wraps it in a NetworkAdapter and drives an NDISPlugin
 * by hand from the console. Main chooses the adapter, subscribes print to each plug-in event and
 * then loops over input lines. For each line, run sends the first word to one plug-in call and
 * returns the text to echo; for connect it builds a WLANProfile through profile, which reads
 * key=value words through option. Nothing touches the device until an open or wake command
 * arrives, and any exception other than NetworkSelectionException ends the program.
 */
using System;
using System.Linq;
using System.Management;
using CyreZo;

namespace Example
{
	/// <summary>
	/// The connection manager's part: finds the wireless adapter through WMI, hands it to an
	/// NDISPlugin, prints every event on one line and runs one command a line from standard input.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			NetworkAdapter adapter = null;
			// Every instance is visited, but the adapter == null test keeps the first match. An
			// argument must equal the Description or SettingID exactly; without one the test is
			// case-sensitive, so "USB WLAN Card" matches and "wireless card" does not.
			foreach (ManagementObject mo in new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances())
			{
				string description = (string)mo.Properties["Description"].Value, guid = (string)mo.Properties["SettingID"].Value;
				if (adapter == null && (args.Length > 0 ? args[0] == description || args[0] == guid
					: description.Contains("Wireless") || description.Contains("WLAN")))
					adapter = new NetworkAdapter { Name = description, DescriptiveName = description, ClassGUID = guid };
			}
			if (adapter == null)
			{
				Console.WriteLine("No wireless adapter found.");
				return;
			}
			Console.WriteLine("Adapter: " + adapter.DescriptiveName + " " + adapter.ClassGUID);

			NDISPlugin plugin = new NDISPlugin { Device = adapter };
			plugin.DeviceInitialized += (type, code, message) => print("DeviceInitialized", code, message);
			plugin.ConnectionStateChanged += (type, code, message) => print("ConnectionStateChanged", code, message);
			plugin.NetworkSelected += (type, code, message) => print("NetworkSelected", code, message);
			plugin.NetworkStateChanged += (type, code, message, state) => print("NetworkStateChanged", code, message + " " + state);
			plugin.NetworksAutoScanned += (type, networks, code, message) => print("NetworksAutoScanned", code, message + " "
				+ (networks == null ? "no networks" : string.Join(", ", networks.Select(n => ((WLANNetwork)n).SSID))));
			plugin.SignalStrengthChanged += (type, strength) => print("SignalStrengthChanged", 0, strength.ToString());
			plugin.TrafficOccurred += (type, sent, recd) => print("TrafficOccurred", 0, "sent " + sent + " received " + recd);

			string line;
			// ReadLine gives null at end of input, which ends the loop like quit; the trim lets "
			// quit " count as well.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// Dropping empty entries keeps repeated spaces from making empty words, and a
				// blank line gives none and is skipped, so words[0] always exists in run.
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;
				try
				{
					Console.WriteLine("> " + line.Trim() + ": " + run(plugin, words));
				}
				catch (NetworkSelectionException ex)
				{
					Console.WriteLine("> " + line.Trim() + ": NetworkSelectionException " + ex.Code + " " + ex.Message);
				}
			}
		}

		private static void print(string name, int code, string message)
		{
			Console.WriteLine("{0:HH:mm:ss} {1} {2} {3}", DateTime.Now, name, code, message);
		}

		private static string run(NDISPlugin plugin, string[] words)
		{
			// Only the first word picks the command, matched case-sensitively; later words matter
			// only to connect and radio.
			switch (words[0])
			{
				case "open":
					return plugin.OpenDevice().ToString();
				case "scan":
					Network[] networks = plugin.ScanForNetworks();
					if (networks == null)
						return "no networks (radio off?)";
					foreach (WLANNetwork n in networks)
						Console.WriteLine("  {0} {1} {2} channel {3} {4} {5}", n.SSID, n.MACAddress, n.SignalStrength, n.Channel,
							n.IsSecured ? "secured" : "open", n.OperatingMode);
					return networks.Length + " networks";
				case "connect":
					// Without an SSID word the usage text comes back and Connect is not called.
					return words.Length > 1 ? plugin.Connect(profile(words)).ToString() : "connect <ssid> [key=K] [hex] [adhoc] [ip=A mask=M gw=G] [dns=D] [wins=W]";
				case "disconnect":
					return plugin.Disconnect().ToString();
				case "radio":
					// Anything but "radio on", including "radio" alone, turns the radio off; the
					// reply reads Enabled back, so it shows what the plug-in reports.
					plugin.Enabled = words.Length > 1 && words[1] == "on";
					return "radio " + (plugin.Enabled ? "on" : "off");
				case "hibernate":
					return plugin.SetHibernateStandByVariables().ToString();
				case "wake":
					// The flag is set before OpenDevice, so the open runs with it already true.
					plugin.IsCallFromHibernate = true;
					return plugin.OpenDevice().ToString();
				case "pause":
					return plugin.PauseProcess().ToString();
				case "resume":
					return plugin.ResumeProcess().ToString();
				case "status":
					return string.Format("state {0}, selected {1}, IP {2}, radio {3}, selection {4}", plugin.ActiveState,
						plugin.Selected == null ? "none" : ((WLANNetwork)plugin.Selected).SSID, plugin.ConnectInfo.IPAddress,
						plugin.Enabled ? "on" : "off", plugin.ModeOfSelection);
				case "select":
					return plugin.SelectNetwork(plugin.Selected).ToString();
				case "close":
					return plugin.CloseDevice().ToString();
				default:
					return "unknown command";
			}
		}

		/// <summary>
		/// The profile of: connect ssid [key=K] [hex] [adhoc] [ip=A mask=M gw=G] [dns=D] [wins=W]
		/// </summary>
		private static WLANProfile profile(string[] words)
		{
			WLANProfile profile = new WLANProfile { Name = words[1] };
			profile.GeneralInformation.SSID = words[1];
			// Contains looks at every word, so "connect adhoc" gives an ad hoc profile named
			// adhoc.
			profile.GeneralInformation.OperatingMode = words.Contains("adhoc") ? WLANOpMode.opModeIBSS : WLANOpMode.opModeInfrastructure;

			string key = option(words, "key");
			// Without key= the security settings keep their enum defaults, open authentication and
			// no encryption; "key=abcde" gives WEP with key abcde, ASCII unless the word hex is
			// present.
			if (key != null)
			{
				profile.SecurityInformation.NetworkAuthentication = WLANAuthMode.authWEP;
				profile.SecurityInformation.DataEncryption = WLANDataEncr.encrAvailable;
				profile.EncryptionInformation.Key = key;
				profile.EncryptionInformation.KeyType = words.Contains("hex") ? WLANKeyType.keyHex : WLANKeyType.keyAscii;
			}

			TCPIPInfo tcpip = profile.GeneralInformation.TCPIPInformation;
			tcpip.IPInformation.IPAddress = option(words, "ip");
			tcpip.IPInformation.SubnetMask = option(words, "mask");
			tcpip.IPInformation.DefaultGateway = option(words, "gw");
			tcpip.IPInformation.DHCPEnabled = tcpip.IPInformation.IPAddress == null;
			tcpip.DNSInformation.PrimaryDNSServer = option(words, "dns");
			tcpip.DNSInformation.AutoDNSEnabled = tcpip.DNSInformation.PrimaryDNSServer == null;
			tcpip.WINSInformation.PrimaryWINSServer = option(words, "wins");
			tcpip.WINSInformation.AutoWINSEnabled = tcpip.WINSInformation.PrimaryWINSServer == null;
			return profile;
		}

		private static string option(string[] words, string name)
		{
			// The first word starting with name= wins and the text after = is its value, so "key="
			// gives an empty string, not null, and still counts as a key, while "ipx=1" does not
			// match ip.
			return words.Where(w => w.StartsWith(name + "=")).Select(w => w.Substring(name.Length + 1)).FirstOrDefault();
		}
	}
}
