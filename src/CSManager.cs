/*
 * Runs device commands from the command line and, in production mode, runs a long-lived service.
 * Main checks the arguments, turns them into a JSON key/value object, builds a device with
 * Utils.getDevice and runs one command on it. JSON results go to standard output and counts go to
 * standard error. With "producao" as the first argument, MainProd loads the configuration, starts
 * the DeviceManager on its own thread and serves web requests on a port derived from the
 * configuration.
 */
using System;
using com.zaldera.utils;
using java.util;
using org.json.simple;

namespace lantavex
{
	public class CSManager : Verbosity , com.zaldera.lantavex.IfaceDevice
	{
		private static com.zaldera.lantavex.DeviceManager dm;

		public CSManager ()
		{}

		/// <summary>
		/// Fills the parameter map from the argument array, then from conf/lantavex.ini. The
		/// VERBOSITY value is applied to this object's log level and handed to the static manager
		/// created here.
		/// </summary>
		public void initModule(String[] pars)
		{
			HashMap config = com.zaldera.lantavex.LANTAVEX_config.getParams();
			Getopts.parseStringArray(config, pars);
			Getopts.parseIniFile(config, "conf/lantavex.ini");

			int verbosity = Getopts.getIntValue(config, "VERBOSITY");
			setLevel(verbosity);
			verboseDEBUG("config="+config);
			dm = com.zaldera.lantavex.DeviceManager.getInstance(this, verbosity, config);
			verbose("VERBOSITY="+verbosity);
			// The manager runs on a separate thread named "DeviceManager", so initModule returns
			// as soon as that thread is started.
			java.lang.Thread t = new java.lang.Thread(dm, "DeviceManager");
			t.start();
		}
		
		public com.zaldera.lantavex.Device getNewDevice(JSONObject pars)
		{
			return Utils.getDevice(pars);
		}

		public static void MainProd(String[] args)
		{
			CSManager csManager = new CSManager();
			csManager.initModule(args);
			// The web server port is VERBOSITY_PORT plus 2, so a value of 5000 gives 5002; if
			// checkPort rejects it, the process ends with code 0.
			int port = com.zaldera.lantavex.DeviceManager.getIntValue("VERBOSITY_PORT")+2;
			if (!Verbosity.checkPort(port))
			{
				Environment.Exit(0);
			}
			String logFileName = Utils.getLogFilename("monitorCS");
			enableFileOutput(logFileName);
			com.zaldera.lantavex.UserWebRequest.webServerRun(csManager, port);
			// Once webServerRun returns, the process ends with status 1.
			Environment.Exit(1);
		}
		
		public static void Main(String[] args)
		{
			JSONObject pars = new JSONObject();
			String[] cmds = new String[] { "getTime","getInfo", "getEvents", "getUsers", "sendUsers", "getBio", "sendBio" };
			if (args.Length < 1)
			{
				Console.Error.WriteLine("\nModulo SIIN implementacao .Net.");
				Console.Error.WriteLine("\nAjuda:");
				Console.Error.WriteLine("\tsiin.Net.exe <CMD> <arquivo> <chave1> <valor1> ... <chaveN> <valorN>");
				Console.Error.WriteLine("\nOnde <CMD>:");
				Console.Error.WriteLine("\tgetInfo\n\tgetEvents\n\tgetUsers\n\tsendUsers\n\tgetBio\n\tsendBio");
				Console.Error.WriteLine("\nParametros obrigatorios:");
				Console.Error.WriteLine("\tmodelo\n\tporta\n\tnro\n\tip");
				Console.Error.WriteLine("\nExemplo:");
				Console.Error.WriteLine("\tsiin.Net.exe getInfo - modelo printpoint3 nro 1 ip 192.168.1.1 porta 3000");
				Console.Error.WriteLine("\tsiin.Net.exe sendUsers list.json modelo printpoint3 nro 1 ip 192.168.1.1 porta 3000");
				Console.Error.WriteLine("\nPara producao, usar o primeiro parametro \"producao\":");
				Console.Error.WriteLine("\tsiin.Net.exe producao - verbosity 5\n");
				Environment.Exit(1);
				return;
			}
			// Every argument must have a partner, which is why the usage examples put a "-"
			// placeholder after the command.
			if (args.Length%2 != 0)
			{
				Console.Error.WriteLine("Os paramentros devem vir em pares.");
				Environment.Exit(1);
			}
	 		else if (args[0].Equals("producao"))
			{
				//entre no modo de producao (pronto pra subir no windows ou linux)
				MainProd(args);
			}

			bool valid = false;
			foreach (String c in cmds)
			{
				if (args[0].Equals(c))
				{
					valid = true;
				}
			}
			if (!valid)
			{
				Console.Error.WriteLine("Comando invalido: "+args[0]);
				Environment.Exit(1);
			}
			// The command is paired like any other key, so "sendUsers list.json" stores the key
			// sendUsers with the value list.json next to modelo, nro, ip and porta.
			for (int i = 0; i+1<args.Length; i+=2)
			{
				pars.put(args[i], args[i+1]);
			}

			com.zaldera.lantavex.Device d = Utils.getDevice(pars);
			// A null device is reported as an invalid modelo value and ends the process with code
			// 1.
			if (d == null)
			{
				Console.Error.WriteLine("modelo invalido");
				Environment.Exit(1);
			}

			if (args[0].Equals("getTime"))
			{
				java.util.Date d2 = d.getTime();
				Console.WriteLine(d2);
				return;
			}
			else if (args[0].Equals("getInfo"))
			{
				JSONObject jo = new JSONObject();
				d.getInfo(jo);
				Console.WriteLine(jo);
			}
			else if (args[0].Equals("getEvents"))
			{
				JSONArray ja = new JSONArray();
				d.getEvents(ja);
				Console.WriteLine(ja);
			}
			else if (args[0].Equals("sendUsers"))
			{
				// The second argument names the JSON array file, and a null load ends the process
				// with code 10.
				JSONArray ja = Util.loadJSONArrayFile(d, args[1]);
				if (ja == null)
				{
					Environment.Exit(10);
				}
				JSONArray ja2 = new JSONArray();
				// sendUsers fills ja2, which is printed, and returns the count that is reported as
				// registered users.
				int n = d.sendUsers(ja,ja2);
				Console.WriteLine(ja2);
				Console.Error.WriteLine("Usuarios cadastradas: "+n);
			}
			else if (args[0].Equals("getUsers"))
			{
				JSONArray ja = d.getUsers();
				if (ja == null)
				{
					Environment.Exit(10);
				}
				Console.WriteLine(ja);
				Console.Error.WriteLine("Total de usuarios: "+ja.size());
			}
			else if (args[0].Equals("sendBio"))
			{
				JSONArray ja = Util.loadJSONArrayFile(d, args[1]);
				if (ja == null)
				{
					Environment.Exit(10);
				}
				JSONArray ja2 = new JSONArray();
				int n = d.sendBio(ja,ja2);
				Console.WriteLine(ja2);
				Console.Error.WriteLine("Biometrias cadastradas: "+n);
			}
			else if (args[0].Equals("getBio"))
			{
				JSONArray ja = Util.loadJSONArrayFile(d, args[1]);
				if (ja == null)
				{
					Environment.Exit(10);
				}
				// The array loaded from the file is passed to getBio, that same array is printed
				// afterward, and n is reported as the number of imported biometrics.
				int n = d.getBio(ja);
				Console.WriteLine(ja);
				Console.Error.WriteLine("Biometrias importadas: "+n);
			}
		}
	}
}
