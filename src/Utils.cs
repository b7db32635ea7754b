/*
 * Static helpers: iterating a JSON array with a callback that can stop it, getting a driver for a
 * config, and naming a log file.
 */
using System;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace lantavex
{
    public class Utils
    {
        public delegate int JSONPerformElement(JObject elem, object[] context, ref int count);

        /// <summary>
        /// Calls callback on each element in order until it returns nonzero. Returns the index of
        /// that element, or the array length if none stops; a stop on the third element returns 2.
        /// Elements must be JObjects.
        /// </summary>
        public static int jsonIter(JArray array, JSONPerformElement callback, object[] context, ref int count)
        {
            int r;
            Int32 _index = 0;
            foreach (JObject o in array)
            {  
                r = callback(o, context, ref count);                         
                if (r != 0) break; // callback mandou parar               
                _index += 1;
            }     
            return _index;
        }

        /// <summary>
        /// The driver NativeDevice.GetDevice picks for these pars; null for an unknown model.
        /// </summary>
        public static com.zaldera.lantavex.Device getDevice(org.json.simple.JSONObject pars)
        {
            return NativeDevice.GetDevice(pars);
        }

        public static string getLogFilename(string name)
        {
            return name + ".log";
        }
    }
}
