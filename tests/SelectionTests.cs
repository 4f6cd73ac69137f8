/*
 * Checks that NDISPlugin refuses to select a network and leaves selection in manual mode.
 */
using CyreZo;
using Xunit;

namespace Tests
{
	public class SelectionTests
	{
		[Fact]
		public void SelectNetworkIsRefusedAndSelectionStaysManual()
		{
			NDISPlugin plugin = new NDISPlugin { Device = new NetworkAdapter { Name = "Wireless", DescriptiveName = "Wireless", ClassGUID = "{0}" } };

			// The refusal comes as a NetworkSelectionException carrying code 10401, without the
			// device ever being opened.
			NetworkSelectionException ex = Assert.Throws<NetworkSelectionException>(() => plugin.SelectNetwork(new WLANNetwork()));

			Assert.Equal(10401, ex.Code);
			Assert.Equal(NetworkSelectionMode.modeManual, plugin.ModeOfSelection);
		}
	}
}
