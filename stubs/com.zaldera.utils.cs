// Stand-in for the maker's Java framework, utilities part (com.zaldera.utils), which no registry
// serves, with only the members CSManager and the com.zaldera.lantavex stand-ins call.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using java.util;
using org.json.simple;

namespace com.zaldera.utils
{
	/// <summary>
	/// Leveled messages on the console, and from enableFileOutput on in that file too. The levels
	/// are Log's: verboseDEBUG prints at 5.
	/// </summary>
	public class Verbosity
	{
		static string file = null;
		static object fileLock = new object();
		int level = 4;

		public void setLevel(int level)
		{
			this.level = level;
		}

		public void verbose(string msg)
		{
			println(msg);
		}

		public void verboseDEBUG(string msg)
		{
			if (level >= 5) {
				println(msg);
			}
		}

		static void println(string msg)
		{
			string line = DateTime.Now + "|" + msg;
			Console.WriteLine(line);
			lock (fileLock) {
				if (file != null) {
					File.AppendAllText(file, line + Environment.NewLine);
				}
			}
		}

		/// <summary>True when the port is free on this machine, false when it is taken.</summary>
		public static bool checkPort(int port)
		{
			try {
				TcpListener listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				listener.Stop();
				return true;
			} catch (SocketException) {
				return false;
			}
		}

		public static void enableFileOutput(string name)
		{
			file = name;
		}
	}

	public class Getopts
	{
		/// <summary>The arguments as key/value pairs, keys upper-cased.</summary>
		public static void parseStringArray(HashMap config, string[] pars)
		{
			for (int i = 0; i + 1 < pars.Length; i += 2) {
				config[pars[i].ToUpperInvariant()] = pars[i + 1];
			}
		}

		/// <summary>KEY=VALUE lines, a later value replacing an earlier one; a missing file is skipped.</summary>
		public static void parseIniFile(HashMap config, string name)
		{
			if (!File.Exists(name)) {
				return;
			}
			foreach (string line in File.ReadAllLines(name)) {
				int i = line.IndexOf('=');
				if (i > 0) {
					config[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
				}
			}
		}

		public static int getIntValue(HashMap config, string key)
		{
			return Int32.Parse(config[key]);
		}
	}

	public class Util
	{
		/// <summary>The file's JSON array, or null when the file can't be read or holds no JSON array.</summary>
		public static JSONArray loadJSONArrayFile(com.zaldera.lantavex.Device device, string name)
		{
			try {
				return new JSONArray(JArray.Parse(File.ReadAllText(name)));
			} catch (Exception) {
				return null;
			}
		}
	}
}
