/*
 * Exercises an NDISPlugin end to end through PluginWorld. Each test opens the plug-in and waits
 * for its first autoscan, then connects with profiles built by profile. It checks the events it
 * waits for, the plug-in's properties and the adapter configuration read back through WMI. Event
 * codes are compared as plain numbers. Mid-test, Edit changes the world's lines to weaken or
 * remove access points or addresses, and Clear comes before the steps whose events are checked.
 */
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using CyreZo;
using Xunit;

namespace Tests
{
	public class ConnectionTests
	{
		/// <summary>
		/// DHCP, auto DNS and auto WINS default to false, so they are turned on here; a key makes
		/// the profile WEP with encryption, ASCII unless told hex.
		/// </summary>
		private static WLANProfile profile(string ssid, string key = null, WLANKeyType keyType = WLANKeyType.keyAscii)
		{
			WLANProfile profile = new WLANProfile { Name = ssid };
			profile.GeneralInformation.SSID = ssid;
			profile.GeneralInformation.TCPIPInformation.IPInformation.DHCPEnabled = true;
			profile.GeneralInformation.TCPIPInformation.DNSInformation.AutoDNSEnabled = true;
			profile.GeneralInformation.TCPIPInformation.WINSInformation.AutoWINSEnabled = true;
			if (key != null)
			{
				profile.SecurityInformation.NetworkAuthentication = WLANAuthMode.authWEP;
				profile.SecurityInformation.DataEncryption = WLANDataEncr.encrAvailable;
				profile.EncryptionInformation.Key = key;
				profile.EncryptionInformation.KeyType = keyType;
			}
			return profile;
		}

		/// <summary>
		/// Returns the same world so it can sit inside using; each test starts only after code
		/// 11003 has arrived.
		/// </summary>
		private static PluginWorld openAndScan(PluginWorld world)
		{
			world.Plugin.OpenDevice();
			world.WaitFor("NetworksAutoScanned", 11003);
			return world;
		}

		[Fact]
		public void ConnectAppliesTheProfilesStaticSettings()
		{
			using (PluginWorld world = openAndScan(new PluginWorld()))
			{
				WLANProfile open = profile("Open");
				TCPIPInfo tcpip = open.GeneralInformation.TCPIPInformation;
				// One chained assignment turns all three automatic settings off, so the static
				// values below are the ones applied.
				tcpip.IPInformation.DHCPEnabled = tcpip.DNSInformation.AutoDNSEnabled = tcpip.WINSInformation.AutoWINSEnabled = false;
				tcpip.IPInformation.IPAddress = "192.0.2.77";
				tcpip.IPInformation.SubnetMask = "255.255.255.0";
				tcpip.IPInformation.DefaultGateway = "192.0.2.1";
				tcpip.DNSInformation.PrimaryDNSServer = "192.0.2.53";
				tcpip.DNSInformation.SecondaryDNSServer = "192.0.2.54";
				tcpip.WINSInformation.PrimaryWINSServer = "192.0.2.55";

				Assert.True(world.Plugin.Connect(open));

				world.WaitFor("ConnectionStateChanged", 10209);
				Assert.Equal(NetworkStateType.stateAssociated, world.WaitFor("NetworkStateChanged", 10602));
				Assert.Equal("Open", ((WLANNetwork)world.Plugin.Selected).SSID);
				// Single fails the test unless exactly one configuration carries the adapter's
				// description.
				ManagementObject configuration = new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances()
					.Cast<ManagementObject>().Single(mo => (string)mo.Properties["Description"].Value == PluginWorld.Adapter);
				Assert.False((bool)configuration.Properties["DHCPEnabled"].Value);
				Assert.Equal(new[] { "192.0.2.77" }, configuration.Properties["IPAddress"].Value);
				Assert.Equal(new[] { "255.255.255.0" }, configuration.Properties["IPSubnet"].Value);
				Assert.Equal(new[] { "192.0.2.1" }, configuration.Properties["DefaultIPGateway"].Value);
				// Primary then secondary DNS come back as one array in that order, while WINS
				// comes back as a single string.
				Assert.Equal(new[] { "192.0.2.53", "192.0.2.54" }, configuration.Properties["DNSServerSearchOrder"].Value);
				Assert.Equal("192.0.2.55", configuration.Properties["WINSPrimaryServer"].Value);
			}
		}

		[Fact]
		public void ConnectNeedsTheKeyAndAnAccessPointInRange()
		{
			using (PluginWorld world = openAndScan(new PluginWorld()))
			{
				// The same Secure network accepts an ASCII key and a hex key.
				Assert.True(world.Plugin.Connect(profile("Secure", "abcde")));
				Assert.True(world.Plugin.Connect(profile("Secure", "6162636465", WLANKeyType.keyHex)));
				world.Clear();

				// A wrong key fails, is reported through both events and leaves nothing selected;
				// an empty key and an SSID out of range fail as well.
				Assert.False(world.Plugin.Connect(profile("Secure", "wrong")));
				world.WaitFor("ConnectionStateChanged", 10204);
				world.WaitFor("NetworkStateChanged", 10603);
				Assert.Null(world.Plugin.Selected);
				Assert.False(world.Plugin.Connect(profile("Secure", "")));
				Assert.False(world.Plugin.Connect(profile("Elsewhere")));
			}
		}

		[Fact]
		public void PollingFollowsTheConnectionUntilTheAccessPointIsGone()
		{
			using (PluginWorld world = openAndScan(new PluginWorld()))
			{
				Assert.True(world.Plugin.Connect(profile("Open")));

				world.WaitFor("ConnectionStateChanged", 10202);
				Assert.Equal("192.0.2.60", world.Plugin.ConnectInfo.IPAddress);
				Assert.Equal(NetworkStateType.stateConnected, world.Plugin.ActiveState);
				// Traffic is matched on its sent/received text and signal on its bar count.
				world.WaitFor("TrafficOccurred", 0, traffic => traffic.Equals("56/70"));
				world.WaitFor("SignalStrengthChanged", 0, bars => bars.Equals(SignalStrengthType.signalFourBars));
				// Weakening the access point from -50 to -100 drops the reported signal from four
				// bars to two.
				world.Edit("ap|Open|00fa4d032844|-50|", "ap|Open|00fa4d032844|-100|");
				world.WaitFor("SignalStrengthChanged", 0, bars => bars.Equals(SignalStrengthType.signalTwoBars));
				// Renaming the SSID takes the access point away, which the connection event
				// reports.
				world.Edit("ap|Open|", "ap|Gone|");
				world.WaitFor("ConnectionStateChanged", 10204);
			}
		}

		[Fact]
		public void HibernationForgetsTheNetworkAndForgivesOneLostSignal()
		{
			using (PluginWorld world = openAndScan(new PluginWorld()))
			{
				Assert.True(world.Plugin.Connect(profile("Open")));
				world.Clear();

				// Hibernating clears the selection, starts a new autoscan and leaves the WZCSVC
				// service stopped.
				Assert.True(world.Plugin.SetHibernateStandByVariables());

				Assert.Null(world.Plugin.Selected);
				world.WaitFor("NetworksAutoScanned", 11003);
				Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("WZCSVC").Status);

				// Without an address the connection stays associated, where only the signal is watched.
				world.Edit("192.0.2.60", "");
				Assert.True(world.Plugin.Connect(profile("Open")));
				world.Clear();
				world.Plugin.IsCallFromHibernate = true;
				world.Edit("ap|Open|", "ap|Gone|");
				// Polls for at most 50 × 100 ms, five seconds, until the plug-in clears the flag.
				for (int i = 0; i < 50 && world.Plugin.IsCallFromHibernate; i++)
					Thread.Sleep(100);
				Assert.False(world.Plugin.IsCallFromHibernate);
				// No connection event has come by the time the flag clears, so the first lost
				// signal after a wake goes unreported and the loss shows up only afterwards.
				Assert.Equal(0, world.Count("ConnectionStateChanged"));
				world.WaitFor("ConnectionStateChanged", 10204);
			}
		}
	}
}
