// Stand-in for the maker's Java framework, device part (com.zaldera.lantavex), which no registry
// serves, with only the members CSManager and the project's joins call. DeviceManager is a plain
// stand-in for the central manager that commands the clocks; UserWebRequest is a small working
// web service over the project's devices.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.zaldera.utils;
using java.util;
using java.lang;
using org.json.simple;

namespace com.zaldera.lantavex
{
	public interface IfaceDevice
	{
		Device getNewDevice(JSONObject pars);
	}

	public interface Device
	{
		Date getTime();
		void getInfo(JSONObject info);
		int getEvents(JSONArray events);
		int sendUsers(JSONArray users, JSONArray results);
		JSONArray getUsers();
		int sendBio(JSONArray users, JSONArray results);
		int getBio(JSONArray users);
	}

	public class LANTAVEX_config
	{
		public static HashMap getParams()
		{
			return new HashMap { ["VERBOSITY"] = "4", ["VERBOSITY_PORT"] = "5000" };
		}
	}

	/// <summary>Plain stand-in for the central manager: it keeps its config, reports that it runs, and ends.</summary>
	public class DeviceManager : Verbosity, Runnable
	{
		static DeviceManager instance = null;
		HashMap config;

		public static DeviceManager getInstance(IfaceDevice iface, int verbosity, HashMap config)
		{
			if (instance == null) {
				instance = new DeviceManager { config = config };
				instance.setLevel(verbosity);
			}
			return instance;
		}

		public static int getIntValue(string key)
		{
			return Getopts.getIntValue(instance.config, key);
		}

		public void run()
		{
			verbose("DeviceManager em execucao");
		}
	}

	/// <summary>
	/// Web service on http://localhost:port/: the path names the command, the query string gives
	/// the device pars, and sendUsers, sendBio and getBio take the users as a JSON array in the
	/// body. It answers what siin prints for that command.
	/// </summary>
	public class UserWebRequest
	{
		static Dictionary<string, Func<Device, JSONArray, string>> commands = new Dictionary<string, Func<Device, JSONArray, string>> {
			["getTime"] = (d, users) => Convert.ToString(d.getTime()),
			["getInfo"] = (d, users) => { JSONObject info = new JSONObject(); d.getInfo(info); return info.ToString(); },
			["getEvents"] = (d, users) => { JSONArray events = new JSONArray(); d.getEvents(events); return events.ToString(); },
			["getUsers"] = (d, users) => Convert.ToString(d.getUsers()),
			["sendUsers"] = (d, users) => { JSONArray results = new JSONArray(); d.sendUsers(users, results); return results.ToString(); },
			["sendBio"] = (d, users) => { JSONArray results = new JSONArray(); d.sendBio(users, results); return results.ToString(); },
			["getBio"] = (d, users) => { d.getBio(users); return users.ToString(); },
		};

		public static void webServerRun(IfaceDevice iface, int port)
		{
			Verbosity log = new Verbosity();
			log.setLevel(DeviceManager.getIntValue("VERBOSITY"));
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			log.verbose("Servico web em http://localhost:" + port + "/");
			while (true) {
				HttpListenerContext ctx = listener.GetContext();
				string cmd = ctx.Request.Url.AbsolutePath.Trim('/');
				string answer = "";
				try {
					ctx.Response.StatusCode = answerRequest(iface, cmd, ctx.Request, out answer);
				} catch (System.Exception e) {
					ctx.Response.StatusCode = 500;
					answer = e.Message;
				}
				log.verboseDEBUG(cmd + ctx.Request.Url.Query + ": " + ctx.Response.StatusCode);
				byte[] body = Encoding.UTF8.GetBytes(answer);
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
		}

		static int answerRequest(IfaceDevice iface, string cmd, HttpListenerRequest request, out string answer)
		{
			answer = "";
			if (!commands.ContainsKey(cmd)) {
				return 404;
			}
			JSONObject pars = new JSONObject();
			foreach (string key in request.QueryString.AllKeys) {
				pars.put(key, request.QueryString[key]);
			}
			JSONArray users = null;
			if (cmd == "sendUsers" || cmd == "sendBio" || cmd == "getBio") {
				try {
					users = new JSONArray(JArray.Parse(new StreamReader(request.InputStream).ReadToEnd()));
				} catch (JsonReaderException) {
					return 400;
				}
			}
			Device d = iface.getNewDevice(pars);
			if (d == null) {
				return 400;
			}
			answer = commands[cmd](d, users);
			return 200;
		}
	}
}
