/*
 * Declares value types for 802.11 wireless adapter data: a struct of frame counters, status codes
 * for this library's calls, and enums for authentication mode, WEP status, infrastructure mode and
 * network type.
 */
namespace CyreZo
{
	public struct  DOT_11_STATS
	{
		/// <summary>
		/// Length is an int ahead of the counters, while every counter after it is a 64-bit long.
		/// </summary>
		public int Length;
		public long TransmittedFragmentCount;
		public long MulticastTransmittedFrameCount;
		public long FailedCount;
		public long RetryCount;
		public long MultipleRetryCount;
		public long RTSSuccessCount;
		public long RTSFailureCount;
		public long ACKFailureCount;
		public long FrameDuplicateCount;
		public long ReceivedFragmentCount;
		public long MulticastReceivedFrameCount;
		public long FCSErrorCount;
	};

	/// <summary>
	/// The return status AND the error message returned
	/// by this library
	/// </summary>
	public enum NDISStatus
	{
		/// <summary>
		/// Zero means success; each other value names one kind of failure.
		/// </summary>
		SUCCESS=0,
		Failure=1,
		InvalidArgument=2,
		OpenFailed=3,
		BindFailed=4,
		MemoryAllocFailed=5,
		EnumerateDevsFailed=6,
		OpenDeviceFailed=7,
		QueryOIDFailed=8,
		SetOIDFailed=9

	}

	public enum NDIS_802_11_AUTHENTICATION_MODE
	{
		Ndis802_11AuthModeOpen	=	0,
		Ndis802_11AuthModeShared,
		Ndis802_11AuthModeAutoSwitch,
		Ndis802_11AuthModeWPA,
		Ndis802_11AuthModeWPAPSK,
		Ndis802_11AuthModeWPANone,
		/// <summary>
		/// Members count up from the explicit 0, so this one equals 6.
		/// </summary>
		Ndis802_11AuthModeMax
	}

	public enum NDIS_802_11_WEP_STATUS
	{
		Ndis802_11WEPEnabled,
		Ndis802_11WEPDisabled,
		Ndis802_11WEPKeyAbsent,
		Ndis802_11WEPNotSupported
	}
	
	public enum NDIS_802_11_NETWORK_INFRASTRUCTURE
	{
		/// <summary>
		/// With no explicit values these members take 0, 1, 2 and 3 in order.
		/// </summary>
		Ndis802_11IBSS,
		Ndis802_11Infrastructure,
		Ndis802_11AutoUnknown,
		Ndis802_11InfrastructureMax
	}

	public enum NDIS_802_11_NETWORK_TYPE
	{
		Ndis802_11FH,
		Ndis802_11DS,
		Ndis802_11NetworkTypeMax
	}

}
