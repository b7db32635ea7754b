/*
 * Exposes device drivers to a native host through the static Iface methods, and to the Device
 * interface through the lowercase methods. Each Iface call parses a JSON string, either a config
 * object or an array [config, users]. It gets the driver cached under the config's nro from
 * GetDevice, runs one abstract operation, and returns either a code or the low 32 bits of an
 * unmanaged ANSI buffer holding the JSON reply. That buffer stays in the device's ptr until the
 * next GetDevice lookup for the same nro frees it, so the host must read it first. GetPtr turns
 * the 32-bit value back into the full address, and Main runs a single command from the command
 * line.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections.Generic;
using org.json.simple;

namespace lantavex
{
    /// <summary>
    /// Each class_models row holds the driver class name first, then the model names that select
    /// it. GetDevice reflects on "lantavex." plus that first entry, so renaming a driver class
    /// requires updating its row.
    /// </summary>
    public abstract class NativeDevice : Log, com.zaldera.lantavex.Device
    {
        protected JObject config = null;
        protected int currentNSR = 0;
        protected int nro = 0;
        protected string port = "";
        protected string ip = "";    
        /// <summary>
        /// Reply buffer from the last Iface call on this device. It is kept here until GetDevice
        /// frees it on the next lookup.
        /// </summary>
        protected IntPtr ptr = IntPtr.Zero;
        public static string[][] class_models = {
             new string[] { "Dimep", "printpoint2", "printpoint3", "smart", "miniprint" },
             new string[] { "TopdataREP", "InnerREPPlus" },
             new string[] { "TopdataOld", "topdata", "InnerREP" },
             new string[] { "Dummy","dummy","dotnet" }};

        /// <summary>
        /// Model list buffer from IfaceGetModels, made once and never replaced. GetPtr also returns
        /// it when no device buffer matches.
        /// </summary>
        public static IntPtr ptrmodels = IntPtr.Zero;
        /// <summary>
        /// Drivers keyed by nro and shared by every caller. GetDevice and GetPtr take lock(devs)
        /// around every access.
        /// </summary>
        public static Dictionary<int,NativeDevice> devs = new Dictionary<int,NativeDevice>();
        // Dispara quando método é chamado usando FFI
        public NativeDevice(JObject c) : base(c)
        {
            config = c;
            // GetDevice checks that nro is present before building a driver. ID takes its value so
            // log lines show which device wrote them.
            nro = (int)config.GetValue("nro");
            ID = nro.ToString();
        }
             

        /// <summary>
        /// Tries the names in Result.IDs in order and returns the value of the first one present,
        /// with key set to that name. If none is present, the result is null and key is left at the
        /// last name tried.
        /// </summary>
        public static string GetID(JObject juser, out string key)
        {
            key=null;
            if(juser == null)
                return null;
            for(int i=0;i<Result.IDs.Length;i++) {
                var k = Result.IDs[i]; 
                key = k;
                if(juser.ContainsKey(k)) {
                    return juser.GetValue(k).ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Joins every model name, skipping each row's class name, and leaves a trailing separator:
        /// the Dummy row alone gives "dummy|dotnet|".
        /// </summary>
        public static int IfaceGetModels(string config) {
            string buff ="";

             foreach(string[] m in NativeDevice.class_models)
             {
                for(int i = 1; i< m.Length; i++)
                buff += (m[i]+"|");
             }
             // The buffer is made on the first call and kept. The returned int holds only the low
             // 32 bits of the pointer; GetPtr falls back to ptrmodels to recover the full address.
             if(ptrmodels == IntPtr.Zero)
                ptrmodels = Marshal.StringToHGlobalAnsi(buff);
            return NativeDevice.ConvertToInt32(ptrmodels);
        }
    
        /// <summary>
        /// The entry is keyed by the same ID name the user carried, as {k: value, cod_error: err}.
        /// Users without any ID get no entry, so results can be shorter than users.
        /// </summary>
        protected void AddResult(JObject user, JArray res, int err) {
            string  key = null;
            string id = GetID(user, out key);
            if(id == null)
                return;
            JObject r = new JObject();
            r.Add(key,id);
            r.Add("cod_error", err);
            res.Add(r);
        }

        protected int getEndIterDelay() {
            return 30;
        }
        

        /// <summary>
        /// Keeps the low 32 bits and reinterprets them as signed. An address of 0x180000000 masks
        /// to 0x80000000, which becomes -2147483648 under the default unchecked cast.
        /// </summary>
        public static int ConvertToInt32(IntPtr ptr)
        {
            return (int)(ptr.ToInt64() & 0x00000000FFFFFFFF);
        }

        /// <summary>
        /// Returns null when any of nro, modelo, ip or porta is missing, or when the model is
        /// unknown. A cached device for the nro is returned before the model is looked at, so a
        /// later config with a different modelo still gets the first driver and that driver's
        /// stored config.
        /// </summary>
        public static NativeDevice GetDevice(JObject jconfig) 
        {     
            // Checa se todos os parametros necessarios estão presentes
            String[] keys = {"nro","modelo","ip","porta"};
            foreach(String k in keys) {
                if(!jconfig.ContainsKey(k)) {
                    return null;
                }
            }

            Int32 nro = (Int32)jconfig.GetValue("nro");
            String modelo = (String)jconfig.GetValue("modelo");

            NativeDevice dev = null;
            bool found = false;
            lock(devs) {
                found = devs.TryGetValue(nro, out dev);
                if(found ) {
                    // Freeing here ends the previous reply buffer, so each Iface call for this nro
                    // invalidates the pointer the last one returned.
                    if(dev.ptr != IntPtr.Zero) {
                        Marshal.FreeHGlobal(dev.ptr);
                        dev.ptr = IntPtr.Zero;
                    }
                    return dev;
                }
            }
            
            foreach(string[] models in NativeDevice.class_models)
            {
                for(int i = 1; i < models.Length; i++)
                {
                    // Model names match without regard to case and never against index 0, so
                    // "DotNet" matches "dotnet" and selects lantavex.Dummy.
                    if(String.Compare(modelo, models[i], true) == 0)
                    {
                        Type type = Type.GetType("lantavex." + models[0]);
                        if (type == null)
                        {
                            Log.println("Falha ao tentar carregar modelo: " + models[i]+" - Class: "+models[0]);
                            // This leaves only the current row, and later rows are still searched
                            // for the same model name.
                            break;
                        }
                        
                        dev = (NativeDevice)Activator.CreateInstance(type, jconfig);
                        
                        lock(devs) {
                            // Two threads creating the same nro at once both get the one added first.
                            if(!devs.TryAdd(nro, dev))
                                dev = devs[nro];
                        }
                        return dev;
                    }
                }
            }
            return null; // Modelo não encontrado, tem caso que o client usa como checar se modelo invalido
        }

        /// <summary>
        /// Returns 2 for unparsable JSON, 0 for an unknown or incomplete config, and otherwise the
        /// buffer value. The reply is the caller's config plus whatever GetInfo added; Dummy, for
        /// example, adds "teste": "1".
        /// </summary>
        public static int IfaceGetInfo(string config)
        {
            JObject jconfig = null;
                      
            // Extraindo config em jsonstring
            try {
                jconfig = JObject.Parse(config);

            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }

            NativeDevice dev = GetDevice(jconfig);
            if(dev == null) {
                return 0;
            }
            // Inicia para que uma mensagem pedindo protocolo seja enviadas
            // Se não tiver protocolo aqui, não retornar desconto de relogio nas batidas.
            dev.GetInfo(jconfig);
            
            dev.ptr = Marshal.StringToHGlobalAnsi(jconfig.ToString());

            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        public static int IfaceGetTime(string config)
        {
            JObject jconfig = new JObject();

            // Extraindo config em jsonstring
            try {
                jconfig = JObject.Parse(config);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }
            
            NativeDevice dev = GetDevice(jconfig);
            if(dev == null) {
                return 0;
            }


            DateTime d = dev.GetTime();
            if(d == DateTime.MinValue) {
                return 0;
            }
            

            // The driver's time is taken as local, and subtracting the zone offset gives UTC:
            // 12:00 at offset -03:00 becomes 15:00. The seconds since the Unix epoch are then
            // returned. A failed read and a missing device both give 0.
            TimeZone z = TimeZone.CurrentTimeZone;
            TimeSpan offset = z.GetUtcOffset(d);

            DateTime newDate = d.Subtract(offset);
            
            return (int)(newDate - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// Unlike the other entry points, a parse failure here returns 0. So 0 covers bad JSON, no
        /// device and a refused set, while 1 means SetTime returned true. diff defaults to 0 when
        /// it is absent.
        /// </summary>
        public static int IfaceSetTime(string config)
        {
            JObject jconfig = new JObject();

            // Extraindo config em jsonstring
            try {
                jconfig = JObject.Parse(config);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 0;
            }
            
            NativeDevice dev = GetDevice(jconfig);
            if(dev == null) {
                return 0;
            }



            int r=0;
            int diff=0;
            if(jconfig.ContainsKey("diff")) {
                diff = (Int32)jconfig.GetValue("diff");
            }
            if(dev.SetTime(diff)) 
                r=1;
            return r;
        }

        /// <summary>
        /// ctx must be an array whose element 0 is the config object and element 1 the users array.
        /// The driver's return value is dropped, and the reply holds only the results it appended.
        /// </summary>
        public static int IfaceSendUsers(string ctx)
        {
            JArray jctx = new JArray();

            try {
                jctx = JArray.Parse(ctx);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }

            JObject jconfig = (JObject)jctx[0];
            JArray jusers = (JArray)jctx[1];

            NativeDevice dev = GetDevice(jconfig);
            if(dev == null)
                return 0;
        
            JArray jres = new JArray();

            dev.SendUsers(jusers, jres);

            dev.ptr = Marshal.StringToHGlobalAnsi(jres.ToString());
                
            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        /// <summary>
        /// Callers here rely on this contract: GetTime returns DateTime.MinValue on a failed read,
        /// and GetUsers may return null. GetBio fills the given users in place. GetEvents returns
        /// the next NSR, 0 after a failed read, or a negative value to drop the reply.
        /// </summary>
        public abstract void GetInfo(JObject config);
        public abstract DateTime GetTime();
        public abstract bool SetTime(int diff);

        public abstract int SendUsers(JArray users, JArray results);
        public abstract JArray GetUsers();

        public abstract int SendBio(JArray users, JArray results);
        public abstract int GetBio(JArray users);
        public abstract int GetEvents(JArray offs);

        public static int IfaceGetUsers(string config)
        {
            JObject jconfig = new JObject();

            // Extraindo config em jsonstring
            try {
                jconfig = JObject.Parse(config);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }
            
            NativeDevice dev = GetDevice(jconfig);
            if(dev == null) {
                return 0;
            }

            // A null list returns 0 with no buffer, while an empty list still yields a buffer
            // holding "[]".
            JArray jusers = dev.GetUsers();
            if(jusers == null)
                return 0;

            dev.ptr = Marshal.StringToHGlobalAnsi(jusers.ToString());

            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        public static int IfaceSendBio(string ctx)
        {
            JArray jctx = new JArray();
            try {
                jctx = JArray.Parse(ctx);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }

            JObject jconfig = (JObject)jctx[0];
            JArray jusers = (JArray)jctx[1];

            NativeDevice dev = GetDevice(jconfig);
            if(dev == null)
                return 0;
        
            JArray jres = new JArray();

            dev.SendBio(jusers, jres);

            dev.ptr = Marshal.StringToHGlobalAnsi(jres.ToString());
                
            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        public static int IfaceGetBio(string ctx)
        {
            JArray jctx = new JArray();
            try {
                jctx = JArray.Parse(ctx);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }

            JObject jconfig = (JObject)jctx[0];
            JArray jusers = (JArray)jctx[1];

            NativeDevice dev = GetDevice(jconfig);
            if(dev == null)
                return 0;
        
            // GetBio writes into the users it is given, and those same objects are serialized as
            // the reply.
            dev.GetBio(jusers);

            dev.ptr = Marshal.StringToHGlobalAnsi(jusers.ToString());
                
            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        public static int IfaceGetEvents(string config)
        {
            JObject jconfig = new JObject();

            // Extraindo config em jsonstring
            try {
                jconfig = JObject.Parse(config);
            } catch (JsonReaderException e) {
                Log.println(e.Message);
                return 2;
            }
            
            NativeDevice dev = GetDevice(jconfig);
            if(dev == null) {
                return 0;
            }

            JArray offs = new JArray();
            int ev = collect(dev, jconfig, offs);
            // Only a negative result drops the reply. A result of 0 still returns a buffer with
            // whatever offs holds.
            if(ev < 0)
                return 0;           
            
            dev.ptr = Marshal.StringToHGlobalAnsi(offs.ToString());

            return NativeDevice.ConvertToInt32(dev.ptr);
        }

        /// <summary>
        /// Reads the events from the NSR the config gives, and keeps the NSR the driver returns
        /// for the next run; after a failed read (0) the next run starts here again.
        /// </summary>
        static int collect(NativeDevice dev, JObject jconfig, JArray offs) {
            // Example: with no nsr in the config, the first run starts at 20; if the driver
            // returns 57, a later run without nsr starts at 57. GetEvents receives only offs, so
            // the start point reaches the driver through currentNSR, set here.
            if(jconfig.ContainsKey("nsr")) {               
                dev.currentNSR = (int)jconfig.GetValue("nsr");
            } else {
                if (dev.currentNSR == 0)
                    dev.currentNSR = 20;
            }

            int ev = dev.GetEvents(offs);
            if(ev > 0)
                dev.currentNSR = ev;
            return ev;
        }

        // com.zaldera.lantavex.Device, as CSManager calls it: each hands on to the driver's own.
        public java.util.Date getTime() {
            DateTime d = GetTime();
            // MinValue from a driver marks a failed read, as in IfaceGetTime.
            if(d == DateTime.MinValue)
                return null;
            // DateTimeOffset takes a Local or Unspecified time with the machine's offset, so the
            // result is UTC milliseconds.
            return new java.util.Date(new DateTimeOffset(d).ToUnixTimeMilliseconds());
        }

        public void getInfo(JSONObject info) {
            GetInfo(info);
        }

        public int getEvents(JSONArray offs) {
            // Uses the config stored when the driver was built. An nsr given there is reapplied on
            // every call and overrides the NSR the last run kept.
            return collect(this, config, offs);
        }

        public int sendUsers(JSONArray users, JSONArray results) {
            return SendUsers(users, results);
        }

        public JSONArray getUsers() {
            JArray users = GetUsers();
            return users == null ? null : new JSONArray(users);
        }

        public int sendBio(JSONArray users, JSONArray results) {
            return SendBio(users, results);
        }

        public int getBio(JSONArray users) {
            return GetBio(users);
        }

        /// <summary>
        /// Returns the full address of the device buffer whose low 32 bits equal lower. With no
        /// match it returns ptrmodels, which is zero until IfaceGetModels has run.
        /// </summary>
        public static Int64 GetPtr(Int32 lower) {
            lock(NativeDevice.devs)
            {
                foreach (KeyValuePair<int, NativeDevice> entry in NativeDevice.devs)
                {
                    int nptr = NativeDevice.ConvertToInt32(entry.Value.ptr);
                    if(nptr == lower) {
                        return (long)entry.Value.ptr;
                    }

                }
            }
            return (long)NativeDevice.ptrmodels;
        }

        /// <summary>
        /// args[0] names the command, args[1] is a JSON users file or "-" for none, and each later
        /// pair becomes a string-valued config entry. With a file the method receives [config,
        /// users], otherwise the config alone. Exit code 2 means bad JSON in the file, 3 a read
        /// error, and 4 no matching Iface method.
        /// </summary>
        public static void MainDevice(string[] args) {
            JObject jconfig = new JObject();
            JArray juser =  null;            
            string juserstr = null;
            JArray jres = null;
            for(int i=2 ;i < args.Length; i+=2) {
                jconfig.Add(args[i], args[i+1]); 
            }
            if(!args[1].Equals("-")) {
                try {
                    juserstr = File.ReadAllText(args[1]);            
                    juser = JArray.Parse(juserstr);
                } catch (JsonReaderException e) {
                    Console.WriteLine(e.Message);
                    Environment.Exit(2);
                } catch (IOException e) {
                    Console.WriteLine(e.Message);
                    Environment.Exit(3);
                }
            }

            string cmd = "Iface" + args[0];
            // Command names are case-sensitive: "GetInfo" resolves to IfaceGetInfo.
            MethodInfo method = typeof(NativeDevice).GetMethod(cmd);
            if (method == null)
            {
                Log.println("Metodo '" + cmd + "' nao encontrado");
                Environment.Exit(4);
            }
            int ret = 0;
            if(juser != null) {                
                jres = new JArray();
                jres.Add(jconfig);
                jres.Add(juser);
                ret = (int)method.Invoke(null, new object[]{jres.ToString()});
            } else {
                ret = (int)method.Invoke(null, new object[]{jconfig.ToString()});
            }
			// A reply buffer is printed as its JSON; codes and times as the number itself.
			Int64 reply = GetPtr(ret);
			// A plain code that matches no device buffer falls back to ptrmodels. That is zero
			// unless the command was GetModels, so the number itself is printed.
			Console.WriteLine(reply != 0 ? Marshal.PtrToStringAnsi((IntPtr)reply) : ret.ToString());
            if (Log.dllhandle != IntPtr.Zero)
                NativeLibrary.FreeLibrary(Log.dllhandle);
            Environment.Exit(0);
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("\nModulo SOLRONO implementacao .Net.");
				Console.Error.WriteLine("\nAjuda:");
				Console.Error.WriteLine("\tsolrono.Net.exe <CMD> <arquivo> <chave1> <valor1> ... <chaveN> <valorN>");
				Console.Error.WriteLine("\nOnde <CMD>:");
                Console.Error.WriteLine("\tGetInfo\n\tGetEvents\n\tGetUsers\n\tSendUsers\n\tGetBio\n\tSendBio");
				Console.Error.WriteLine("\nParametros obrigatorios:");
				Console.Error.WriteLine("\tmodelo\n\tporta\n\tnro\n\tip");
                Console.Error.WriteLine("\nExemplo:");
                Console.Error.WriteLine("\tsolrono.Net.exe GetInfo - modelo printpoint3 nro 1 ip 192.168.1.1 porta 3000");
                Console.Error.WriteLine("\tsolrono.Net.exe SendUsers list.json modelo printpoint3 nro 1 ip 192.168.1.1 porta 3000");
				Environment.Exit(1);
				return;
            }
            // The arguments are the command, the file or "-", then key/value pairs, so the count
            // must be even; the help's GetInfo example has ten.
            if (args.Length %2 != 0) {
                Console.Error.WriteLine("Os paramentros devem vir em pares.");
                Environment.Exit(1);
            }

			MainDevice(args);

			Environment.Exit(0);
		}
	}
}
