/*
 * Drives a wireless network adapter through the NDISApi calls and reports its state to listeners
 * through events. OpenDevice first records and disassociates the wireless adapters it enumerates,
 * opens the configured adapter by its class GUID and starts a background polling thread.
 * CloseDevice stops that thread, closes the handle and reassociates the recorded adapters with
 * their saved SSIDs. RunNDISProcesses runs about once a second: with no current network it rescans
 * access points, otherwise it moves the current network from unassociated to associated to
 * connected using signal strength, the associated AP address and the IP address. Connect applies a
 * profile's mode, authentication, WEP key, SSID and TCP/IP settings, then waits for association.
 * Most state-changing members take lock(this), so scans, connects and each poll step run one at a
 * time over the shared currentNetwork, foundNetworks, curConInfo and prevConnections.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using System.Management;
using ZMUtilities;


namespace CyreZo
{
    /// <summary>
    /// This class is a plugin for NDIS devices. It uses NDISAPI calls to access
    /// and configure associated devices.
    /// </summary>
    public class NDISPlugin : DevicePlugin, IConnection, IWirelessNetworkState, INetworkState,
        INetworkSelection, IAutoscanNetworks, IRadio, IHibernationStandBy
    {
        #region Private Data

        private Thread		threadNDIS;	//used for signal strength/device polling
        /// <summary>
        /// Shared logger from BugsHandler.Instance; nearly every catch block in this class logs the
        /// exception here and carries on instead of rethrowing.
        /// </summary>
        private BugsHandler	bugHandler;
        /// <summary>
        /// Network the adapter is on, taken from foundNetworks by MAC address. Null means not
        /// associated, which makes the poll thread scan; Disconnect and
        /// SetHibernateStandByVariables set it to null.
        /// </summary>
        private Network		currentNetwork;
        /// <summary>
        /// Result of the most recent scan, written in getAPList's finally block (null when the scan
        /// failed) and searched by setCurrentNetwork to find the network for an associated AP
        /// address.
        /// </summary>
        private Network[]	foundNetworks;
        /// <summary>
        /// Adapters enumerated at open with the SSID each was using; filled by
        /// disconnectCurrentCons and consumed, then cleared, by connectPreviousCons during
        /// CloseDevice.
        /// </summary>
        private ConnectedNIC[] prevConnections;
        /// <summary>
        /// Manual-reset event the poll loop waits on with a one-second timeout, so setting it ends
        /// the loop within about a second. CloseDevice replaces it with a fresh unsignaled event.
        /// </summary>
        private ManualResetEvent shutdownDevice;
        private CurrentConnectionInfo	curConInfo;    // info for active connection
        /// <summary>
        /// Backing field for IsCallFromHibernate; the poll loop clears it after tolerating one
        /// zero-bar reading.
        /// </summary>
        private bool isHibernate;
        /// <summary>
        /// Set by the first OpenDevice so repeat opens skip initialization; cleared in
        /// CloseDevice's finally block.
        /// </summary>
        private bool openCalled;

        #endregion

        #region Structures
        /// <summary>
        /// One record per enumerated adapter: the device name used to reopen it, the description
        /// used for matching and logs, and the SSID to restore. A null or empty SSID makes
        /// connectPreviousCons skip it. Being a struct, elements are changed in place through
        /// prevConnections[i].
        /// </summary>
        private struct ConnectedNIC
        {
            public ConnectedNIC(string newName, string newDesc, string newSSID)
            {
                this.DevName = newName;
                this.DevDescription = newDesc;
                this.SSID = newSSID;
            }
            public string DevName;
            public string DevDescription;
            public string SSID;
        }
        #endregion



        /// <summary>
        /// Clears the scan list and tells autoscan listeners, asynchronously, that there are no
        /// networks, using code 11003.
        /// </summary>
        private void SetNetworksNull()
        {
            foundNetworks = null;
            this.onNetworksAutoScanned(foundNetworks, 11003, "Device Closed");
        }

        #region Methods

        #region Thread Methods
        public void RunNDISProcesses()	//This is the thread that periodically polls the device to update its state.
        {	
			// The outer try absorbs the ThreadAbortException raised when stopThread or CloseDevice
			// abort the thread after a join times out; the runtime raises it again at the end of
			// the catch, so the thread still ends.
			try
			{
				// Kept across iterations; the connected branch resets it to "" before each lookup
				// so a failed lookup reads as empty.
				string MACAddress = "";
				SignalStrengthType enNewStrength;
				// oldStrength holds the last reported value so SignalStrengthChanged fires only on
				// a change, e.g. four bars then four bars again raises nothing.
				SignalStrengthType oldStrength = enNewStrength = SignalStrengthType.signalZeroBars;
				// Last packet counts read from the interface table; reset together with the
				// strength once after the network is lost, so the next association starts from
				// zero.
				int sent=0, recd=0;

				// WaitOne returns false on timeout, so the body runs roughly every second and the
				// loop ends as soon as shutdownDevice is set.
				while (!shutdownDevice.WaitOne(1000, false))
				{
					// Serializes each poll step with Connect, Disconnect, scans and Enabled
					// changes. Disconnect and setCurrentNetwork take the same monitor again from
					// inside, which Monitor allows.
					lock(this)
					{
						try
						{
							// isReady is set by OpenDevice; Enabled reads the enabled field, which
							// only changes when the native call succeeds.
							if (isReady && Enabled)
							{ 
                                if (currentNetwork == null)      // not associated with any AP
								{    
									bugHandler.Log(LogInfoLevel.DEBUGINFO, "Not connected, scanning for networks...", "CyreZo");
									// Only true on the first unassociated pass after traffic was
									// seen, so the reset happens once per drop.
									if (sent > 0 || recd > 0)
									{
										oldStrength = enNewStrength = SignalStrengthType.signalZeroBars;
										sent = recd = 0;
									}
									foundNetworks = null;					// for auto scanning.
									// Turning the radio off then on calls WLANDisassociate and
									// then sets the SSID "00" before scanning. If disassociation
									// fails, enabled stays true and the second assignment makes no
									// native call.
									Enabled = false;
									Enabled = true;
									// The scan result replaces foundNetworks and is passed to
									// autoscan listeners; it is null when the native scan failed.
									getAPList(out foundNetworks);
									onNetworksAutoScanned(foundNetworks, 11003, "Auto scanning of networks completed.");
								}
								else	// associated with some ap		
								{       
                                    // A failed native read gives zero bars, which the associated
                                    // and connected branches below treat as a lost connection.
                                    getSignalStrength(ref enNewStrength);
									this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Signal Strength "+enNewStrength.ToString(), "CyreZo");
									if(oldStrength != enNewStrength)
									{
										oldStrength = enNewStrength;
										onSignalStrengthChanged(oldStrength);
									}

                                    // Networks built by getAPList start unassociated; here the
                                    // driver's associated AP address is read, and a formatted
                                    // address shorter than six characters counts as a failed
                                    // association.
                                    if (currentNetwork.State == NetworkStateType.stateUnassociated)	// attempt to check association
									{
										if(NDISApi.WLANGetAssociatedAP(ref MACAddress) == NDISStatus.SUCCESS)
										{							
											// E.g. "00fa4d032844" becomes "00:FA:4D:03:28:44"; an
											// empty reply stays "" and fails the length test.
											MACAddress = formatMACAddress(MACAddress);

											if (MACAddress.Length < 6)	// too small so failed
												Disconnect();
											else
											{					
                                                // The state is set on the current object before
                                                // setCurrentNetwork may replace currentNetwork with
                                                // the scan entry for this address, or with null when
                                                // no entry matches, in which case the next poll
                                                // scans again.
                                                currentNetwork.State = NetworkStateType.stateAssociated;
												setCurrentNetwork(MACAddress);
												// Any code other than 10202 makes
												// onConnectionStateChanged clear the IP address,
												// profile name and profile.
												onConnectionStateChanged(10209, "WLAN connect.<<" + MACAddress + ">>");
											}
										}
									}
                                    else if (currentNetwork.State == NetworkStateType.stateAssociated)	//attempt to check ip
									{
										// Reads packet counts for the interface whose description
										// contains the device's DescriptiveName.
										getNetworkTraffic(ref sent, ref recd);

										// The counts come from an unchecked uint-to-int cast, so
										// values above int.MaxValue turn negative and are not
										// reported; e.g. 3000000000 becomes -1294967296.
										if (sent > -1 && recd > -1)
											onTrafficOccurred(sent, recd);						
										
										//Check if ip is already given
										if ( curConInfo.IPAddress.Length > 0 &&
											curConInfo.IPAddress != "0.0.0.0" )
										{
											// The IP address was just filled by onTrafficOccurred
											// if DHCP data had one. The event with code 10202 is
											// raised whenever the AP query succeeds, while the
											// state moves to connected only for an address of six
											// or more characters.
											if(NDISApi.WLANGetAssociatedAP(ref MACAddress) == NDISStatus.SUCCESS)
											{
												MACAddress = formatMACAddress(MACAddress);

												if (MACAddress != "" &&  MACAddress.Length>5)
												{
                                                    currentNetwork.State = NetworkStateType.stateConnected;
												}
												
                                                onConnectionStateChanged(10202, "WLAN connect.<<" + MACAddress + ">>");
											}
										}
										
                                        // Zero bars disconnects unless the hibernation flag is
                                        // set, in which case one zero reading is tolerated and the
                                        // flag is cleared, so a second one disconnects.
                                        if (enNewStrength == SignalStrengthType.signalZeroBars)
                                        {
                                            if (this.IsCallFromHibernate)
                                                this.IsCallFromHibernate = false;
                                            else
                                                Disconnect();
                                        } 
									}
									else if (currentNetwork.State == NetworkStateType.stateConnected)	// already connected
									{
										// Same traffic reporting as the associated branch, so
										// listeners keep getting counts once connected.
										getNetworkTraffic(ref sent, ref recd);

										if (sent > -1 && recd > -1)
											onTrafficOccurred(sent, recd);
										
										if (enNewStrength == SignalStrengthType.signalZeroBars)
                                        {
                                            if (this.IsCallFromHibernate)
                                                this.IsCallFromHibernate = false;
                                            else
                                                Disconnect();
                                        }

										MACAddress = "";
										// The address comes from DevicesUtil by the adapter's
										// ClassGUID; an exception there also yields "", which
										// leads to Disconnect below.
										GetConnectedAPAddress(ref MACAddress);
										
										// currentNetwork is null once the zero-bar check above has disconnected.
										if(currentNetwork != null && MACAddress.Trim() == "")
											Disconnect();
									}
								}
							}
						}
						catch(Exception ex)
						{
							// A failing poll step is logged and the loop tries again on the next
							// tick.
							this.bugHandler.Log(ex, "CyreZo");
						}
					}
				}
			}
			catch(ThreadAbortException)
			{
			}
		}

        /// <summary>
        /// This will signal the NDIS update thread to stop itself. Use for internal plugin
        /// use ONLY. DON'T use to Close plug-in.
        /// </summary>
        public void stopThread()
        {
            // Resumes a suspended thread first, because a suspended thread cannot see the shutdown
            // event and the join would only time out. Then signals shutdown, waits up to 10 s,
            // aborts if the thread has not ended and waits up to 10 s more.
            try
            {
                //Check If thread is suspended, if yes resume it 
                if (threadNDIS.ThreadState == ThreadState.Suspended)
                {
                    ResumeProcess();
                }
                //By now thread must be runnning so inform to stop.
				if (threadNDIS.ThreadState == ThreadState.Running)
				{
					this.shutdownDevice.Set();
					if(!this.threadNDIS.Join(10000))
						this.threadNDIS.Abort();
					threadNDIS.Join(10000);
				}
            }
            catch (Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
        }

		/// <summary>
		/// A Thread object can be started only once, which is why CloseDevice builds a new thread
		/// for a later OpenDevice; this method resumes a suspended thread and starts an unstarted
		/// one.
		/// </summary>
		public void startThread()
		{
            try
            {
                //Check If thread is suspended, if yes resume it 
                if (threadNDIS.ThreadState == ThreadState.Suspended)
                {
                    ResumeProcess();
                }
                //Start the thread if it has not been started yet. The thread is a background one,
                //so its state holds the Unstarted bit beside Background.
				if ((threadNDIS.ThreadState & ThreadState.Unstarted) != 0)
					threadNDIS.Start();
            }
            catch (Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Raises the DeviceInitialized event
		/// </summary>
		public void onDeviceInitialized(int code, string message)
		{
			// Each subscriber is called asynchronously through BeginInvoke with no callback, so
			// handler results and exceptions are not collected here.
			if(this.DeviceInitialized != null)
				foreach(StateChangedDelegate psd in this.DeviceInitialized.GetInvocationList())
					psd.BeginInvoke(NetworkType.typeWireless, code, message, null, null);
		}

		/// <summary>
		/// Sets the network being used through a MAC address
		/// </summary>
		/// <param name="connectedMAC">The MAC address of the network</param>
		public void setCurrentNetwork(string connectedMAC)
		{
			// Case-insensitive match of the given address against every scanned network's MAC
			// address; e.g. "00:fa:4d:03:28:44" matches "00:FA:4D:03:28:44". No match, or no scan
			// list, leaves currentNetwork null. The cast holds because getAPList builds
			// WLANNetwork entries.
			try
			{
				lock(this)
				{
					if (this.foundNetworks != null)
					{
						int i;
						for (i = 0; i < foundNetworks.Length; i++)
							if (((WLANNetwork)foundNetworks[i]).MACAddress.ToUpper() == connectedMAC.ToUpper())
							{
								currentNetwork = foundNetworks[i];
								break;
							}
						// i reaches the array length only when the loop ran to the end without a
						// break, i.e. no entry matched.
						if (i >= foundNetworks.Length)
							currentNetwork = null;
					}
					else
						currentNetwork = null;
				}
			}
			catch (Exception e)
			{
				this.bugHandler.Log(e, "CyreZo");
			}
		}


		/// <summary>
		/// Scans for access points
		/// </summary>
		/// <param name="networks">networks found</param>
		public void getAPList(out Network[] networks)
		{
			// Starting at null means any failure before the array is built leaves null, and the
			// finally block copies the result into foundNetworks, so every call, including
			// ScanForNetworks, replaces the shared list.
			networks = null;
			try
			{
				IntPtr APListPtr =  IntPtr.Zero;
				IntPtr APListStart;
				int numOfAPs;
				NDISStatus ndisStatus;
				AccessPointList accesspointlist;

				// Only the native scan call is taken under the lock; the returned block is read
				// outside it.
				lock(this)
				{
					ndisStatus = NDISApi.WLANGetAPList(out APListPtr, out numOfAPs);
				}
				// The start of the native block is kept because APListPtr is advanced through the
				// records and the block must be freed from its start.
				APListStart = APListPtr;

				this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Get list of AP : "+numOfAPs.ToString(), "NDIS");
				if(ndisStatus == NDISStatus.SUCCESS)
				{
					// The array is created as WLANNetwork[], so the casts to WLANNetwork on its
					// elements below succeed.
					networks = new WLANNetwork[numOfAPs];
					try
					{
						for(int i=0;i<numOfAPs;i++)
						{
							accesspointlist = new AccessPointList();
							// Copies one native record into a fresh AccessPointList object at the
							// current pointer.
							Marshal.PtrToStructure(APListPtr,accesspointlist);

							networks[i] = new WLANNetwork();
							networks[i].TypeOfNetwork = NetworkType.typeWireless;
							networks[i].VolumeUnit = "Packets";
                            networks[i].State = NetworkStateType.stateUnassociated;

							// Checks if Infrastructure Flag is Set
							if (accesspointlist.IsInfrastructure == 0)
								((WLANNetwork)networks[i]).OperatingMode = WLANOpMode.opModeIBSS;
							else
								((WLANNetwork)networks[i]).OperatingMode = WLANOpMode.opModeInfrastructure;

							// NUL characters are stripped from the SSID only when a current
							// network exists and is connected; in every other case, including a
							// null or empty SSID, it is copied as returned. E.g. "home\0\0"
							// becomes "home" only while connected.
							if (accesspointlist.SSID!=null)
							{
								if (accesspointlist.SSID.Length!=0)
								{	
									if (currentNetwork!=null)
									{
										if (currentNetwork.State == NetworkStateType.stateConnected)
										{
											((WLANNetwork)networks[i]).SSID = Regex.Replace(accesspointlist.SSID, @"\0", "");
										}
										else ((WLANNetwork)networks[i]).SSID = accesspointlist.SSID;
									}
									else ((WLANNetwork)networks[i]).SSID = accesspointlist.SSID;
								}
								else ((WLANNetwork)networks[i]).SSID = accesspointlist.SSID;
							}

							else ((WLANNetwork)networks[i]).SSID = accesspointlist.SSID;

							((WLANNetwork)networks[i]).IsSecured = (accesspointlist.Secured == 1);
							
							((WLANNetwork)networks[i]).MACAddress = formatMACAddress(accesspointlist.MACAddress);
							((WLANNetwork)networks[i]).SignalStrength = parseRssi(accesspointlist.Rssi);

							this.bugHandler.Log(LogInfoLevel.DEBUGINFO, ((WLANNetwork)networks[i]).SSID+"<<<<<<<<<<<<<Signal Strength: "+accesspointlist.Rssi, "CyreZo");
							
							// Encryption follows the Secured flag (only the value 1 counts as
							// secured), while authentication is reported as open and network type
							// B as supported for every entry.
							if(((WLANNetwork)networks[i]).IsSecured)
								((WLANNetwork)networks[i]).DataEncryption = WLANDataEncr.encrAvailable;
							else
								((WLANNetwork)networks[i]).DataEncryption = WLANDataEncr.encrUnavailable;
							
							((WLANNetwork)networks[i]).AuthenticationMode = WLANAuthMode.authOpen;

							((WLANNetwork)networks[i]).SupportedNetworks.setSupport(WLANNetworkType.networkB, true);

							// Maps the record's Channel value to a channel number: 2412000 gives
							// 1, each further 5000 adds one up to 13 at 2472000, 2484000 gives 14,
							// and any other value gives 0. E.g. 2437000 gives 6.
							switch(accesspointlist.Channel)
							{
								case 2412000:
									((WLANNetwork)networks[i]).Channel = 1;
									break;
								case 2417000:
									((WLANNetwork)networks[i]).Channel = 2;
									break;
								case 2422000:
									((WLANNetwork)networks[i]).Channel = 3;
									break;
								case 2427000:
									((WLANNetwork)networks[i]).Channel = 4;
									break;
								case 2432000:
									((WLANNetwork)networks[i]).Channel = 5;
									break;
								case 2437000:
									((WLANNetwork)networks[i]).Channel = 6;
									break;
								case 2442000:
									((WLANNetwork)networks[i]).Channel = 7;
									break;
								case 2447000:
									((WLANNetwork)networks[i]).Channel = 8;
									break;
								case 2452000:
									((WLANNetwork)networks[i]).Channel = 9;
									break;
								case 2457000:
									((WLANNetwork)networks[i]).Channel = 10;
									break;
								case 2462000:
									((WLANNetwork)networks[i]).Channel = 11;
									break;
								case 2467000:
									((WLANNetwork)networks[i]).Channel = 12;
									break;
								case 2472000:
									((WLANNetwork)networks[i]).Channel = 13;
									break;
								case 2484000:
									((WLANNetwork)networks[i]).Channel = 14;
									break;
								default:
									((WLANNetwork)networks[i]).Channel = 0;
									break;
							}



							// Each record is freed and the pointer advanced by one record size;
							// APListStart keeps the start of the block for the free below.
							Marshal.DestroyStructure(APListPtr,typeof(AccessPointList));

							// Walks the native array one record at a time, in 64-bit arithmetic.
							// For example, a block at 0x1000 with a 100-byte record gives 0x1064
							// for the second entry.
							APListPtr = (IntPtr)((Int64)APListPtr + Marshal.SizeOf(accesspointlist));		
						}
					}
					catch (Exception ex)
					{
						// An exception while walking the records is logged and the partly filled
						// array is still returned, with null in the entries not yet built.
						this.bugHandler.Log(ex, "CyreZo");
					}
				}
				else
					this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Network scan result : " +ndisStatus.ToString(), "CyreZo");
				// The block is freed from the saved start, not the advanced pointer, and even when
				// the scan status was not SUCCESS if a pointer came back.
				if(APListStart != IntPtr.Zero)
					Marshal.FreeCoTaskMem(APListStart);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				// Runs on every path, so foundNetworks always ends up equal to what this call
				// returns.
				foundNetworks = networks;
			}
		}

		/// <summary>
		/// Formats the MAC address
		/// 00fa4d032844 => 00:FA:4D:03:28:44
		/// </summary>
		/// <param name="macAddr">The unformatted MAC address</param>
		/// <returns>The formatted MAC address</returns>
		public string formatMACAddress(string macAddr)
		{
			try 
			{
				// Inserts a colon after each pair of letters or digits and uppercases; the
				// trailing colon is then removed. E.g. "00fa4d032844" becomes "00:FA:4D:03:28:44:"
				// and then "00:FA:4D:03:28:44". An empty string stays empty; a null input throws
				// inside Regex.Replace, is logged and null is returned.
				macAddr = Regex.Replace(macAddr, "([a-zA-Z0-9][a-zA-Z0-9])", "$1:").ToUpper();
				if (macAddr.Length > 1)
					macAddr = macAddr.Substring(0, macAddr.Length-1);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
			return macAddr;		
		}


		/// <summary>
		/// Finds the first interface row whose ASCII description contains strPattern. Sent is
		/// outbound unicast plus non-unicast minus outbound errors, received is inbound unicast
		/// only; e.g. 100 + 20 - 5 gives 115 sent. With no matching row both stay 0.
		/// </summary>
		void getIfTable(string strPattern, out uint uintSent, out uint uintRecd)
		{
			uint dwTableSize		= 0;  
			
			uintRecd = uintSent = 0;
			
			try
			{
				// The first call, given a null buffer, only reports the table size needed in
				// dwTableSize; the second call fills a buffer of that size.
				Win32Lib.GetIfTable(IntPtr.Zero, ref dwTableSize, false);

				// The buffer is sized from the first call's dwTableSize.
				IntPtr hBuffer = Marshal.AllocHGlobal((int)dwTableSize); 

				Win32Lib.GetIfTable(hBuffer, ref dwTableSize, false);

				// The table starts with a 4-byte row count, and the rows follow back to back, so
				// the first row is at buffer + 4 and each next one is one MIB_IFROW size further.
				int iNoOfEntry = Marshal.ReadInt32(hBuffer);   // # of rows in the table
				Int64 iFirstRow  = 4+(Int64)hBuffer;

				MIB_IFROW[] ifRow = new MIB_IFROW[iNoOfEntry];

				ASCIIEncoding enc = new ASCIIEncoding();
				
				for (int iIndex =0; iIndex < iNoOfEntry; iIndex++)
				{ 	
					// Each row is copied out before its description is compared; the description
					// is decoded over the whole byte array, so trailing bytes are part of the
					// searched text.
					ifRow[iIndex] = (MIB_IFROW)Marshal.PtrToStructure((IntPtr)iFirstRow, typeof(MIB_IFROW));

					if(enc.GetString(ifRow[iIndex].bDescr, 0, ifRow[iIndex].bDescr.Length).IndexOf(strPattern) >= 0)
					{
						uintSent = (ifRow[iIndex].dwOutUcastPkts + ifRow[iIndex].dwOutNUcastPkts) - ifRow[iIndex].dwOutErrors;

						uintRecd = ifRow[iIndex].dwInUcastPkts;
						break;
					}
					Marshal.DestroyStructure((IntPtr)iFirstRow, typeof(MIB_IFROW));

					iFirstRow += Marshal.SizeOf(typeof(MIB_IFROW));

				}
								
				Marshal.FreeHGlobal(hBuffer);
			}
			catch(Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// determines the amount of traffic (data) sent and recd over WLAN
		/// </summary>
		/// <param name="sent">Sent</param>
		/// <param name="recd">Recieved</param>
		private void getNetworkTraffic(ref int sent, ref int recd)
		{
            try
            {
                uint uintSent, uintRecd;

                // Matches interfaces by the adapter's DescriptiveName; on an exception sent and
                // recd keep their previous values because they are ref parameters.
                getIfTable(this.device.DescriptiveName, out uintSent, out uintRecd);

                sent = (int)uintSent;
                recd = (int)uintRecd;
            }
            catch(Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
		}

        /// <summary>
        /// Gets the current signal strength from the WirelessAP
        /// </summary>
        /// <param name="enNewStrength">Signal strength category</param>
        public void getSignalStrength(ref SignalStrengthType enNewStrength)
        {
            int rssi = 0;

            try
            {
                // A failed native read reports zero bars; an exception leaves the caller's value
                // unchanged.
                if (NDISApi.WLANGetSignalStrength(ref rssi) == NDISStatus.SUCCESS)
                    enNewStrength = parseRssi(rssi);
                else
                    enNewStrength = SignalStrengthType.signalZeroBars;
            }
            catch (Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Converts actual Rssi details to One Bar to Five Bars
        /// </summary>
        /// <param name="rssi">RAW rssi result</param>
        /// <returns>Signal strength category</returns>
        SignalStrengthType parseRssi(int rssi)
        {
            SignalStrengthType enType = SignalStrengthType.signalOneBar;
            try
            {
                // Bands are 36 apart: -20 and above gives five bars, -56 four, -92 three, -128
                // two, and anything lower one bar, whether through the -164 branch or the initial
                // value. E.g. -60 is below -56 but not below -92, so three bars. Zero bars never
                // comes from here, only from a failed read in getSignalStrength.
                if (rssi >= -20)
                    enType = SignalStrengthType.signalFiveBars;
                else if (rssi >= -56)
                    enType = SignalStrengthType.signalFourBars;
                else if (rssi >= -92)
                    enType = SignalStrengthType.signalThreeBars;
                else if (rssi >= -128)
                    enType = SignalStrengthType.signalTwoBars;
                else if (rssi >= -164)
                    enType = SignalStrengthType.signalOneBar;
            }
            catch (Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
            return enType;
        }

		/// <summary>
		/// Sets infrastructure mode, then the SSID "00", ignoring both statuses. Disconnect passes
		/// true to wait four seconds afterwards; OpenDevice passes false.
		/// </summary>
		private void performDisconnect(bool waitAfterDisconnect)
		{
			try
			{
				NDISStatus status;
				
                // Disassociate
				String dummySSID = "00";
				int ssidLength = 2;

                NDIS_802_11_NETWORK_INFRASTRUCTURE networkType = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
				status = NDISApi.WLANSetNetworkMode(ref networkType);
				status = NDISApi.WLANSetSSId(ref dummySSID, ref ssidLength);
				
				if(waitAfterDisconnect)
					Thread.Sleep(4000);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// For each remembered adapter with a non-empty SSID: opens it by device name, sets the
		/// saved SSID and then infrastructure mode, closes the handle and initializes again so the
		/// next device can be opened. The finally block clears the list, so a later close does not
		/// reconnect the same adapters again.
		/// </summary>
		private void connectPreviousCons()
		{
			try
			{
				if(this.prevConnections != null)
				{
					// The library is initialized before the first device open; each later device
					// relies on the WLANInit after the previous close.
					NDISStatus status = NDISApi.WLANInit();	
		
					for(int i=0;i<this.prevConnections.Length;i++)
					{
						try
						{
							if(this.prevConnections[i].SSID != null && this.prevConnections[i].SSID.Length > 0)
							{
								this.bugHandler.Log(LogInfoLevel.INFORMATION, "Connecting..."+this.prevConnections[i].DevDescription, "CyreZo");
								status = NDISApi.WLANOpenNdisDevice(this.prevConnections[i].DevName);					

								if(status == NDISStatus.SUCCESS)
								{
									String strNewSSId=this.prevConnections[i].SSID;
									int SSIDLength = strNewSSId.Length;

									// Associate SSID again
									this.bugHandler.Log(LogInfoLevel.INFORMATION, "Associating "+this.prevConnections[i].DevDescription, "CyreZo");

									status = NDISApi.WLANSetSSId(ref strNewSSId, ref SSIDLength);

                                    NDIS_802_11_NETWORK_INFRASTRUCTURE networkType = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
									status = NDISApi.WLANSetNetworkMode(ref networkType);
								}

								// The handle is closed whether or not the open succeeded.
								status = NDISApi.WLANCloseDevHandle();	
					
								// reinitialize after the first device
								if( i <= this.prevConnections.Length)
									status = NDISApi.WLANInit();
							}
						}
						// continue connecting to other NICs when an exception is hit
						catch(Exception ex)
						{
							this.bugHandler.Log(ex, "CyreZo");
						}
						
					}					
				}
			}
			catch(Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				this.prevConnections = null;
			}
		}

		/// <summary>
		/// Enumerates adapters and, for each whose name or description contains "WLAN" or
		/// "Wireless" (case-sensitive), opens it, saves its current SSID and sets the SSID "00" and
		/// infrastructure mode. Other adapters get an empty SSID, so connectPreviousCons skips
		/// them.
		/// </summary>
		private void disconnectCurrentCons()
		{
			try
			{
				this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Start Disassociating.", "CyreZo");

				NDISStatus status = NDISApi.WLANInit();	

				this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "After Init"+status.ToString(), "CyreZo");
				
				IntPtr ndisDeviceHandle;
				int numOfDevices;
				int i;
				NDISDevice ndisdevice;
				String dummySSID = "00";
				int ssidLength = dummySSID.Length;

				status = NDISApi.WLANEnumerateDevices(out ndisDeviceHandle, out numOfDevices);

				this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "After Enumerating"+status.ToString(), "CyreZo");

				if (status == NDISStatus.SUCCESS)
				{
					this.bugHandler.Log(LogInfoLevel.DEBUGINFO,"Enumerating devices for disassociation. Total devices found: " + 
						numOfDevices.ToString(), "CyreZo");

                    // Sized to the enumerated count; when enumeration fails prevConnections is
                    // left as it was.
                    this.prevConnections = new ConnectedNIC[numOfDevices];

					for(i=0; i<prevConnections.Length; i++)
					{
						ndisdevice = new NDISDevice();
						// Reads one NDISDevice record at the current pointer; the pointer then
						// moves on by one record size.
						Marshal.PtrToStructure(ndisDeviceHandle,ndisdevice);

						this.prevConnections[i].DevName = ndisdevice.DeviceName;
						this.prevConnections[i].DevDescription = ndisdevice.DeviceDescription;

						Marshal.DestroyStructure(ndisDeviceHandle,typeof(NDISDevice));
						ndisDeviceHandle = (IntPtr)((Int64)ndisDeviceHandle + Marshal.SizeOf(typeof(NDISDevice)));

						try
						{
							// A record with both name and description empty is only logged; its
							// SSID stays null, which connectPreviousCons also skips.
							if (this.prevConnections[i].DevName.Length > 0 || this.prevConnections[i].DevDescription.Length > 0)
							{
								if(this.prevConnections[i].DevDescription.IndexOf("WLAN") >= 0 ||
									this.prevConnections[i].DevDescription.IndexOf("Wireless") >= 0 ||
									this.prevConnections[i].DevName.IndexOf("WLAN") >= 0 ||
									this.prevConnections[i].DevName.IndexOf("Wireless") >= 0)
								{
									// Open the device, remember its SSID and disassociate
									status = NDISApi.WLANOpenNdisDevice(this.prevConnections[i].DevName);					

									if(status == NDISStatus.SUCCESS)
									{
										// Get SSID
										String value = "";
										status = NDISApi.WLANGetSSId(ref value);
										// When the SSID cannot be read it is saved as "", so the
										// adapter is disassociated but not reconnected on close.
										if (status != NDISStatus.SUCCESS)
											this.prevConnections[i].SSID = "";
										else
											this.prevConnections[i].SSID = value;
										
										// Disassociate
										this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Disassociating "+
											this.prevConnections[i].DevDescription, "CyreZo");

										status = NDISApi.WLANSetSSId(ref dummySSID, ref ssidLength);

                                        NDIS_802_11_NETWORK_INFRASTRUCTURE networkType = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
										status = NDISApi.WLANSetNetworkMode(ref networkType);
									}

									// Close & re-inited so that next call to Get... would work
									status = NDISApi.WLANCloseDevHandle();	
									status = NDISApi.WLANInit();
								}
								else
								{
									this.prevConnections[i].SSID = "";
									this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Skipping "+
										this.prevConnections[i].DevDescription, "CyreZo");
								}
							}
							else
								this.bugHandler.Log(LogInfoLevel.DEBUGINFO,"Unable to marshal device information", "CyreZo");
						}
						// continue with other NICs when an exception is hit
						catch(Exception ex)
						{
							this.bugHandler.Log(ex, "CyreZo");
						}
					}
				}
				else 
					this.bugHandler.Log(LogInfoLevel.DEBUGINFO,"No devices found in enumeration for disassociation.", "CyreZo");
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Raises the NetworkSelected event
		/// </summary>
		public void onNetworkSelected(int code, string message)
		{
			try
			{
				// Handlers run synchronously in order; an exception in one stops the remaining
				// handlers and is logged.
				if (this.NetworkSelected != null)
					foreach (StateChangedDelegate scd in this.NetworkSelected.GetInvocationList())
						scd(NetworkType.typeWireless, code, message);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Raises the TrafficOccurred event, reading the IP address first if it is not known yet
		/// </summary>
		public void onTrafficOccurred(int sent, int recd)
		{
			try
			{
				// Fills the IP address from DHCP data while it is unknown; this is how the poll
				// loop's associated branch later finds an address and promotes the network to
				// connected.
				if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
				{
					bool dhcpEnabled;
					string dhcpServer, ipAddress;
					DevicesUtil.getDHCPData(this.device.Name, out dhcpEnabled, out dhcpServer, out ipAddress);
					curConInfo.IPAddress = ipAddress;
				}

				// Traffic handlers are invoked asynchronously, so the poll thread does not wait
				// for them.
				if (this.TrafficOccurred != null)
					foreach (TrafficOccurredDelegate tod in this.TrafficOccurred.GetInvocationList())
						tod.BeginInvoke(NetworkType.typeWireless, sent, recd, null, null);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Raises the NetworkStateChanged event
		/// </summary>
		public void onNetworkStateChanged(int code, string message, NetworkStateType newState)
		{
			try
			{
				// Handlers run synchronously on the caller's thread, which inside Disconnect still
				// holds the lock.
				if (this.NetworkStateChanged != null)
					foreach (NetworkStateChangedDelegate nscd in this.NetworkStateChanged.GetInvocationList())
						nscd(NetworkType.typeWireless, code, message, newState);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Raises the NetworksAutoScanned event
		/// </summary>
		public void onNetworksAutoScanned(Network[] networks, int code, string message)
		{
			try
			{
				// Called with the same array reference the scan stored in foundNetworks, and
				// invoked asynchronously per subscriber.
				if (this.NetworksAutoScanned != null)
					foreach (NetworksAutoScannedDelegate nasd in this.NetworksAutoScanned.GetInvocationList())
						nasd.BeginInvoke(NetworkType.typeWireless, networks, code, message, null, null);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Raises the SignalStrengthChanged event
		/// </summary>
		public void onSignalStrengthChanged(SignalStrengthType enNewRssi)
		{
			try
			{
				// Signal strength handlers are invoked asynchronously, once per change seen by the
				// poll loop.
				if (this.SignalStrengthChanged != null)
					foreach (SignalStrengthDelegate ssd in this.SignalStrengthChanged.GetInvocationList())
						ssd.BeginInvoke(NetworkType.typeWireless, enNewRssi, null, null);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Updates the connection info and raises the ConnectionStateChanged event
		/// </summary>
		private void onConnectionStateChanged(int code, string message)
		{
			try
			{
				// Code 10202 refreshes the IP address from DHCP data; any other code clears the IP
				// address, the profile name and the profile set by Connect.
				if (code != 10202)
				{
					curConInfo.IPAddress = "";
					this.profileName = "";
					this.zmProfile = null;
				}
				else
				{
					bool dhcpEnabled;
					string dhcpServer, ipAddress;
					DevicesUtil.getDHCPData(this.device.Name, out dhcpEnabled, out dhcpServer, out ipAddress);
					curConInfo.IPAddress = ipAddress;
				}

				// Handlers run synchronously, so code in them runs while the caller still holds
				// the lock.
				if (this.ConnectionStateChanged != null)
					foreach (StateChangedDelegate scd in this.ConnectionStateChanged.GetInvocationList())
						scd(NetworkType.typeWireless, code, message);
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		#endregion

		#endregion

		#region Constructors

        /// <summary>
        /// NDISPlugin Constructor. Initializes necessary Data.
        /// </summary>
		public NDISPlugin() : base()
		{
			// The device starts null; OpenDevice casts it to NetworkAdapter for its ClassGUID, so
			// it must be assigned before opening.
			this.device = null;
			this.pluginId = "NDISPlugin";

			// create new thread to check connections
			this.threadNDIS = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunNDISProcesses));	
			// A background thread does not keep the process alive if CloseDevice is never called.
			this.threadNDIS.IsBackground = true;

            this.bugHandler = BugsHandler.Instance;
            			
			this.currentNetwork = null;
			this.foundNetworks = null;
			this.shutdownDevice = new ManualResetEvent(false);
			this.curConInfo = new CurrentConnectionInfo();
			// An empty IP address is what the poll loop and onTrafficOccurred treat as not yet
			// known.
			this.curConInfo.IPAddress = "";

			this.openCalled = false;

			this.isHibernate = false;
		}
		#endregion

		#region Events
		public override event StateChangedDelegate DeviceInitialized;
		#endregion
	
		#region IConnection Members

		public CurrentConnectionInfo ConnectInfo
		{
			get
			{
				return this.curConInfo;
			}
		}

		public event StateChangedDelegate ConnectionStateChanged;
		
		/// <summary>
		/// Holds the lock for about five seconds: four seconds inside performDisconnect and two
		/// half-second pauses around the events. The poll thread and other callers wait meanwhile.
		/// Returns true unless an exception was thrown.
		/// </summary>
		public bool Disconnect()
		{
			bool isDisconnected = false;

			lock (this)
			{
				try
				{
					//Disconnect network on NDIS interface
					performDisconnect(true);

					currentNetwork = null;

					// add delay to give time for the driver to update the network
					Thread.Sleep(500);
                    // Code 10204 makes onConnectionStateChanged clear the IP address and profile.
                    onConnectionStateChanged(10204, "WLAN disconnected.");
					
					// add delay to give time for the driver to update the network
					Thread.Sleep(500);
                    onNetworkStateChanged(10603, "WLAN network unavailable.", NetworkStateType.stateUnassociated); 

					isDisconnected = true;
				}
				catch (Exception ex)
				{
					this.bugHandler.Log(ex, "CyreZo");
				}
			}
		
			return isDisconnected;
		}
		public bool AbortConnection()
		{
			return this.Disconnect();
		}

        /// <summary>
        /// Causes plug-in to connect to the Access Point given in Profile object.
        /// The SSID, operating mode, security, encryption key and TCP/IP settings
        /// of the profile are applied to the device.
        /// </summary>
        /// <param name="profile">All information about how to connect to a Network.
        /// For NDIS, the Network SSID and WEP Key Index are required.</param>
        /// <returns>If successfully connected, returns true otherwise false.</returns>
		public bool Connect(Profile profile)
		{
			// Steps in order: remove WEP key 1, set the SSID "00", wait 1 s, set the mode, set the
			// key unless encryption is unavailable, set the profile's SSID, apply TCP/IP settings,
			// wait 3 s, then poll for the associated AP. Any failure, including a profile that is
			// not a WLANProfile, ends with Disconnect and false.
			bool isConnected = false;
			int i=0,length,ssidLength;
			WLANProfile wlanProfile;
			string strMacAddr;
			
			bool isHexKey = false;
			string strValue="";
			NDIS_802_11_NETWORK_INFRASTRUCTURE enNetworkMode = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11AutoUnknown;   
			NDIS_802_11_AUTHENTICATION_MODE enAuthenticationMode; 
			NDISStatus status;
			lock (this)
			{
				try
				{		
					wlanProfile =(WLANProfile)profile;
					this.profileName = profile.Name;
					this.zmProfile = profile;
					
					// i is the key index for WLANRemoveWEPKey and later the retry counter for the
					// association poll, which starts from this 1.
					i=1;

					status = NDISApi.WLANRemoveWEPKey(ref i);
					strValue = "00";
					ssidLength = strValue.Length;
					
					// Sets the SSID "00" and waits a second before the new mode and key are
					// applied.
					status = NDISApi.WLANSetSSId(ref strValue, ref ssidLength);

					Thread.Sleep(1000);
					// Any mode other than infrastructure is set as IBSS.
					if(wlanProfile.GeneralInformation.OperatingMode == WLANOpMode.opModeInfrastructure)
						enNetworkMode = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
					else
                        enNetworkMode = NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS;
					status = NDISApi.WLANSetNetworkMode(ref enNetworkMode);

					// Authentication
					if(wlanProfile.SecurityInformation.NetworkAuthentication == WLANAuthMode.authOpen)
						enAuthenticationMode = NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeOpen;
					
					else if (wlanProfile.SecurityInformation.NetworkAuthentication == WLANAuthMode.authWEP)
						enAuthenticationMode = NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeShared;
					
					else if (wlanProfile.SecurityInformation.NetworkAuthentication == WLANAuthMode.authWPA)
						enAuthenticationMode = NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeWPA;
					
                    else if (wlanProfile.SecurityInformation.NetworkAuthentication == WLANAuthMode.authWPAPSK)
                        enAuthenticationMode = NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeWPAPSK;
					else
                        enAuthenticationMode = NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeOpen;
					
					// ssidLength is reused here as the WEP status passed to WLANSetWEPKey. Any
					// unknown setting counts as disabled.
					if (wlanProfile.SecurityInformation.DataEncryption == WLANDataEncr.encrUnavailable)
						ssidLength = (int)NDIS_802_11_WEP_STATUS.Ndis802_11WEPDisabled;
					else if (wlanProfile.SecurityInformation.DataEncryption == WLANDataEncr.encrAvailable)
						ssidLength = (int)NDIS_802_11_WEP_STATUS.Ndis802_11WEPEnabled;
					else
						ssidLength = (int)NDIS_802_11_WEP_STATUS.Ndis802_11WEPDisabled;
					
					// An ASCII key is passed with isHexKey false; every other key type is passed with
					// true.
					if (wlanProfile.EncryptionInformation.KeyType == WLANKeyType.keyAscii)
						isHexKey = false;
					else
						isHexKey = true;

					// length is reused to pass the authentication mode to WLANSetWEPKey.
					length = (int)enAuthenticationMode;
					
					// When encryption is unavailable the short-circuit skips the key call;
					// otherwise the key must be set successfully or the connection is abandoned.
					if ((wlanProfile.SecurityInformation.DataEncryption == WLANDataEncr.encrUnavailable) ||
						(NDISApi.WLANSetWEPKey(wlanProfile.EncryptionInformation.Key, wlanProfile.EncryptionInformation.KeyIndex, ref length, ref ssidLength, isHexKey) == NDISStatus.SUCCESS))
					{
						strValue = wlanProfile.GeneralInformation.SSID;
						length = strValue.Length;

						if (NDISApi.WLANSetSSId(ref strValue, ref length) == NDISStatus.SUCCESS)
						{
							// set tcp/ip settings
							setNetworkSettings(wlanProfile.GeneralInformation.TCPIPInformation);

							Thread.Sleep(3000);
							
							strMacAddr = "";
							
							try
							{
								// i is 1 here, so the loop breaks when ++i reaches 11: up to ten
								// failed polls 500 ms apart, about five seconds after the
								// three-second wait.
								while((NDISApi.WLANGetAssociatedAP(ref strMacAddr)) != NDISStatus.SUCCESS)
								{
									Thread.Sleep(500);
									if(++i > 10)
										break;
								}
							}
							catch (Exception ex)
							{
								this.bugHandler.Log(ex, "CyreZo");
							}
							
							// If no poll succeeded the address is whatever the last call left,
							// normally nothing that matches a scanned network.
							strMacAddr = formatMACAddress(strMacAddr);
							
							// The AP must be in foundNetworks from the last scan; otherwise
							// currentNetwork becomes null and Connect disconnects and returns
							// false.
							this.setCurrentNetwork(strMacAddr);
							if (this.currentNetwork != null)
							{
								this.currentNetwork.State = NetworkStateType.stateAssociated;
								// Code 10209 clears the IP address, which the poll loop later
								// refills before promoting the network to connected.
								onConnectionStateChanged(10209, "WLAN connected.<<" + strMacAddr + ">>");
								
								this.currentNetwork.State = NetworkStateType.stateAssociated;
								onNetworkStateChanged(10602, "WLAN network available.", NetworkStateType.stateAssociated); 
								
								isConnected = true;
							}
						}
					}
                }
                catch (Exception ex)
                {
                    this.bugHandler.Log(ex, "CyreZo");
                }

                // Any path that did not set isConnected ends disconnected, adding about five more
                // seconds under the lock.
                if (!isConnected)
					Disconnect();
			}
			
			return isConnected;
		}

		#endregion

		#region IWirelessNetworkState Members

		public event SignalStrengthDelegate SignalStrengthChanged;

		public event TrafficOccurredDelegate TrafficOccurred;

		public NetworkStateType ActiveState
		{
			get
			{
				// The state of the current network, unassociated when there is none. The setter
				// ignores its value.
				return this.currentNetwork != null ? this.currentNetwork.State : NetworkStateType.stateUnassociated;
			}
			set
			{
			}
		}
		#endregion
		
		#region INetworkState Members
		public event NetworkStateChangedDelegate NetworkStateChanged;
		#endregion
		
		#region INetworkSelection Members

		/// <summary>
		/// Same as getAPList but under the lock, so it waits for a running poll step or Connect; it
		/// also replaces foundNetworks for later setCurrentNetwork calls.
		/// </summary>
		public Network[] ScanForNetworks()
		{
			Network[] networks = null;
		
			lock (this)
			{
				try
				{
					this.getAPList(out networks);
				}
				catch (Exception ex)
				{
					this.bugHandler.Log(ex, "CyreZo");
				}
			}

			return networks;
		}

		public event StateChangedDelegate NetworkSelected;

		public Network Selected
		{
			get
			{
				// Null whenever the adapter is not associated.
				return currentNetwork;
			}
		}

		public NetworkSelectionMode ModeOfSelection
		{
			get
			{
				// Selection is always manual; the setter ignores its value.
				return NetworkSelectionMode.modeManual;
			}
			set
			{
			}
		}

		// Throws exception since this plugin does not know how to do this.
		public bool SelectNetwork(Network newNetwork)
		{
			throw new NetworkSelectionException(10401, "Not implemented in this plugin.");
		}
		
		#endregion

		#region IAutoscanNetworks Members

		public event NetworksAutoScannedDelegate NetworksAutoScanned;

		#endregion

		#region IRadio Members

		public bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				// No native call is made when the value is unchanged, and the enabled field
				// changes only when the native call succeeds.
				if (enabled != value)
				{
					string strSSID;
					int length;
					NDISStatus status;

					lock (this)
					{
						try
						{
							if (value)
							{
								// Enabling sets the SSID "00"; disabling below calls
								// WLANDisassociate.
								strSSID = "00";
								length = 2;
								status = NDISApi.WLANSetSSId(ref strSSID, ref length);
								if (status == NDISStatus.SUCCESS)
									enabled = true;
							}
							else
							{
								status = NDISApi.WLANDisassociate();
								if (status == NDISStatus.SUCCESS)
									enabled = false;
							}
						}
						catch (Exception ex)
						{
							this.bugHandler.Log(ex, "CyreZo");
						}
					}
				}
			}
		}
		/// <summary>
		/// Tells whether the device is coming back from hibernation or standby,
		/// so that a lost signal is not treated as a disconnect once.
		/// </summary>
		public bool IsCallFromHibernate
		{
			get
			{
				return this.isHibernate;
			}
			set
			{
				this.isHibernate = value;
			}
		}

		public bool SetHibernateStandByVariables()
		{
			bool isSetted = false;

			lock (this)
			{
				try
				{
					this.bugHandler.Log(LogInfoLevel.DEBUGINFO,"Setting Hibernation Variables", "CyreZo");
					// Set Variable that hold Selected network to null.
					// so that next time device open is called. it will automatically change the 
					// state to Device Ready, instead of Network Available, which causes another
					// unnecessary call-out to plugins.
					// Also the Thread runNDISProcesses will automatically Scan networks
					// which is useful since the network Service will be off.
					this.currentNetwork = null;
					// Stops the WZCSVC service; OpenDevice stops it again on every call.
					ZeroConfigSettings.StopService("WZCSVC");
					
					// True unless setting the field or stopping the service threw.
					isSetted = true;
				}
				catch (Exception ex)
				{
					this.bugHandler.Log(ex, "CyreZo");
				}
			}
			return isSetted;
		}

		#endregion
		
        void GetConnectedAPAddress(ref string strMacAddr)
        {    
			try
			{
                // The address is looked up by the adapter's ClassGUID; an exception yields "",
                // which the poll loop's connected branch treats as a lost connection.
                strMacAddr = DevicesUtil.getAPMacAddress(((NetworkAdapter)this.device).ClassGUID);
			}
			catch(Exception ex)
			{
                bugHandler.Log(ex);
				strMacAddr = "";
			}
		}

        /// <summary>
        /// Applies the profile's TCP/IP settings through the WMI class
        /// Win32_NetworkAdapterConfiguration, using the first instance whose Description equals the
        /// device's DescriptiveName. With no match nothing is changed and false is returned. True
        /// means the WMI calls were made without an exception; their return values are not checked.
        /// </summary>
        bool setNetworkSettings(TCPIPInfo tcpip)
		{
            bool isSetted = false;

			try
			{																										
				ManagementClass mc;
                ManagementObject mo = null;
                
				// Network configuration Manager
				mc = new ManagementClass("Win32_NetworkAdapterConfiguration");

				foreach (ManagementObject objMO in mc.GetInstances())
					if(objMO.Properties["Description"].Value.ToString() == this.device.DescriptiveName)
					{
						mo = objMO;
						break;
					}

				if(mo != null)
				{
					// Get the Method parameters
					ManagementBaseObject methodParamsEnableStatic = mo.GetMethodParameters("EnableStatic");
					ManagementBaseObject methodParamsSetGateways = mo.GetMethodParameters("SetGateways");
					ManagementBaseObject methodParamsSetDNSServerSearchOrder = mo.GetMethodParameters("SetDNSServerSearchOrder");
					ManagementBaseObject methodParamsSetWINSServer = mo.GetMethodParameters("SetWINSServer");

                     
					// With DHCP, EnableDHCP runs first and EnableStatic and SetGateways are then
					// called with null arrays; without it, one address, one mask and one gateway
					// with metric 1 are set.
					if(tcpip.IPInformation.DHCPEnabled)
					{
						ManagementBaseObject methodParamsEnableDHCP = mo.GetMethodParameters("EnableDHCP");
						mo.InvokeMethod("EnableDHCP", methodParamsEnableDHCP, null);

						methodParamsEnableStatic["IPAddress"] = null;
						methodParamsEnableStatic["SubnetMask"] = null;
						mo.InvokeMethod("EnableStatic", methodParamsEnableStatic, null);

						methodParamsSetGateways["DefaultIPGateway"] = null;
						methodParamsSetGateways["GatewayCostMetric"] = null;
						mo.InvokeMethod("SetGateways", methodParamsSetGateways, null);
					}
					else
					{
						methodParamsEnableStatic["IPAddress"] = new string[]{tcpip.IPInformation.IPAddress};
						methodParamsEnableStatic["SubnetMask"] = new string[]{tcpip.IPInformation.SubnetMask};
						mo.InvokeMethod("EnableStatic", methodParamsEnableStatic, null);

						methodParamsSetGateways["DefaultIPGateway"] = new string[]{tcpip.IPInformation.DefaultGateway};
						methodParamsSetGateways["GatewayCostMetric"] = new int[]{1};
						mo.InvokeMethod("SetGateways", methodParamsSetGateways, null);
					}

					// Null clears the DNS search order for automatic DNS; otherwise the primary
					// server comes before the secondary.
					if(tcpip.DNSInformation.AutoDNSEnabled)
					{
						methodParamsSetDNSServerSearchOrder["DNSServerSearchOrder"] = null;
						mo.InvokeMethod("SetDNSServerSearchOrder", methodParamsSetDNSServerSearchOrder, null);
					}
					else
					{
						methodParamsSetDNSServerSearchOrder["DNSServerSearchOrder"] = 
							new string[]{tcpip.DNSInformation.PrimaryDNSServer, tcpip.DNSInformation.SecondaryDNSServer};
						mo.InvokeMethod("SetDNSServerSearchOrder", methodParamsSetDNSServerSearchOrder, null);
					}

					// Null WINS servers for automatic WINS; otherwise the profile's primary and
					// secondary servers are passed as they are.
					if(tcpip.WINSInformation.AutoWINSEnabled)
					{
						methodParamsSetWINSServer["WINSPrimaryServer"] = null;
						methodParamsSetWINSServer["WINSSecondaryServer"] = null;
						mo.InvokeMethod("SetWINSServer", methodParamsSetWINSServer, null);
					}
					else
					{					
						methodParamsSetWINSServer["WINSPrimaryServer"] = 
							tcpip.WINSInformation.PrimaryWINSServer;
						methodParamsSetWINSServer["WINSSecondaryServer"] = 
							tcpip.WINSInformation.SecondaryWINSServer;
						mo.InvokeMethod("SetWINSServer", methodParamsSetWINSServer, null);
					}
                    isSetted = true;
				}
            }
            catch (Exception ex)
            {
                this.bugHandler.Log(ex, "CyreZo");
            }
			return isSetted;
		}

		#region DevicePlugin Members
		/// <summary> 
		/// Opens the device and does the polling
		/// </summary>
		public override bool OpenDevice()
		{
			bool isOpened = false;
			BugsHandler.Instance.Log(LogInfoLevel.INFORMATION, "NDIS Device Open Called");
			try
			{
				lock(this)
				{
                    // The WZCSVC service is stopped on every call, including a repeat open.
                    ZeroConfigSettings.StopService("WZCSVC");

					// A repeat open only marks the device ready and returns true without opening
					// or starting anything again.
					if (this.openCalled)
					{
						this.bugHandler.Log(LogInfoLevel.INFORMATION, "Device already opened.", "CyreZo");
						isReady = isOpened = true;
						return isOpened;
					}

					this.openCalled = true;

					// Other wireless adapters are disassociated and their SSIDs saved before this
					// adapter is opened, so CloseDevice can restore them.
					disconnectCurrentCons();
					bugHandler.Log(LogInfoLevel.INFORMATION,"Previous connections disassociated. Initializing WLAN device...", "CyreZo");

					// init wireless device to all non-associations
				
					NDISStatus status = NDISApi.WLANInit();		
					
					if(status == NDISStatus.SUCCESS)
					{
						// Open NDIS device to retreive current status
                        this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Opening device \\DEVICE\\" + ((NetworkAdapter)device).ClassGUID, "CyreZo");
                        // The device path is "\DEVICE\" followed by the adapter's ClassGUID.
                        status = NDISApi.WLANOpenNdisDevice(@"\DEVICE\" + ((NetworkAdapter)device).ClassGUID);

						if(status == NDISStatus.SUCCESS)
						{
                            //Set it to enabled state==i.e call WLANSetSSId or auto connect to an AP
                            Enabled = true;	
							performDisconnect(false);

							this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Initializing thread...", "CyreZo");
							// start polling now 
							this.startThread();
							this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Beginning thread...", "CyreZo");

							isReady = isOpened = true;

							this.bugHandler.Log(LogInfoLevel.INFORMATION, "NDIS device successfully opened.", "CyreZo");
							this.onDeviceInitialized(10004, "Device successfully opened.");
							int powerMode = 0;
							// Power mode 0 is passed after the thread is started and the
							// initialized event is raised; its status is not checked.
							NDISApi.WLANSetPowerMode(ref powerMode);
                            
						}
						else
							this.bugHandler.Log(LogInfoLevel.INFORMATION, "NDIS device failed to open.", "CyreZo");
					}
				}
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
				// The failure event is raised only for an exception; a failed WLANInit or device
				// open is only logged and returns false.
				this.onDeviceInitialized(10002, "Unable to open device.");
			}
			finally
			{
				// The finally block sets isReady on every path, including a failed open, so the
				// poll loop's ready check passes whenever Enabled is true.
				lock(this)
					isReady = true;
			}
			return isOpened;
		}

		/// <summary>
		/// Closes devices, disconnects, stops checking for data
		/// </summary>
		public override bool CloseDevice()
		{
			bool isClosed = false;

            BugsHandler.Instance.Log(LogInfoLevel.INFORMATION, "NDIS Device Close Called");
			lock(this)
			{
				try
				{
					try
					{
						try
						{
							// A current network is disconnected first, adding about five seconds
							// under the lock.
							if(currentNetwork != null)
								this.Disconnect();     

							this.SetNetworksNull();

							// ThreadState.Running is 0, so this bit test is always 0 and stopThread
							// is always called.
							if ((this.threadNDIS.ThreadState & ThreadState.Running) == 0)
								this.stopThread();
							
							// Only a thread that has been started is signaled and joined; if it
							// does not end within 5 s it is aborted and joined for up to 5 s more.
							if ((this.threadNDIS.ThreadState & ThreadState.Unstarted) != ThreadState.Unstarted)
							{
								this.shutdownDevice.Set();
								if(!this.threadNDIS.Join(5000))
								{
									this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Aborting Thread...", "CyreZo");
									this.threadNDIS.Abort();
									this.threadNDIS.Join(5000);
								}
								else
									this.bugHandler.Log(LogInfoLevel.DEBUGINFO, "Thread terminated normally...", "CyreZo");
							}
						}
						catch (Exception ex)
						{
							this.bugHandler.Log(ex, "CyreZo");
						}
                    
						// The event is closed after the thread has been told to stop; a new event
						// and thread let a later OpenDevice on this instance poll again.
						if(this.shutdownDevice != null)
							this.shutdownDevice.Close();
						this.shutdownDevice = new ManualResetEvent(false);
						this.threadNDIS = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunNDISProcesses));
						this.threadNDIS.IsBackground = true;
						// close the open NDIS device
						
						NDISApi.WLANCloseDevHandle();
						
						// reconnect to the previous con contained in prevConnections
						this.connectPreviousCons();

						isClosed = true;
					}
					catch (Exception ex)
					{
						this.bugHandler.Log(ex, "CyreZo");
					}
				}
				finally
				{
					// Cleared even when closing failed, so the next OpenDevice runs the full
					// initialization again.
					this.openCalled = false;
				}
			}
			return isClosed;
		}

		#endregion

		#region IRunnable Members
		public override bool PauseProcess()
		{
			bool isPaused = false;
			
			try
			{
				// Thread.Suspend throws for a thread that is not running, which is logged and
				// returns false.
				this.threadNDIS.Suspend();
				isPaused = true;
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
			return isPaused;
		}

		public override void RefreshDeviceData()
		{
			try
			{
			}
			catch(Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
		}

		public override bool ResumeProcess()
		{
			bool isResumed = false;
			
			try
			{
				// Thread.Resume throws for a thread that is not suspended, which is logged and
				// returns false; stopThread and startThread call this before stopping or starting.
				this.threadNDIS.Resume();
				isResumed = true;
			}
			catch (Exception ex)
			{
				this.bugHandler.Log(ex, "CyreZo");
			}
			return isResumed;
		}
		#endregion
	}
}
