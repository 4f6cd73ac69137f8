// Stand-in: the world file that the WMI and service-control stand-ins read in place of Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsStubs
{
	/// <summary>
	/// Reads the world file (STUBS_WORLD, else stubs/world.txt) on every call, and keeps what the
	/// programs change (WMI settings, stopped services) in memory until another file is named.
	/// </summary>
	internal static class World
	{
		private static string path;
		internal static readonly Dictionary<string, Dictionary<string, object>> Settings = new Dictionary<string, Dictionary<string, object>>();
		internal static readonly HashSet<string> StoppedServices = new HashSet<string>();

		/// <summary>The lines of one kind (adapter, ap, service), split at '|'</summary>
		internal static List<string[]> Lines(string kind)
		{
			string current = Environment.GetEnvironmentVariable("STUBS_WORLD");
			if (string.IsNullOrEmpty(current))
				current = Path.Combine("stubs", "world.txt");
			if (current != path)
			{
				path = current;
				Settings.Clear();
				StoppedServices.Clear();
			}
			return File.ReadAllLines(path).Where(line => !line.StartsWith("#"))
				.Select(line => line.Split('|')).Where(fields => fields[0] == kind).ToList();
		}
	}
}
