/*
 * Filters log lines per instance by a Verbosity level and writes them either to the console or to
 * a native function named verboseC, found through the library handle obtained when the class
 * initializes. Instances prefix each line with their runtime class name and ID, then pass it to
 * the shared static println. println resolves the native function on first use and caches it. If
 * the handle or the symbol is missing, it switches all later calls to the console. On Mono the
 * native path is off from the start.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using static System.Environment;

namespace lantavex
{
    public class Log
    {
        static bool runningOnMono = Type.GetType("Mono.Runtime") != null;
        static bool use_native_verbose = !runningOnMono;
        static VerboseNative verboseC = null;
        // helper methods: invoke function at library, set use_native_verbose always false if fail
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U4)]
		private delegate uint VerboseNative([In] StringBuilder msg);

        // mudar essa variavel vai mudar a localizacao da dll

        // basicamente quando carrega a classe ja carrega a ifdevice4j.dll

        public static string dllname = "ifdevice4j.dll";
        public static IntPtr dllhandle = NativeLibrary.LoadLibrary(dllname);
        
		/// <summary>
		/// Each fallback sets use_native_verbose to false and calls println again, so the message
		/// still reaches the console. Once the delegate is cached, the recursive call takes the
		/// verboseC branch, which gets the message plus a newline and whose return value is
		/// discarded.
		/// </summary>
		protected static void println(string msg)
		{
            DateTime d = DateTime.Now;
			if (use_native_verbose == false)
			{
				if (runningOnMono)
				{
					Console.WriteLine(msg);
					return;
				}
				Console.WriteLine(d + "|" + msg);
				return;
			}
			if (verboseC != null)
			{
				verboseC(new StringBuilder(msg + "\n"));
				return;
			}
			if (dllhandle == IntPtr.Zero)
			{
				Console.Error.WriteLine("Falha ao tentar carregar: " + Log.dllname);
				use_native_verbose = false;
                Log.println(msg);
				return;
			}
			IntPtr addr = NativeLibrary.GetProcAddress(Log.dllhandle, "verboseC");
			if (addr == IntPtr.Zero)
			{
				Console.Error.WriteLine("Falha ao tentar carregar: 'verboseC'.");
				use_native_verbose = false;
                Log.println(msg);
				return;
			}
			verboseC = (VerboseNative)Marshal.GetDelegateForFunctionPointer(addr, typeof(VerboseNative));
			Log.println(msg);
		}

        /// <summary>
        /// Returns the length of the prefixed line whether or not it is printed. Example: a Dummy
        /// with ID 3 calling verboseINFO("x") builds "|Dummy|3| x" (11 chars) and prints it only at
        /// INFO or DEBUG.
        /// </summary>
        private int verbose_in(string msg, Verbosity level)
        {
			string cname = GetType().Name;
			string msgToSend = "|" + cname + "|" + id + "| " + msg;
			int ret = msgToSend.Length;
			if (verbosity >= level)
			{
				Log.println(msgToSend);
			}
			return ret;
        }
        
        /// <summary>
        /// NONE is the lowest named level, so this prints at every named verbosity.
        /// </summary>
        public int verbose(string msg)
        {
            return this.verbose_in(msg, Verbosity.NONE);
        }

        public int verboseFATAL(string msg)
        {
            return this.verbose_in(msg, Verbosity.FATAL);
        }

        public int verboseERROR(string msg)
        {
            return this.verbose_in(msg, Verbosity.ERROR);
        }

        public int verboseWARN(string msg)
        {
            return this.verbose_in(msg, Verbosity.WARN);
        }

        public int verboseINFO(string msg)
        {
            return this.verbose_in(msg, Verbosity.INFO);
        }

        public int verboseDEBUG(string msg) {
            return verbose_in(msg, Verbosity.DEBUG);
        }

        public Verbosity Level
        {
            get { return this.verbosity; }
            set { this.verbosity = value; }
        }

        public String ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        // Nivel de verbosidade de para printar no log (stdout)
        public enum Verbosity
        {
            NONE = 0,
            FATAL,
            ERROR,
            WARN,
            INFO,
            DEBUG
        }
        Verbosity verbosity = Verbosity.INFO;
        String id = "";
        public Log()
        {
            this.verbosity = Verbosity.INFO;
        }

        public Log(Verbosity level)
        {
            this.verbosity = level;
        }

        // Carrega verbosidade no JSON quando entra pelo instanciador do DEVICE...
        public Log(JObject c)
        {
            if(c == null || !c.ContainsKey("verbosity")) {
                verbosity = Verbosity.INFO;
                return;
            }
            // The value is read as text and must parse as an integer. Any integer is cast even
            // outside the enum, so "9" passes every level check and "-1" blocks even verbose. Text
            // such as "DEBUG" fails to parse and falls back to INFO.
            String vv = c.GetValue("verbosity").ToString();
            try {
                int vi = int.Parse(vv);
                this.verbosity = (Verbosity)vi;
            } catch (Exception) {
                verbosity = Verbosity.INFO;
            }
        }
    }
}
