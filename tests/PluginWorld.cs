/*
 * Builds a fixture around NDISPlugin: it writes a text description of adapters, access points and
 * services to a temporary file, points the STUBS_WORLD environment variable at it, and gives the
 * plugin a NetworkAdapter whose class GUID defaults to that of the first adapter line. Every
 * plugin event is appended to a locked list that WaitFor polls, Count tallies and Clear empties,
 * and Dispose closes the device and deletes the file. AssociatedCards reads association state from
 * WMI rather than from the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using CyreZo;

namespace Tests
{
	/// <summary>
	/// A world file of the test's own and an NDISPlugin made and handed its adapter as the host
	/// does, with every event it raises recorded.
	/// </summary>
	public class PluginWorld : IDisposable
	{
		public const string Adapter = "Test Wireless Adapter";
		public const string OtherCard = "Other WLAN Card";
		/// <summary>
		/// Fields are separated by '|'; each adapter line carries its class GUID in the second
		/// field, and the four ap lines are what the scans in the tests expect to get back.
		/// </summary>
		public const string World =
			"adapter|{A1}|" + Adapter + "||192.0.2.1|192.0.2.60|70|50|9|3\n" +
			"adapter|{B2}|" + OtherCard + "|Open|192.0.2.1|192.0.2.61|0|0|0|0\n" +
			"adapter|{C3}|Wired Controller||192.0.2.1|192.0.2.62|0|0|0|0\n" +
			"ap|Open|00fa4d032844|-50|2437000|1|\n" +
			"ap|Secure|00fa4d032845|-70|2412000|1|abcde\n" +
			"ap|Fast|00fa4d032846|-10|5180000|1|\n" +
			"ap|Peer|00fa4d032847|-100|2462000|0|\n" +
			"service|WZCSVC|running\n";

		/// <summary>
		/// GetTempFileName creates an empty file, which the constructor then overwrites with the
		/// world.
		/// </summary>
		public readonly string Path = System.IO.Path.GetTempFileName();
		public readonly NDISPlugin Plugin;
		/// <summary>
		/// Each entry holds an event's name, code and payload, in the order they were recorded.
		/// </summary>
		private readonly List<Tuple<string, int, object>> events = new List<Tuple<string, int, object>>();

		public PluginWorld(string classGUID = "{A1}")
		{
			File.WriteAllText(this.Path, World);
			// The variable is process-wide, so it names the file of the most recently built
			// PluginWorld.
			Environment.SetEnvironmentVariable("STUBS_WORLD", this.Path);
			this.Plugin = new NDISPlugin { Device = new NetworkAdapter { Name = Adapter, DescriptiveName = Adapter, ClassGUID = classGUID } };
			this.Plugin.DeviceInitialized += (type, code, message) => this.add("DeviceInitialized", code, null);
			this.Plugin.ConnectionStateChanged += (type, code, message) => this.add("ConnectionStateChanged", code, null);
			this.Plugin.NetworkStateChanged += (type, code, message, state) => this.add("NetworkStateChanged", code, state);
			this.Plugin.NetworksAutoScanned += (type, networks, code, message) => this.add("NetworksAutoScanned", code, networks);
			this.Plugin.SignalStrengthChanged += (type, strength) => this.add("SignalStrengthChanged", 0, strength);
			// Events that carry no code are recorded with code 0, and traffic is stored as a
			// "sent/received" string.
			this.Plugin.TrafficOccurred += (type, sent, recd) => this.add("TrafficOccurred", 0, sent + "/" + recd);
		}

		private void add(string name, int code, object value)
		{
			// The list is locked on every add, read and clear, because WaitFor polls it on the
			// test thread while the handlers add to it.
			lock (this.events)
				this.events.Add(Tuple.Create(name, code, value));
		}

		/// <summary>Waits for the first recorded event of that name and code that the test accepts</summary>
		public object WaitFor(string name, int code, Func<object, bool> accept = null, int seconds = 10)
		{
			// Checks the whole list every 100 ms until the deadline, oldest event first, so an
			// event recorded before the call also matches. A null payload comes back as an empty
			// string, so the result is never null, and a miss shows up only as a TimeoutException.
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
				lock (this.events)
					foreach (Tuple<string, int, object> e in this.events)
						if (e.Item1 == name && e.Item2 == code && (accept == null || accept(e.Item3)))
							return e.Item3 ?? "";
			throw new TimeoutException(name + " " + code + " was not raised");
		}

		public int Count(string name)
		{
			lock (this.events)
				return this.events.Count(e => e.Item1 == name);
		}

		public void Clear()
		{
			lock (this.events)
				this.events.Clear();
		}

		public void Edit(string from, string to)
		{
			File.WriteAllText(this.Path, File.ReadAllText(this.Path).Replace(from, to));
		}

		/// <summary>The descriptions of the cards that are associated with an AP, as WMI tells them</summary>
		public static List<string> AssociatedCards()
		{
			// Each instance of this WMI class counts as one associated card, named by its
			// InstanceName.
			return new ManagementClass(@"root\WMI:MSNdis_80211_BaseServiceSetIdentifier").GetInstances()
				.Cast<ManagementObject>().Select(mo => (string)mo.Properties["InstanceName"].Value).ToList();
		}

		public void Dispose()
		{
			// CloseDevice is called here even when the test has already closed the device itself.
			this.Plugin.CloseDevice();
			File.Delete(this.Path);
		}
	}
}
