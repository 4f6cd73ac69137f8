/*
 * Runs NDISPlugin against the world file that PluginWorld writes, and checks what opening,
 * scanning, disconnecting, pausing and closing do through return values and through the events
 * recorded with their codes. Each test builds a fresh PluginWorld in a using block, so the device
 * is closed and the world file deleted even when an assertion fails.
 */
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using CyreZo;
using Xunit;

namespace Tests
{
	public class DeviceTests
	{
		[Fact]
		public void OpenStopsZeroConfigDisassociatesOtherCardsAndReportsReady()
		{
			using (PluginWorld world = new PluginWorld())
			{
				// The world file lists the other card as associated with "Open" before anything
				// runs, so this checks the starting point that opening must change.
				Assert.Contains(PluginWorld.OtherCard, PluginWorld.AssociatedCards());

				Assert.True(world.Plugin.OpenDevice());

				// The disassociation and service checks below run only after the initialization
				// event has been recorded.
				world.WaitFor("DeviceInitialized", 10004);
				Assert.DoesNotContain(PluginWorld.OtherCard, PluginWorld.AssociatedCards());
				// The world lists WZCSVC as running, so Stopped here is only reached through
				// opening.
				Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("WZCSVC").Status);
				// Opening a device that is already open still returns true.
				Assert.True(world.Plugin.OpenDevice());
			}
			// "{FF}" matches no adapter line in the world file, and opening then returns false.
			using (PluginWorld world = new PluginWorld("{FF}"))
				Assert.False(world.Plugin.OpenDevice());
		}

		[Fact]
		public void AutoScanReportsEveryAccessPointInRange()
		{
			using (PluginWorld world = new PluginWorld())
			{
				world.Plugin.OpenDevice();

				// Four is the number of ap lines in the world file.
				world.WaitFor("NetworksAutoScanned", 11003, networks => networks is Network[] && ((Network[])networks).Length == 4);
			}
		}

		[Fact]
		public void ScanDescribesEachAccessPointAndNeedsTheRadio()
		{
			using (PluginWorld world = new PluginWorld())
			{
				world.Plugin.OpenDevice();

				WLANNetwork[] networks = world.Plugin.ScanForNetworks().Cast<WLANNetwork>().ToArray();

				WLANNetwork open = networks.Single(n => n.SSID == "Open");
				Assert.Equal("00:FA:4D:03:28:44", open.MACAddress);
				Assert.Equal(SignalStrengthType.signalFourBars, open.SignalStrength);
				Assert.Equal(6, open.Channel);
				Assert.False(open.IsSecured);
				Assert.Equal(WLANOpMode.opModeInfrastructure, open.OperatingMode);
				Assert.True(networks.Single(n => n.SSID == "Secure").IsSecured);
				Assert.Equal(0, networks.Single(n => n.SSID == "Fast").Channel);
				Assert.Equal(WLANOpMode.opModeIBSS, networks.Single(n => n.SSID == "Peer").OperatingMode);

				// With the radio disabled a scan returns null rather than an empty array, and
				// re-enabling brings all four access points back.
				world.Plugin.Enabled = false;
				Assert.Null(world.Plugin.ScanForNetworks());
				world.Plugin.Enabled = true;
				Assert.Equal(4, world.Plugin.ScanForNetworks().Length);
			}
		}

		[Fact]
		public void DisconnectReportsTheConnectionAndNetworkGone()
		{
			using (PluginWorld world = new PluginWorld())
			{
				world.Plugin.OpenDevice();

				Assert.True(world.Plugin.Disconnect());

				world.WaitFor("ConnectionStateChanged", 10204);
				// WaitFor hands back the event's state argument, so the state itself can be
				// compared.
				Assert.Equal(NetworkStateType.stateUnassociated, world.WaitFor("NetworkStateChanged", 10603));
			}
		}

		[Fact]
		public void PauseStopsPollingUntilResume()
		{
			using (PluginWorld world = new PluginWorld())
			{
				// Pausing before the device is opened is refused.
				Assert.False(world.Plugin.PauseProcess());
				world.Plugin.OpenDevice();
				world.WaitFor("NetworksAutoScanned", 11003);

				Assert.True(world.Plugin.PauseProcess());
				// Events raised in the first 1.5 seconds after pausing are cleared away, so only
				// the following 2.5 seconds must pass without an auto-scan.
				Thread.Sleep(1500);
				world.Clear();
				Thread.Sleep(2500);
				Assert.Equal(0, world.Count("NetworksAutoScanned"));

				Assert.True(world.Plugin.ResumeProcess());
				world.WaitFor("NetworksAutoScanned", 11003);
			}
		}

		[Fact]
		public void CloseReportsNoNetworksGivesOtherCardsTheirNetworkBackAndLetsTheDeviceOpenAgain()
		{
			using (PluginWorld world = new PluginWorld())
			{
				world.Plugin.OpenDevice();
				world.WaitFor("NetworksAutoScanned", 11003);
				// WaitFor matches any recorded event, old ones included, so clearing makes the
				// next wait see only events raised by closing.
				world.Clear();

				Assert.True(world.Plugin.CloseDevice());

				// Closing reports an auto-scan with no networks; the accept filter sees the null,
				// and WaitFor returns an empty string for it.
				world.WaitFor("NetworksAutoScanned", 11003, networks => networks == null);
				Assert.Contains(PluginWorld.OtherCard, PluginWorld.AssociatedCards());
				world.Clear();

				Assert.True(world.Plugin.OpenDevice());
				world.WaitFor("NetworksAutoScanned", 11003, networks => networks is Network[]);
			}
		}
	}
}
