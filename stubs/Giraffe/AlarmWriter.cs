// Stand-in for the Giraffe alarm library, which is not to be had here: only the members that
// ProcessWatcher.NET calls. Each alarm is a file of its own in the alarm folder, named by the time
// to the millisecond, holding the application, the severity and the text, one a line.
using System;
using System.IO;

namespace Giraffe
{
	public class AlarmWriter
	{
		private string path;

		public AlarmWriter(string path)
		{
			this.path = path;
		}

		public void writeAlarm(string application, string severity, string text)
		{
			Directory.CreateDirectory(path);
			File.WriteAllLines(Path.Combine(path, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".alarm"), new string[] { application, severity, text });
		}//writeAlarm()
	}
}
