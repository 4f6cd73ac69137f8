/*
 * Holds the data that passes between host and plug-ins: small enums, the Network and WLANNetwork
 * descriptions a scan yields, and the WLANProfile tree that Connect takes. Each nested part of a
 * profile is created along with its owner and exposed get-only, so it is never null and is filled
 * in place. Enum fields start at their first member, so a new profile is infrastructure, open
 * authentication, no encryption and ASCII key, and its DHCP, auto DNS and auto WINS flags are all
 * false.
 */
using System.Collections.Generic;

namespace CyreZo
{
	#region Enumerations
	public enum NetworkType
	{
		typeWireless
	}

	public enum NetworkStateType
	{
		stateUnassociated,
		stateAssociated,
		stateConnected
	}

	public enum SignalStrengthType
	{
		/// <summary>
		/// Members run from 0 to 5, so the integer value equals the number of bars.
		/// </summary>
		signalZeroBars,
		signalOneBar,
		signalTwoBars,
		signalThreeBars,
		signalFourBars,
		signalFiveBars
	}

	public enum NetworkSelectionMode
	{
		/// <summary>
		/// Manual is the only selection mode.
		/// </summary>
		modeManual
	}

	public enum WLANOpMode
	{
		opModeInfrastructure,
		opModeIBSS
	}

	public enum WLANAuthMode
	{
		authOpen,
		authWEP,
		authWPA,
		authWPAPSK
	}

	public enum WLANDataEncr
	{
		encrUnavailable,
		encrAvailable
	}

	public enum WLANNetworkType
	{
		networkB
	}

	public enum WLANKeyType
	{
		keyAscii,
		keyHex
	}
	#endregion

	#region Networks
	public class Network
	{
		public NetworkType TypeOfNetwork { get; set; }
		public string VolumeUnit { get; set; }
		public NetworkStateType State { get; set; }
	}

	public class WLANNetwork : Network
	{
		public string SSID { get; set; }
		public string MACAddress { get; set; }
		public SignalStrengthType SignalStrength { get; set; }
		public int Channel { get; set; }
		public bool IsSecured { get; set; }
		public WLANOpMode OperatingMode { get; set; }
		public WLANDataEncr DataEncryption { get; set; }
		public WLANAuthMode AuthenticationMode { get; set; }
		public WLANSupportedNetworks SupportedNetworks { get; } = new WLANSupportedNetworks();
	}

	/// <summary>
	/// The 802.11 network types that an access point supports
	/// </summary>
	public class WLANSupportedNetworks
	{
		private Dictionary<WLANNetworkType, bool> support = new Dictionary<WLANNetworkType, bool>();

		public void setSupport(WLANNetworkType type, bool isSupported)
		{
			// Setting a type again overwrites its entry rather than throwing.
			this.support[type] = isSupported;
		}
	}

	/// <summary>
	/// What the plug-in knows of the connection it holds
	/// </summary>
	public class CurrentConnectionInfo
	{
		/// <summary>
		/// Stays null until a plug-in sets it.
		/// </summary>
		public string IPAddress { get; set; }
	}
	#endregion

	#region Profiles
	public class Profile
	{
		public string Name { get; set; }
	}

	public class WLANProfile : Profile
	{
		public WLANGeneralInfo GeneralInformation { get; } = new WLANGeneralInfo();
		public WLANSecurityInfo SecurityInformation { get; } = new WLANSecurityInfo();
		public WLANEncryptionInfo EncryptionInformation { get; } = new WLANEncryptionInfo();
	}

	public class WLANGeneralInfo
	{
		public string SSID { get; set; }
		public WLANOpMode OperatingMode { get; set; }
		public TCPIPInfo TCPIPInformation { get; } = new TCPIPInfo();
	}

	public class WLANSecurityInfo
	{
		public WLANAuthMode NetworkAuthentication { get; set; }
		public WLANDataEncr DataEncryption { get; set; }
	}

	public class WLANEncryptionInfo
	{
		public WLANKeyType KeyType { get; set; }
		public string Key { get; set; }
		public int KeyIndex { get; set; }
	}

	public class TCPIPInfo
	{
		public IPInfo IPInformation { get; } = new IPInfo();
		public DNSInfo DNSInformation { get; } = new DNSInfo();
		public WINSInfo WINSInformation { get; } = new WINSInfo();
	}

	public class IPInfo
	{
		/// <summary>
		/// False by default, so a profile that wants DHCP must set it, as both the test helper and
		/// the console profile do.
		/// </summary>
		public bool DHCPEnabled { get; set; }
		public string IPAddress { get; set; }
		public string SubnetMask { get; set; }
		public string DefaultGateway { get; set; }
	}

	public class DNSInfo
	{
		public bool AutoDNSEnabled { get; set; }
		public string PrimaryDNSServer { get; set; }
		/// <summary>
		/// Secondary servers stay null unless set; the console profile never sets them.
		/// </summary>
		public string SecondaryDNSServer { get; set; }
	}

	public class WINSInfo
	{
		public bool AutoWINSEnabled { get; set; }
		public string PrimaryWINSServer { get; set; }
		public string SecondaryWINSServer { get; set; }
	}
	#endregion
}
