// Stand-in for the Java class library used from .NET (java.util, java.lang), which no registry
// here serves, with only the members CSManager and the stand-ins call.
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace java.util
{
	/// <summary>String keys and values, printed {KEY=value, ...} as Java does.</summary>
	public class HashMap : Dictionary<string, string>
	{
		public override string ToString()
		{
			return "{" + String.Join(", ", this.Select(e => e.Key + "=" + e.Value)) + "}";
		}
	}

	/// <summary>A moment from epoch milliseconds, printed like Java's Date.toString.</summary>
	public class Date
	{
		DateTimeOffset moment;

		public Date(long millis)
		{
			moment = DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime();
		}

		public override string ToString()
		{
			TimeSpan offset = moment.Offset;
			string zone = offset == TimeSpan.Zero ? "UTC" : "GMT" + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
			return moment.ToString("ddd MMM dd HH:mm:ss ", CultureInfo.InvariantCulture) + zone + moment.ToString(" yyyy", CultureInfo.InvariantCulture);
		}
	}
}

namespace java.lang
{
	public interface Runnable
	{
		void run();
	}

	public class Thread
	{
		System.Threading.Thread thread;

		public Thread(Runnable target, string name)
		{
			thread = new System.Threading.Thread(target.run) { Name = name };
		}

		public void start()
		{
			thread.Start();
		}
	}
}
