/*
 * Defines what host and plug-ins agree on: the event delegates, the Device handed to a plug-in,
 * the abstract DevicePlugin base with its protected state, one small interface per capability, and
 * the exception that carries a numeric code. A plug-in such as NDISPlugin derives from the base
 * and implements the interfaces it supports. Every delegate starts with the NetworkType that
 * raised it.
 */
using System;

namespace CyreZo
{
	#region Delegates
	/// <summary>
	/// Shared by DeviceInitialized, ConnectionStateChanged and NetworkSelected; the int code is
	/// passed through as is, and the console prints it next to the message.
	/// </summary>
	public delegate void StateChangedDelegate(NetworkType type, int code, string message);
	public delegate void TrafficOccurredDelegate(NetworkType type, int sent, int recd);
	public delegate void NetworkStateChangedDelegate(NetworkType type, int code, string message, NetworkStateType newState);
	public delegate void NetworksAutoScannedDelegate(NetworkType type, Network[] networks, int code, string message);
	public delegate void SignalStrengthDelegate(NetworkType type, SignalStrengthType strength);
	#endregion

	#region Devices
	/// <summary>
	/// A device of the host, as it hands it to a plug-in
	/// </summary>
	public class Device
	{
		public string Name { get; set; }
		public string DescriptiveName { get; set; }
	}

	public class NetworkAdapter : Device
	{
		public string ClassGUID { get; set; }
	}

	/// <summary>
	/// The base of every device plug-in: the host hands it a Device, then opens, pauses and closes it.
	/// </summary>
	public abstract class DevicePlugin
	{
		/// <summary>
		/// State kept for subclasses; the base itself touches only device, through Device, whose
		/// setter takes any value, null included.
		/// </summary>
		protected Device device;
		protected string pluginId;
		protected bool isReady;
		protected bool enabled;
		protected string profileName;
		protected Profile zmProfile;

		public Device Device
		{
			get
			{
				return this.device;
			}
			set
			{
				this.device = value;
			}
		}

		public abstract event StateChangedDelegate DeviceInitialized;

		public abstract bool OpenDevice();
		public abstract bool CloseDevice();
		public abstract bool PauseProcess();
		public abstract void RefreshDeviceData();
		public abstract bool ResumeProcess();
	}
	#endregion

	#region Interfaces
	public interface IConnection
	{
		CurrentConnectionInfo ConnectInfo { get; }
		event StateChangedDelegate ConnectionStateChanged;
		bool Disconnect();
		bool AbortConnection();
		bool Connect(Profile profile);
	}

	public interface IWirelessNetworkState
	{
		event SignalStrengthDelegate SignalStrengthChanged;
		event TrafficOccurredDelegate TrafficOccurred;
		/// <summary>
		/// Has a setter as well as a getter, so the host can also write the state.
		/// </summary>
		NetworkStateType ActiveState { get; set; }
	}

	public interface INetworkState
	{
		event NetworkStateChangedDelegate NetworkStateChanged;
	}

	public interface INetworkSelection
	{
		Network[] ScanForNetworks();
		event StateChangedDelegate NetworkSelected;
		Network Selected { get; }
		NetworkSelectionMode ModeOfSelection { get; set; }
		bool SelectNetwork(Network newNetwork);
	}

	public interface IAutoscanNetworks
	{
		event NetworksAutoScannedDelegate NetworksAutoScanned;
	}

	public interface IRadio
	{
		bool Enabled { get; set; }
	}

	public interface IHibernationStandBy
	{
		bool IsCallFromHibernate { get; set; }
		bool SetHibernateStandByVariables();
	}
	#endregion

	#region Exceptions
	public class NetworkSelectionException : Exception
	{
		private int code;

		/// <summary>
		/// The code travels beside the message and is read back through Code.
		/// </summary>
		public NetworkSelectionException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public int Code
		{
			get
			{
				return this.code;
			}
		}
	}
	#endregion
}
