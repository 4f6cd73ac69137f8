// Stand-in for System.Management (WMI) of Windows: Win32_NetworkAdapterConfiguration from the world
// file's adapter lines, and root\WMI:MSNdis_80211_BaseServiceSetIdentifier from the NDIS stand-in.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WindowsStubs;

namespace System.Management
{
	public class ManagementBaseObject
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

		/// <summary>
		/// A missing name gives null in this stub; WMI throws a ManagementException for a property
		/// the object does not have.
		/// </summary>
		public object this[string name]
		{
			get
			{
				object value;
				this.values.TryGetValue(name, out value);
				return value;
			}
			set
			{
				this.values[name] = value;
			}
		}

		public PropertyDataCollection Properties
		{
			get
			{
				return new PropertyDataCollection(this);
			}
		}
	}

	public class PropertyDataCollection
	{
		private readonly ManagementBaseObject owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			this.owner = owner;
		}

		public PropertyData this[string name]
		{
			get
			{
				return new PropertyData(this.owner[name]);
			}
		}
	}

	public class PropertyData
	{
		internal PropertyData(object value)
		{
			this.Value = value;
		}

		public object Value { get; }
	}

	public class InvokeMethodOptions
	{
	}

	public class ManagementObject : ManagementBaseObject
	{
		/// <summary>The settings that the methods store, kept in World.Settings under the SettingID</summary>
		internal Dictionary<string, object> settings;

		/// <summary>
		/// Returns an empty object whatever the method, where WMI returns one holding that method's
		/// declared parameters.
		/// </summary>
		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			return new ManagementBaseObject();
		}

		/// <summary>
		/// EnableDHCP turns DHCP on; EnableStatic, unless its lists are null, sets the address and
		/// mask and turns DHCP off; every other method stores its parameters as the properties of
		/// the same names.
		/// </summary>
		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			lock (World.Settings)
			{
				if (methodName == "EnableDHCP")
					this.settings["DHCPEnabled"] = true;
				else if (methodName == "EnableStatic")
				{
					if (inParameters["IPAddress"] != null)
					{
						this.settings["IPAddress"] = inParameters["IPAddress"];
						this.settings["IPSubnet"] = inParameters["SubnetMask"];
						this.settings["DHCPEnabled"] = false;
					}
				}
				else
					foreach (KeyValuePair<string, object> parameter in inParameters.values)
						this.settings[parameter.Key] = parameter.Value;
			}
			ManagementBaseObject result = new ManagementBaseObject();
			// ReturnValue is always 0 here; WMI returns what the method itself reports.
			result["ReturnValue"] = 0u;
			return result;
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		internal readonly List<ManagementObject> objects = new List<ManagementObject>();

		public IEnumerator GetEnumerator()
		{
			return this.objects.GetEnumerator();
		}
	}

	public class ManagementClass : ManagementObject
	{
		private readonly string path;

		public ManagementClass(string path)
		{
			this.path = path;
		}

		[DllImport("NDISApi.dll")]
		private static extern int StubGetAssociatedAP(string guid, [Out] byte[] macAddress);

		/// <summary>
		/// A path naming neither class gives no instances here, where WMI throws for an unknown
		/// class.
		/// </summary>
		public ManagementObjectCollection GetInstances()
		{
			ManagementObjectCollection instances = new ManagementObjectCollection();
			lock (World.Settings)
				foreach (string[] adapter in World.Lines("adapter"))
				{
					ManagementObject instance = new ManagementObject();
					if (this.path.EndsWith("MSNdis_80211_BaseServiceSetIdentifier"))
					{
						byte[] macAddress = new byte[6];
						if (StubGetAssociatedAP(adapter[1], macAddress) == 0)
							continue;
						instance["InstanceName"] = adapter[2];
						instance["Ndis80211MacAddress"] = macAddress;
					}
					else if (this.path.EndsWith("Win32_NetworkAdapterConfiguration"))
					{
						if (!World.Settings.TryGetValue(adapter[1], out instance.settings))
							World.Settings[adapter[1]] = instance.settings = new Dictionary<string, object> { { "DHCPEnabled", true } };
						foreach (KeyValuePair<string, object> setting in instance.settings)
							instance[setting.Key] = setting.Value;
						instance["Description"] = adapter[2];
						instance["SettingID"] = adapter[1];
						if ((bool)instance["DHCPEnabled"])
						{
							instance["DHCPServer"] = adapter[4];
							instance["IPAddress"] = new string[] { adapter[5] };
						}
					}
					else
						continue;
					instances.objects.Add(instance);
				}
			return instances;
		}
	}
}
