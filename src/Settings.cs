using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace ProcessWatcher.NET
{
	/// <summary>
	/// The values ProcWatcherThread is built from, read from the settings file; a value left out
	/// of the file keeps its default here, which turns that part off.
	/// </summary>
	public class Settings
	{
		public int interval = 5;
		public string file = "NoFileIsToBeUsedOnlyScreen";
		[XmlArrayItem(typeof(string))]
		public ArrayList monitored = new ArrayList();
		public string ff;
		[XmlArrayItem(typeof(string))]
		public ArrayList processNames = new ArrayList();
		public int[] pids = new int[0];
		public int ws = -1, vm = -1, privm = -1, pagem = -1;
		public long maxLogSize;
		public int backLogs;
		public bool logRotEnabled;
		public string odd = "LightGray", even = "White";
		[XmlArrayItem(typeof(AlarmCondition))]
		public ArrayList alarmConditions = new ArrayList();
		public string alarmPath;

		public static Settings load(string path)
		{
			StreamReader sr = new StreamReader(path);
			try
			{
				return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(sr);
			}
			finally
			{
				sr.Close();
			}
		}//load()
	}
}
