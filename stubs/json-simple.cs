// Stand-in for json-simple (org.json.simple), which no registry here serves for .NET, with only
// the members CSManager and the stand-ins call: JSONObject and JSONArray hand on to Newtonsoft's
// JObject and JArray, and print compact JSON as json-simple does.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace org.json.simple
{
	public class JSONObject : JObject
	{
		public void put(string key, object value)
		{
			this[key] = JToken.FromObject(value);
		}

		public override string ToString()
		{
			return ToString(Formatting.None);
		}
	}

	public class JSONArray : JArray
	{
		public JSONArray()
		{
		}

		public JSONArray(JArray items) : base(items)
		{
		}

		public int size()
		{
			return Count;
		}

		public override string ToString()
		{
			return ToString(Formatting.None);
		}
	}
}
