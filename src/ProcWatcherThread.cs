/*
 * Samples the running processes on a fixed interval, lists the selected ones in a WinForms list
 * view, can append each sample to a log file and raises alarms from configured rules. runThread
 * loops forever. On the window's thread it passes every process from Process.GetProcesses through
 * isSelected, builds one row per match from getValue strings in the order of monitored, and
 * stripes the rows. Back on its own thread it rotates the log with fixLogs, writes the sample in
 * the format that ff names, then runs generateAlarms. The log writers and the alarm checks read
 * the list rows as their shared snapshot, and the list is cleared only after the sleep, so the
 * rows stay on screen between passes.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Xml;

namespace ProcessWatcher.NET
{
	public class ProcWatcherThread
	{
		/// <summary>
		/// Rows are added here but the columns are not: alarm checks and the XML writer find
		/// columns by header text, while the text and HTML writers take the first noOfMonitored
		/// sub-items by position.
		/// </summary>
		private ListView lv;
		/// <summary>
		/// Length of one pass's pause, in seconds, since the sleep multiplies it by 1000.
		/// </summary>
		private int interval;
		private StatusBar sb;
		/// <summary>
		/// Log path; the value "NoFileIsToBeUsedOnlyScreen" turns logging off, and rotated copies
		/// are named file.1 up to file.backLogs.
		/// </summary>
		private string file;
		/// <summary>
		/// Property names, each matched to a case in getValue; noOfMonitored of them are read, so
		/// it must not exceed monitored.Count, and a name with no case yields an empty cell.
		/// </summary>
		private ArrayList monitored;
		private int noOfMonitored;
		/// <summary>
		/// Output format key: "sc", "comma" and "tab" give delimited text, "html" and "xml" give
		/// markup.
		/// </summary>
		private string ff;
		private ArrayList processNames;
		private int processNameCount;
		private int[] pids;
		/// <summary>
		/// Minimum sizes in kB for the memory filters; -1 turns a filter off.
		/// </summary>
		private int vm, privm, pagem, ws;
		/// <summary>
		/// Limit in kB, compared with the log's byte length divided by 1024.
		/// </summary>
		private long maxLogSize;
		private int backLogs;
		private bool logRotEnabled;
		/// <summary>
		/// Background colours of alternating rows, the first row taking even.
		/// </summary>
		public Color odd, even;
		private ArrayList alarmConditions;
		private string alarmPath;
		/// <summary>
		/// The lists and the array are kept by reference, so changes the caller makes to them later
		/// are seen by the next pass.
		/// </summary>
		public ProcWatcherThread(ListView lv, int interval, StatusBar sb, string file, ArrayList monitored, int noOfMonitored, string ff, ArrayList processNames, int processNameCount, int[] pids, int ws, int vm, int privm, int pagem, long maxLogSize, int backLogs, bool logRotEnabled, Color odd, Color even, ArrayList alarmConditions, string alarmPath)
		{
			this.alarmPath = alarmPath;
			this.alarmConditions = alarmConditions;
			this.odd = odd;
			this.even = even;
			this.ws = ws;
			this.vm = vm;
			this.pagem = pagem;
			this.privm = privm;
			this.lv = lv;
			this.interval = interval;
			this.sb = sb;
			this.file = file;
			this.monitored = monitored;
			this.noOfMonitored = noOfMonitored;
			this.ff = ff;
			this.processNameCount = processNameCount;
			this.processNames = processNames;
			this.pids = pids;
			this.maxLogSize = maxLogSize;
			this.backLogs = backLogs;
			this.logRotEnabled  = logRotEnabled;
		}

		/// <summary>
		/// Never returns, so it runs on a thread other than the window's; each Invoke waits until
		/// the window's thread has run its delegate, and the sleep then happens off that thread.
		/// </summary>
		public void runThread()
		{
			while (true)
			{
				// One pass per interval: the list is refilled, recoloured, logged and checked for
				// alarms, and only cleared after the sleep, so the log writers and alarm checks
				// all read this same snapshot from the list.
				// The list and the status bar belong to the window's thread, so they are changed there.
				lv.Invoke(new MethodInvoker(delegate
				{
					// One row: element i holds the text of monitored[i], so the column order
					// follows monitored.
					string[] lvsi = new string[noOfMonitored];
					foreach (Process p in Process.GetProcesses())
					{
						if (isSelected(p))
						{
							for (int i = 0; i < noOfMonitored; i++)
							{
								lvsi[i] = getValue(p, monitored[i].ToString());
							}
							lv.Items.Add(new ListViewItem(lvsi));
						}
					}

					for (int i = 0; i < lv.Items.Count; i++)
					{
						// IEEERemainder(i, 2) is 0 for even i and 1 or -1 for odd i, so row 0 gets
						// even, row 1 odd, row 2 even again.
						if (Math.IEEERemainder(i, 2) != 0)
						{
							lv.Items[i].BackColor = odd;
						}
						else
						{
							lv.Items[i].BackColor = even;
						}
					}
					sb.Text = "Last update: " + DateTime.Now.ToString();
				}));

				if (file != "NoFileIsToBeUsedOnlyScreen")
				{
					// Rotation runs before writing, so once the log has passed maxLogSize this
					// sample starts a new file.
					fixLogs();
					switch (ff)
					{
						case "sc":
							writeFile(";");
							break;
						case "comma":
							writeFile(",");
							break;
						case "tab":
							writeFile("\t");
							break;
						case "html":
							writeHtml();
							break;
						case "xml":
							writeXml();
							break;
						default:
							// The check repeats every pass, so an unknown format shows this box
							// once per interval.
							MessageBox.Show("Don't know how to write files", "ProcessWatcher.NET ERROR");
							break;
					}
				}
				// Runs after the writers and before the clear, against the same rows that were
				// just logged.
				generateAlarms();
				Thread.Sleep(interval * 1000);
				lv.Invoke(new MethodInvoker(lv.Items.Clear));
			}
		}//runThread()

		/// <summary>
		/// Each condition can fire twice per pass: once when no row has its process name, and once
		/// when its property comparison holds. Both look up the ProcessName column by header text
		/// and match names case-insensitively; without that column neither check runs. Only the
		/// first row whose name matches is compared, so when several processes share a name the
		/// others are ignored.
		/// </summary>
		private void generateAlarms()
		{
			AlarmCondition ac = null;
			for (int i = 0; i < alarmConditions.Count; i++)
			{
				ac = (AlarmCondition)alarmConditions[i];
				if (ac.alarmOnNotExisting)
				{
					//Check if ac.processName exists if above condition is true
					bool isFoundProcess = false;
					int processNameColumn = -1;
					for (int j = 0; j < lv.Columns.Count; j++)
					{
						if (lv.Columns[j].Text == "ProcessName")
						{
							processNameColumn = j;
							break;
						}
					}
					if (processNameColumn > -1)
					{
						for (int j = 0; j < lv.Items.Count; j++)
						{
							if (lv.Items[j].SubItems[processNameColumn].Text.ToUpper() == ac.processName.ToUpper())
							{
								isFoundProcess = true;
								break;
							}
						}
						if (!isFoundProcess)
						{
							writeAlarm(ac.alarmText, ac.alarmSev);
						}
					}
				}//if (ac.alarmOnNotExisting)

				// "Select property" marks a rule with no property comparison.
				if (ac.property != "Select property")
				{
					//Find column index for ac.property and ProcessName
					int propertyColumn = -1;
					int processNameColumn = -1;
					//Search for intersection of process names and properties
					int intersection = -1;
					// Finds both columns in one scan and stops once both are known, e.g. with
					// headers Id, ProcessName, WorkingSet and property WorkingSet,
					// processNameColumn becomes 1 at j = 1 and propertyColumn becomes 2 at j = 2.
					for (int j = 0; j < lv.Columns.Count; j++)
					{
						if (lv.Columns[j].Text == "ProcessName")
						{
							processNameColumn = j;
							if (propertyColumn > -1 && processNameColumn > -1)
							{
								break;
							}
						}
						if (lv.Columns[j].Text == ac.property)
						{
							propertyColumn = j;
							if (propertyColumn > -1 && processNameColumn > -1)
							{
								break;
							}
						}
					}
					if (propertyColumn > -1 && processNameColumn > -1)
					{
						for (int j = 0; j < lv.Items.Count; j++)
						{
							if (lv.Items[j].SubItems[processNameColumn].Text.ToUpper() == ac.processName.ToUpper())
							{
								intersection = j;
								break;
							}
						}
					}
					if (propertyColumn > -1 && intersection > -1)
					{
						try
						{
							// Only the first set flag counts, in the order equals, differentFrom,
							// lessThan, greaterThan; a rule with none set raises nothing.
							if (ac.equals)
							{
								checkEquals(propertyColumn, intersection, ac);
							}
							else if (ac.differentFrom)
							{
								checkDiff(propertyColumn, intersection, ac);
							}
							else if (ac.lessThan)
							{
								checkLessThan(propertyColumn, intersection, ac);
							}
							else if (ac.greaterThan)
							{
								checkGreaterThan(propertyColumn, intersection, ac);
							}
						}
						catch (FormatException)
						{
							// A value that can't be read as a number or a time, such as "N/A", is not compared.
						}
					}
				}//if (ac.property != "Select property")
			}//for (int i = 0; i < alarmConditions.Count; i++)
		}//generateAlarms()

		/// <summary>
		/// For numbers and times it fires when the cell exceeds valueToCompareTo; sizes lose their
		/// " kB" suffix first, so a rule value of 50000 and a cell of "60000 kB" give 50000 &lt;
		/// 60000 and an alarm. A property outside these cases raises nothing.
		/// </summary>
		private void checkGreaterThan(int col, int row, AlarmCondition ac)
		{
			switch(ac.property)
			{
				case "BasePriority":
				case "HandleCount":
				case "Id":
				case "ThreadCount":
				case "MaxWorkingSet":
				case "MinWorkingSet":
				case "NonpagedSystemMemorySize":
				case "PagedMemorySize":
				case "PeakPagedMemorySize":
				case "PeakVirtualMemorySize":
				case "PeakWorkingSet":
				case "PrivateMemorySize":
				case "WorkingSet":
				case "VirtualMemorySize":
					if (int.Parse(ac.valueToCompareTo) < int.Parse(lv.Items[row].SubItems[col].Text.Replace(" kB", "")))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "ProcessName":
				case "Responding":
					if (ac.valueToCompareTo.ToUpper().CompareTo(lv.Items[row].SubItems[col].Text.ToUpper()) > 0)
					{
						//ac.valueToCompareTo is greater alphabetically
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "PrivilegedProcessorTime":
				case "StartTime":
				case "TotalProcessorTime":
				// A time-only text such as 0:01:30 parses as that time on the current date, so two
				// such values compare by time of day alone.
				case "UserProcessorTime":
					//DateTime values
					if (DateTime.Parse(ac.valueToCompareTo) < DateTime.Parse(lv.Items[row].SubItems[col].Text))
					{
						//ac.valueToCompareTo is earlier in the day
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
			}//switch
		}//checkGreaterThan()

		/// <summary>
		/// Mirror of checkGreaterThan: numbers and times fire when the cell is below
		/// valueToCompareTo, e.g. a rule of 10 and a ThreadCount cell of 4 gives 10 &gt; 4 and an
		/// alarm.
		/// </summary>
		private void checkLessThan(int col, int row, AlarmCondition ac)
		{
			switch (ac.property)
			{
				case "BasePriority":
				case "HandleCount":
				case "Id":
				case "ThreadCount":
				case "MaxWorkingSet":
				case "MinWorkingSet":
				case "NonpagedSystemMemorySize":
				case "PagedMemorySize":
				case "PeakPagedMemorySize":
				case "PeakVirtualMemorySize":
				case "PeakWorkingSet":
				case "PrivateMemorySize":
				case "WorkingSet":
				case "VirtualMemorySize":
					if (int.Parse(ac.valueToCompareTo) > int.Parse(lv.Items[row].SubItems[col].Text.Replace(" kB", "")))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "ProcessName":
				case "Responding":
					if (ac.valueToCompareTo.ToUpper().CompareTo(lv.Items[row].SubItems[col].Text.ToUpper()) < 0)
					{
						//ac.valueToCompareTo is less alphabetically
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "PrivilegedProcessorTime":
				case "StartTime":
				case "TotalProcessorTime":
				case "UserProcessorTime":
					//DateTime values
					if (DateTime.Parse(ac.valueToCompareTo) > DateTime.Parse(lv.Items[row].SubItems[col].Text))
					{
						//ac.valueToCompareTo is later in the day
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
			}//switch
		}//checkLessThan()

		/// <summary>
		/// Numbers are compared after the " kB" suffix is removed; Responding cells hold
		/// bool.ToString output, so a rule value of true matches a cell of True once both are
		/// upper-cased.
		/// </summary>
		private void checkEquals(int col, int row, AlarmCondition ac)
		{
			switch (ac.property)
			{
				case "BasePriority":
				case "HandleCount":
				case "Id":
				case "ThreadCount":
				case "MaxWorkingSet":
				case "MinWorkingSet":
				case "NonpagedSystemMemorySize":
				case "PagedMemorySize":
				case "PeakPagedMemorySize":
				case "PeakVirtualMemorySize":
				case "PeakWorkingSet":
				case "PrivateMemorySize":
				case "WorkingSet":
				case "VirtualMemorySize":
					if (int.Parse(ac.valueToCompareTo) == int.Parse(lv.Items[row].SubItems[col].Text.Replace(" kB", "")))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "ProcessName":
				case "Responding":
					if (ac.valueToCompareTo.ToUpper() == lv.Items[row].SubItems[col].Text.ToUpper())
					{
						//ac.valueToCompareTo matches the other string
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "PrivilegedProcessorTime":
				case "StartTime":
				case "TotalProcessorTime":
				case "UserProcessorTime":
					//DateTime values
					if (DateTime.Parse(ac.valueToCompareTo) == DateTime.Parse(lv.Items[row].SubItems[col].Text))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
			}//switch
		}//checkEquals()

		/// <summary>
		/// Fires on any mismatch, so for a text property even a process that is found but has a
		/// different value raises the alarm each pass.
		/// </summary>
		private void checkDiff(int col, int row, AlarmCondition ac)
		{
			switch (ac.property)
			{
				case "BasePriority":
				case "HandleCount":
				case "Id":
				case "ThreadCount":
				case "MaxWorkingSet":
				case "MinWorkingSet":
				case "NonpagedSystemMemorySize":
				case "PagedMemorySize":
				case "PeakPagedMemorySize":
				case "PeakVirtualMemorySize":
				case "PeakWorkingSet":
				case "PrivateMemorySize":
				case "WorkingSet":
				case "VirtualMemorySize":
					if (int.Parse(ac.valueToCompareTo) != int.Parse(lv.Items[row].SubItems[col].Text.Replace(" kB", "")))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "ProcessName":
				case "Responding":
					if (ac.valueToCompareTo.ToUpper() != lv.Items[row].SubItems[col].Text.ToUpper())
					{
						//ac.valueToCompareTo not equal to other string
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
				case "PrivilegedProcessorTime":
				case "StartTime":
				case "TotalProcessorTime":
				case "UserProcessorTime":
					//DateTime values
					if (DateTime.Parse(ac.valueToCompareTo) != DateTime.Parse(lv.Items[row].SubItems[col].Text))
					{
						writeAlarm(ac.alarmText, ac.alarmSev);
					}
					break;
			}//switch
		}//checkDiff()

		/// <summary>
		/// A new writer is created for each alarm with the configured path, and every exception is
		/// swallowed, so a failed alarm is dropped and the watch loop goes on.
		/// </summary>
		private void writeAlarm(string text, string sev)
		{
			try
			{
				new Giraffe.AlarmWriter(this.alarmPath).writeAlarm("ProcessWatcher.NET", sev, text);
				//To be sure that all alarms in one run get unique timestamps
				Thread.Sleep(10);
			}
			catch (Exception)
			{}
		}//writeAlarm()

		/// <summary>
		/// Returns without rotating while the log does not exist yet. Size in kB uses integer
		/// division: with maxLogSize 100, a file of 103,000 bytes is 100 kB and is kept, while
		/// 104,448 bytes is 102 kB and is rotated.
		/// </summary>
		private void fixLogs()
		{
			long size = 0;
			try
			{
				size = new FileInfo(file).Length;
			}
			catch (FileNotFoundException)
			{
				return;
			}
			if (size / 1024 > maxLogSize && logRotEnabled)
			{
				//rotate logs
				// The box is shown on a thread of its own, so the watch loop goes on while it is open.
				ThreadPool.QueueUserWorkItem(delegate { MessageBox.Show("Renaming files"); });
				//delete the oldest log
				try
				{
					//No problem if no file is there
					File.Delete(file + "." + backLogs.ToString());
				}
				catch (FileNotFoundException)
				{}
				//Systematically rename the others
				for (int i = backLogs - 1; i > 0; i--)
				{
					try
					{
						File.Move(file + "." + i.ToString(), file + "." + (i+1).ToString());
					}
					catch (FileNotFoundException)
					{}
				}
				//Rename the original file
				File.Move(file, file + ".1");
			}
		}

		/// <summary>
		/// The filters are joined by or: one matching name, id or memory threshold selects the
		/// process, and with every filter off all processes are listed. Thresholds are strict and
		/// in whole kB, e.g. with ws 100 a working set of 102,400 bytes is 100 kB and is not
		/// selected by that filter.
		/// </summary>
		private bool isSelected(Process p)
		{
			try
			{
				//If nothing is supposed to be filtered, return true
				if (processNameCount == 0 && pids.Length == 0 && ws == -1 && pagem == -1 && privm == -1 && vm == -1)
				{
					return true;
				}
			
				//Filter for processnames
				for (int i = 0; i < processNameCount; i++)
				{
					if (processNames[i].ToString().ToUpper().Equals(p.ProcessName.ToUpper()))
					{
						return true;
					}
				}
			
				//Filter for process IDs
				for (int i = 0; i < pids.Length; i++)
				{
					if (pids[i] == p.Id)
					{
						return true;
					}
				}

				//Filter for workingset (min)
				if (ws > -1)
				{
					if (p.WorkingSet / 1024 > ws)
					{
						return true;
					}
				}

				//Filter for paged memory (min)
				if (pagem > -1)
				{
					if (p.PagedMemorySize / 1024 > pagem)
					{
						return true;
					}
				}

				//Filter for private memory (min)
				if (privm > -1)
				{
					if (p.PrivateMemorySize / 1024 > privm)
					{
						return true;
					}
				}

				//Filter for virtual memory (min)
				if (vm > -1)
				{
					if (p.VirtualMemorySize / 1024 > vm)
					{
						return true;
					}
				}
				return false;
			}
			catch (InvalidOperationException)
			{
				// A process that exits during the pass can no longer be read, so it is not listed.
				return false;
			}
		}

		/// <summary>
		/// Sizes are whole kB with a " kB" suffix, which the alarm checks strip before parsing.
		/// Times are hours, then minutes and seconds padded to two digits, e.g. 1 h 5 min 7 s gives
		/// "1:05:07".
		/// </summary>
		private string getValue(Process p, string item)
		{
			try
			{
				switch (item)
				{
					case "Id":
						return p.Id.ToString();
					case "ProcessName":
						return p.ProcessName;
					case "WorkingSet":
						return p.WorkingSet / 1024 + " kB";
					case "HandleCount":
						return p.HandleCount.ToString();
					case "TotalProcessorTime":
						return p.TotalProcessorTime.Hours + ":" + format(p.TotalProcessorTime.Minutes.ToString()) + ":" + format(p.TotalProcessorTime.Seconds.ToString());
					case "BasePriority":
						return p.BasePriority.ToString();
					case "MaxWorkingSet":
						return p.MaxWorkingSet.ToInt32() / 1024 + " kB";
					case "MinWorkingSet":
						return p.MinWorkingSet.ToInt32() / 1024 + " kB";
					case "NonpagedSystemMemorySize":
						return p.NonpagedSystemMemorySize / 1024 + " kB";
					case "PagedMemorySize":
						return p.PagedMemorySize / 1024 + " kB";
					case "PeakPagedMemorySize":
						return p.PeakPagedMemorySize / 1024 + " kB";
					case "PeakVirtualMemorySize":
						return p.PeakVirtualMemorySize / 1024 + " kB";
					case "PeakWorkingSet":
						return p.PeakWorkingSet / 1024 + " kB";
					case "PrivateMemorySize":
						return p.PrivateMemorySize / 1024 + " kB";
					case "PrivilegedProcessorTime":
						return p.PrivilegedProcessorTime.Hours + ":" + format(p.PrivilegedProcessorTime.Minutes.ToString()) +
							":" + format(p.PrivilegedProcessorTime.Seconds.ToString());
					case "Responding":
						return p.Responding.ToString();
					case "StartTime":
						return p.StartTime.ToString();
					case "ThreadCount":
						return p.Threads.Count.ToString();
					case "UserProcessorTime":
						return p.UserProcessorTime.Hours + ":" + format(p.UserProcessorTime.Minutes.ToString()) + ":" + format(p.UserProcessorTime.Seconds.ToString());
					case "VirtualMemorySize":
						return p.VirtualMemorySize / 1024 + " kB";
					default:
						return "";
				}//switch
			}//try
			catch (Exception)
			{
				// Any read that fails gives "N/A", which the alarm checks then cannot parse and
				// skip.
				return "N/A";
			}//catch
		}

		/// <summary>
		/// Pads with leading zeros to at least two characters: "5" becomes "05", "12" stays the
		/// same.
		/// </summary>
		private string format(string s)
		{
			while (s.Length < 2)
			{
				s = "0" + s;
			}
			return s;
		}

		/// <summary>
		/// Appends one block per pass: a time line, a header of the monitored names, one line per
		/// row, then an empty line. Every field, the last included, is followed by the delimiter,
		/// e.g. with ";" the header starts "Id;ProcessName;" and a row "4;System;".
		/// </summary>
		private void writeFile(string delimiter)
		{
			StreamWriter sw = new StreamWriter(file, true);
			string temp = "";
			ListViewItem lvi = null;
			sw.WriteLine("Process state @ " + DateTime.Now.ToString());
			for (int i = 0; i < noOfMonitored; i++)
			{
				sw.Write(monitored[i].ToString() + delimiter);
			}
			sw.WriteLine("");
			for (int i = 0; i < lv.Items.Count; i++)
			{
				lvi = lv.Items[i];
				temp = "";
				for (int j = 0; j < noOfMonitored; j++)
				{
					temp = temp + lvi.SubItems[j].Text + delimiter;
				}
				sw.WriteLine(temp);
			}
			sw.WriteLine("");
			sw.Flush();
			sw.Close();
		}

		/// <summary>
		/// The first pass writes a whole page with one table. Later passes keep the page up to the
		/// last table, add a new table and the closing tags again, and write the result to
		/// file.temp, which then takes the log's place.
		/// </summary>
		private void writeHtml()
		{
			ListViewItem lvi = null;
			//First write
			if (!File.Exists(file))
			{
				StreamWriter sw = new StreamWriter(file, true);
				sw.WriteLine("<HTML><HEAD><TITLE>ProcessWatcher.NET output</TITLE></HEAD>");
				sw.WriteLine("<BODY><BGCOLOR=\"#FFFFFF\"><TABLE ALIGN=\"CENTER\" BORDER=\"1\">");
				sw.WriteLine("<TR BGCOLOR=\"#000000\"><TD COLSPAN=" + noOfMonitored + "><B><FONT COLOR=\"#FFFFFF\">Process state @ " + DateTime.Now.ToString() + "</FONT></B></TD></TR>");
				sw.Write("<TR BGCOLOR=\"#888888\">");
				for (int i = 0; i < noOfMonitored; i++)
				{
					sw.Write("<TD><FONT COLOR=\"#FFFFFF\">" + monitored[i].ToString() + "</FONT></TD>");
				}
				sw.WriteLine("</TR>");
				for (int i = 0; i < lv.Items.Count; i++)
				{
					sw.Write("<TR>");
					lvi = lv.Items[i];
					for (int j = 0; j < noOfMonitored; j++)
					{
						sw.Write("<TD>" + lvi.SubItems[j].Text + "</TD>");
					}
					sw.WriteLine("</TR>");
				}
				sw.WriteLine("</TABLE></BODY></HTML>");
				sw.Flush();
				sw.Close();
			}//First write
			//Not first write
			else
			{
				StreamReader sr = new StreamReader(file);
				string old = sr.ReadToEnd();
				sr.Close();
				//First, only the initial part of the file is of use:
				int pos = old.LastIndexOf("</TABLE>") + 8;
				old = old.Substring(0, pos);
				//Write the new version to a temporary stream
				StreamWriter tempSw = new StreamWriter(file + ".temp");
				//First, the old part
				tempSw.Write(old);
				//Then, the new table
				tempSw.WriteLine("<BR><BR>");
				tempSw.WriteLine("<TABLE ALIGN=\"CENTER\" BORDER=\"1\">");
				tempSw.WriteLine("<TR BGCOLOR=\"#000000\"><TD COLSPAN=" + noOfMonitored + "><B><FONT COLOR=\"#FFFFFF\">Process state @ " + DateTime.Now.ToString() + "</FONT></B></TD></TR>");
				tempSw.Write("<TR BGCOLOR=\"#888888\">");
				for (int i = 0; i < noOfMonitored; i++)
				{
					tempSw.Write("<TD><FONT COLOR=\"#FFFFFF\">" + monitored[i].ToString() + "</FONT></TD>");
				}
				tempSw.WriteLine("</TR>");
				for (int i = 0; i < lv.Items.Count; i++)
				{
					tempSw.Write("<TR>");
					lvi = lv.Items[i];
					for (int j = 0; j < noOfMonitored; j++)
					{
						tempSw.Write("<TD>" + lvi.SubItems[j].Text + "</TD>");
					}
					tempSw.WriteLine("</TR>");
				}
				tempSw.WriteLine("</TABLE></BODY></HTML>");
				//Flush and close the StreamWriter
				tempSw.Flush();
				tempSw.Close();
				//Delete the original file
				File.Delete(file);
				//Move the temp file in its place
				File.Move(file + ".temp", file);
			}//Not first write
		}//writeHtml()

		/// <summary>
		/// Each pass adds one ProcessState_ element holding a Process element per row, with one
		/// child per column named after the column header, so every header must be a valid XML
		/// name. Later passes rebuild the whole document in file.temp and swap it in.
		/// </summary>
		private void writeXml()
		{
			try
			{
				//First time, to create file
				if (!File.Exists(file))
				{
					XmlTextWriter xmlw = new XmlTextWriter(file, System.Text.Encoding.Unicode);
					xmlw.Formatting = System.Xml.Formatting.Indented;
					xmlw.WriteStartDocument();
					xmlw.WriteStartElement("ProcessWatcherOutput");
					// Colons and slashes are not allowed in a plain element name, so the time's and
					// the date's separators are replaced with dots; the date is in short date format.
					xmlw.WriteStartElement("ProcessState_" + DateTime.Now.ToShortDateString().Replace("/", ".") + "T" + DateTime.Now.TimeOfDay.ToString().Replace(":", "."));
					for (int i = 0; i < lv.Items.Count; i++)
					{
						xmlw.WriteStartElement("Process");
						for (int j = 0; j < lv.Columns.Count; j++)
						{
							xmlw.WriteElementString(lv.Columns[j].Text, lv.Items[i].SubItems[j].Text);
						}
						xmlw.WriteEndElement();
					}
					xmlw.WriteEndElement();
					xmlw.WriteEndElement();
					xmlw.WriteEndDocument();
					xmlw.Flush();
					xmlw.Close();
				}//First time, to create file
				//File exists
				else
				{
					XmlTextReader xmlr = new XmlTextReader(file);
					// Without a resolver no external resources named in the file are fetched while
					// it is read.
					xmlr.XmlResolver = null;
					xmlr.MoveToContent();
					// The root's content, that is all earlier snapshots, is returned as markup
					// text without the root tags, so writing it raw inside a new root keeps one
					// root element.
					string old = xmlr.ReadInnerXml();
					xmlr.Close();
					//Write all to temp file
					XmlTextWriter xmlw = new XmlTextWriter(file + ".temp", System.Text.Encoding.Unicode);
					xmlw.Formatting = System.Xml.Formatting.Indented;
					xmlw.WriteStartDocument();
					xmlw.WriteStartElement("ProcessWatcherOutput");
					xmlw.WriteRaw(old);
					xmlw.WriteStartElement("ProcessState_" + DateTime.Now.ToShortDateString().Replace("/", ".") + "T" + DateTime.Now.TimeOfDay.ToString().Replace(":", "."));
					for (int i = 0; i < lv.Items.Count; i++)
					{
						xmlw.WriteStartElement("Process");
						for (int j = 0; j < lv.Columns.Count; j++)
						{
							xmlw.WriteElementString(lv.Columns[j].Text, lv.Items[i].SubItems[j].Text);
						}
						xmlw.WriteEndElement();
					}
					xmlw.WriteEndElement();
					// WriteEndDocument also closes the root element that is still open.
					xmlw.WriteEndDocument();
					xmlw.Flush();
					xmlw.Close();
					//Delete original file
					File.Delete(file);
					//Rename the temp file to the original
					File.Move(file + ".temp", file);
				}//else
			}//try
			catch (ApplicationException)
			{
			}
		}
	}
}
