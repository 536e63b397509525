using System;

namespace ProcessWatcher.NET
{
	/// <summary>
	/// One alarm rule, as generateAlarms reads it: the alarm is raised when processName is missing
	/// from the list, or when its property compares to valueToCompareTo as the first set comparison says.
	/// </summary>
	public class AlarmCondition
	{
		public string processName;
		public bool alarmOnNotExisting;
		public string property = "Select property";
		public bool equals, differentFrom, lessThan, greaterThan;
		public string valueToCompareTo;
		public string alarmText;
		public string alarmSev;
	}
}
