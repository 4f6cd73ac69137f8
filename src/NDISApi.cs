/*
 * Declares the P/Invoke entry points of NDISApi.dll and of the Windows GetIfTable call, with the
 * structures whose memory layout they share. Strings inside the structures are fixed-size ANSI
 * buffers, so field order and sizes must match the native side byte for byte. Lists come back as a
 * pointer and a count that the caller walks itself.
 */
using System;
using System.Runtime.InteropServices;

namespace CyreZo
{
	#region NDIS user-mode library
	/// <summary>
	/// The calls of the NDIS user-mode library. Every call but WLANInit, WLANEnumerateDevices and
	/// WLANOpenNdisDevice works on the device that WLANOpenNdisDevice opened.
	/// </summary>
	public static class NDISApi
	{
		private const string library = "NDISApi.dll";

		[DllImport(library)] public static extern NDISStatus WLANInit();
		/// <summary>
		/// Gives a pointer and a count rather than an array, so the caller marshals each NDISDevice
		/// entry on its own.
		/// </summary>
		[DllImport(library)] public static extern NDISStatus WLANEnumerateDevices(out IntPtr devices, out int count);
		[DllImport(library)] public static extern NDISStatus WLANOpenNdisDevice(string deviceName);
		[DllImport(library)] public static extern NDISStatus WLANCloseDevHandle();
		[DllImport(library)] public static extern NDISStatus WLANGetSSId(ref string ssid);
		[DllImport(library)] public static extern NDISStatus WLANSetSSId(ref string ssid, ref int length);
		[DllImport(library)] public static extern NDISStatus WLANDisassociate();
		[DllImport(library)] public static extern NDISStatus WLANGetAPList(out IntPtr accessPoints, out int count);
		[DllImport(library)] public static extern NDISStatus WLANGetAssociatedAP(ref string macAddress);
		[DllImport(library)] public static extern NDISStatus WLANGetSignalStrength(ref int rssi);
		[DllImport(library)] public static extern NDISStatus WLANRemoveWEPKey(ref int keyIndex);
		/// <summary>
		/// The bool marshals as a 4-byte Win32 BOOL by default, and the ref ints let the library
		/// write values back.
		/// </summary>
		[DllImport(library)] public static extern NDISStatus WLANSetWEPKey(string key, int keyIndex, ref int authenticationMode, ref int wepStatus, bool isHex);
		[DllImport(library)] public static extern NDISStatus WLANSetNetworkMode(ref NDIS_802_11_NETWORK_INFRASTRUCTURE mode);
		[DllImport(library)] public static extern NDISStatus WLANSetPowerMode(ref int powerMode);
	}

	/// <summary>
	/// One access point of the list that WLANGetAPList returns
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public class AccessPointList
	{
		/// <summary>
		/// 33 bytes hold at most 32 characters plus the terminating null, and the MAC buffer holds
		/// 12. After 33+13=46 bytes and 2 bytes of padding, Rssi sits at offset 48, so one entry
		/// takes 64 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string SSID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] public string MACAddress;
		public int Rssi;
		public int Channel;
		public int IsInfrastructure;
		public int Secured;
	}

	/// <summary>
	/// One device of the list that WLANEnumerateDevices returns
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public class NDISDevice
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DeviceDescription;
	}
	#endregion

	#region IP helper
	public static class Win32Lib
	{
		/// <summary>
		/// With a buffer that is too small, GetIfTable returns ERROR_INSUFFICIENT_BUFFER and writes
		/// the needed size to pdwSize, so a first call sizes the buffer; 0 means success, and
		/// bOrder sorts the rows by index.
		/// </summary>
		[DllImport("iphlpapi.dll")]
		public static extern int GetIfTable(IntPtr pIfTable, ref uint pdwSize, bool bOrder);
	}

	/// <summary>
	/// One row of the interface table, in the layout of Windows (860 bytes)
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MIB_IFROW
	{
		/// <summary>
		/// 512 bytes are 256 UTF-16 characters of interface name, kept as raw bytes;
		/// 512+20+8+64+256 make up the row.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] wszName;
		public uint dwIndex;
		public uint dwType;
		public uint dwMtu;
		public uint dwSpeed;
		public uint dwPhysAddrLen;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] bPhysAddr;
		public uint dwAdminStatus;
		public uint dwOperStatus;
		public uint dwLastChange;
		/// <summary>
		/// Octet counts are 32-bit and wrap to 0 after 4,294,967,295 bytes.
		/// </summary>
		public uint dwInOctets;
		public uint dwInUcastPkts;
		public uint dwInNUcastPkts;
		public uint dwInDiscards;
		public uint dwInErrors;
		public uint dwInUnknownProtos;
		public uint dwOutOctets;
		public uint dwOutUcastPkts;
		public uint dwOutNUcastPkts;
		public uint dwOutDiscards;
		public uint dwOutErrors;
		public uint dwOutQLen;
		public uint dwDescrLen;
		/// <summary>
		/// Only the first dwDescrLen bytes hold the ANSI description.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] bDescr;
	}
	#endregion
}
