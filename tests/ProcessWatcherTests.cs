/*
 * Runs the whole program end to end under xUnit. Each test builds a settings fragment from the
 * helpers, and start writes it to a file, loads it through Settings.load into a new MainForm and
 * shows it. pump then runs the form's events until the watch thread's output shows up in the list,
 * the status bar, a log file or the alarm folder. Each test instance has its own random temporary
 * folder, made in the constructor and deleted in Dispose after the last form is closed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ProcessWatcher.NET;
using Xunit;

/// <summary>
/// Each test writes a settings file, starts the window from it as Main does and reads what the
/// watch loop did from the window, the log file or the alarm folder.
/// </summary>
public class ProcessWatcherTests : IDisposable
{
	/// <summary>
	/// The test runner's own process, whose Id and name the filters, logs and conditions below look
	/// for.
	/// </summary>
	static Process self = Process.GetCurrentProcess();
	string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	MainForm form;

	public ProcessWatcherTests()
	{
		Directory.CreateDirectory(dir);
	}

	public void Dispose()
	{
		// Closing runs OnClosed, which aborts the watch thread, so nothing more is written into
		// dir before the folder is deleted.
		form.Close();
		Directory.Delete(dir, true);
	}

	MainForm start(string settings)
	{
		// Closing the earlier form aborts its watch thread, so only the new settings write to the
		// list, the logs and the alarm folder.
		if (form != null)
		{
			form.Close();
		}
		string path = Path.Combine(dir, "settings.xml");
		// Every file sets a one-second interval so passes come quickly, and points alarmPath into
		// dir, where alarms() reads. The fragment is spliced in raw, so it must be valid Settings
		// elements.
		File.WriteAllText(path, "<Settings><interval>1</interval><alarmPath>" + dir + "/alarms</alarmPath>" + settings + "</Settings>");
		form = new MainForm(Settings.load(path));
		form.Show();
		return form;
	}

	static string monitored(params string[] properties)
	{
		// For example, monitored("Id", "ProcessName") gives
		// <monitored><string>Id</string><string>ProcessName</string></monitored>, the string items
		// Settings.monitored expects.
		return "<monitored><string>" + string.Join("</string><string>", properties) + "</string></monitored>";
	}

	static string log(string format, string file)
	{
		// Limits the watch to the runner by pid, so each logged block holds just one process row.
		return "<pids><int>" + self.Id + "</int></pids><ff>" + format + "</ff><file>" + file + "</file>";
	}

	static string condition(string process, string rule, string text)
	{
		return "<AlarmCondition><processName>" + process + "</processName>" + rule + "<alarmText>" + text + "</alarmText><alarmSev>major</alarmSev></AlarmCondition>";
	}

	// Runs the window's events until done holds, for 20 s at most.
	static bool pump(Func<bool> done)
	{
		// Polls every 20 ms. DoEvents lets the form handle the updates the watch thread sends, and
		// false on timeout makes the caller's assertion fail instead of hanging.
		for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(20))
		{
			Application.DoEvents();
			if (done())
			{
				return true;
			}
		}
		return false;
	}

	// The second pass has filled the list, so the first one has logged and raised its alarms.
	bool secondPass()
	{
		// Relies on the status text changing from one pass to the next: first wait for any text,
		// then for a different one.
		pump(() => form.sb.Text != "");
		string first = form.sb.Text;
		return pump(() => form.sb.Text != first);
	}

	string[] rows()
	{
		// Returns each row's first cell, which is the Id whenever Id is the first monitored
		// property.
		pump(() => form.lv.Items.Count > 0);
		return form.lv.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
	}

	static string read(string path)
	{
		try
		{
			// A missing file, or one the watch thread still holds open, raises an IOException, and
			// the empty result makes pump try again.
			return File.ReadAllText(path);
		}
		catch (IOException)
		{
			return "";
		}
	}

	static int count(string text, string part)
	{
		// Splitting "a<TABLE b<TABLE c" on "<TABLE " gives three pieces, so the count is 2.
		return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
	}

	// Closes the message box with this caption that the watch loop shows.
	static bool closeBox(string caption)
	{
		Form box = null;
		// box is set inside the lambda, so after pump it holds the match. MainForm is skipped,
		// even when its caption matches.
		bool shown = pump(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Text == caption)) != null);
		if (shown)
		{
			// The box belongs to the watch thread, so Close is marshalled to that thread with
			// Invoke.
			box.Invoke(new MethodInvoker(box.Close));
		}
		return shown;
	}

	string[] alarms()
	{
		string alarmDir = Path.Combine(dir, "alarms");
		if (!Directory.Exists(alarmDir))
		{
			return new string[0];
		}
		// Each alarm file holds three lines, joined here with "|". Distinct drops repeats that
		// later passes write to new files, and the sort makes the comparison independent of order.
		return Directory.GetFiles(alarmDir).Select(f => File.ReadAllLines(f)).Select(l => l[0] + "|" + l[1] + "|" + l[2]).Distinct().OrderBy(s => s).ToArray();
	}

	[Fact]
	public void startOpensTheWindowAndWatches()
	{
		string file = Path.Combine(dir, "log.txt");
		start(monitored("Id") + log("comma", file));
		// In comma format each field ends with a comma, so the runner's row is its Id followed by
		// a comma.
		Assert.True(pump(() => read(file).Contains("\n" + self.Id + ",\n")));
		Assert.EndsWith("demo", form.Text);
	}

	[Fact]
	public void screenShowsChosenColumnsInAlternatingColours()
	{
		start(monitored("Id", "ProcessName") + "<odd>Red</odd><even>Blue</even>");
		Assert.True(pump(() => form.lv.Items.Count > 1));
		Assert.Equal(new[] { "Id", "ProcessName" }, form.lv.Columns.Cast<ColumnHeader>().Select(c => c.Text));
		Assert.Equal(self.ProcessName, form.lv.Items.Cast<ListViewItem>().First(i => i.Text == self.Id.ToString()).SubItems[1].Text);
		Assert.Equal(Color.Blue, form.lv.Items[0].BackColor);
		Assert.Equal(Color.Red, form.lv.Items[1].BackColor);
		Assert.StartsWith("Last update: ", form.sb.Text);
	}

	[Fact]
	public void filterSelectsByNameIdOrMemory()
	{
		Process child = Process.Start("sleep", "30");
		try
		{
			// The name is upper-cased; the test expects name matching to ignore case.
			start(monitored("Id") + "<processNames><string>" + self.ProcessName.ToUpper() + "</string></processNames>");
			Assert.Contains(self.Id.ToString(), rows());
			Assert.DoesNotContain(child.Id.ToString(), rows());
			start(monitored("Id") + "<pids><int>" + child.Id + "</int></pids>");
			Assert.Equal(new[] { child.Id.ToString() }, rows());
			// WorkingSet64 / 2048 is half the runner's working set in 1024-byte units; the test
			// expects the runner to pass this threshold and the sleep child not to.
			start(monitored("Id") + "<ws>" + self.WorkingSet64 / 2048 + "</ws>");
			Assert.Contains(self.Id.ToString(), rows());
			Assert.DoesNotContain(child.Id.ToString(), rows());
		}
		finally
		{
			child.Kill();
		}
	}

	[Fact]
	public void textLogWritesABlockAPassOnlyWithAKnownFormatAndFile()
	{
		string file = Path.Combine(dir, "log.txt");
		start(monitored("Id", "ProcessName") + log("comma", file));
		// More than four lines means the header, the column line, the row, the blank line and the
		// start of the next block are there.
		Assert.True(pump(() => read(file).Split('\n').Length > 4));
		string[] lines = read(file).Split('\n');
		Assert.StartsWith("Process state @ ", lines[0]);
		Assert.Equal("Id,ProcessName,", lines[1]);
		Assert.Equal(self.Id + "," + self.ProcessName + ",", lines[2]);
		Assert.Equal("", lines[3]);

		// Makes relative log names resolve inside dir. The next name is the Settings default,
		// which means screen only.
		Directory.SetCurrentDirectory(dir);
		start(monitored("Id") + log("comma", "NoFileIsToBeUsedOnlyScreen"));
		Assert.True(secondPass());
		Assert.False(File.Exists("NoFileIsToBeUsedOnlyScreen"));

		// The test expects an unknown format to show an error box and create no file.
		start(monitored("Id") + log("pdf", "unknown.txt"));
		Assert.True(closeBox("ProcessWatcher.NET ERROR"));
		Assert.False(File.Exists("unknown.txt"));
	}

	[Fact]
	public void htmlLogAddsEachTableToOneDocument()
	{
		string file = Path.Combine(dir, "log.html");
		start(monitored("Id") + log("html", file));
		Assert.True(pump(() => count(read(file), "<TABLE ") == 2));
		string html = read(file);
		Assert.Equal(1, count(html, "<HTML>"));
		Assert.Equal(1, count(html, "</HTML>"));
		Assert.EndsWith("</TABLE></BODY></HTML>\n", html);
	}

	[Fact]
	public void xmlLogStaysOneWellFormedDocument()
	{
		string file = Path.Combine(dir, "log.xml");
		start(monitored("Id", "ProcessName") + log("xml", file));
		XmlDocument doc = new XmlDocument();
		// Load throws while the file is missing or half written, and the catch lets pump retry
		// until there are two snapshots.
		Assert.True(pump(() =>
		{
			try
			{
				doc.Load(file);
				return doc.DocumentElement.ChildNodes.Count == 2;
			}
			catch (Exception)
			{
				return false;
			}
		}));
		Assert.Equal("ProcessWatcherOutput", doc.DocumentElement.Name);
		foreach (XmlNode snapshot in doc.DocumentElement.ChildNodes)
		{
			Assert.StartsWith("ProcessState_", snapshot.Name);
			XmlNode process = snapshot.SelectSingleNode("Process");
			Assert.Equal(self.Id.ToString(), process["Id"].InnerText);
			Assert.Equal(self.ProcessName, process["ProcessName"].InnerText);
		}
	}

	[Fact]
	public void rotationMovesLogsUpOnlyWhenOn()
	{
		string file = Path.Combine(dir, "log.txt");
		string big = new string('x', 3000);
		// With maxLogSize 1 and backLogs 2, this 3000-character log should move to .1, .1 to .2,
		// and the old .2 should drop out, leaving no .3.
		File.WriteAllText(file, big);
		File.WriteAllText(file + ".1", "one");
		File.WriteAllText(file + ".2", "two");
		start(monitored("Id") + log("comma", file) + "<maxLogSize>1</maxLogSize><backLogs>2</backLogs><logRotEnabled>true</logRotEnabled>");
		// The watch loop goes on while the box is open.
		Assert.True(pump(() => read(file).StartsWith("Process state @ ")));
		// Rotation shows a box with an empty caption, which has to be closed here.
		Assert.True(closeBox(""));
		Assert.Equal(big, read(file + ".1"));
		Assert.Equal("one", read(file + ".2"));
		Assert.False(File.Exists(file + ".3"));

		string kept = Path.Combine(dir, "kept.txt");
		File.WriteAllText(kept, big);
		// logRotEnabled keeps its default of false, so the big file should simply be appended to.
		start(monitored("Id") + log("comma", kept) + "<maxLogSize>1</maxLogSize><backLogs>2</backLogs>");
		Assert.True(pump(() => read(kept).Contains("Process state @ ")));
		Assert.StartsWith(big, read(kept));
		Assert.False(File.Exists(kept + ".1"));
	}

	[Fact]
	public void alarmsFollowTheirConditions()
	{
		string name = self.ProcessName;
		// MaxWorkingSet can't be read under Mono, so its cell shows N/A and is not compared.
		start(monitored("Id", "ProcessName", "WorkingSet", "MaxWorkingSet") + "<pids><int>" + self.Id + "</int></pids><alarmConditions>"
			+ condition(name, "<property>MaxWorkingSet</property><greaterThan>true</greaterThan><valueToCompareTo>0</valueToCompareTo>", "unread")
			+ condition(name, "<property>WorkingSet</property><greaterThan>true</greaterThan><valueToCompareTo>0</valueToCompareTo>", "bigger")
			+ condition(name, "<property>WorkingSet</property><lessThan>true</lessThan><valueToCompareTo>0</valueToCompareTo>", "smaller")
			+ condition(name.ToUpper(), "<property>ProcessName</property><equals>true</equals><valueToCompareTo>" + name.ToLower() + "</valueToCompareTo>", "named")
			+ condition(name, "<property>Id</property><equals>true</equals><greaterThan>true</greaterThan><valueToCompareTo>0</valueToCompareTo>", "first only")
			+ condition("noSuchProcess", "<alarmOnNotExisting>true</alarmOnNotExisting>", "missing")
			+ "</alarmConditions>");
		// "unread" and "smaller" fail their comparisons. "first only" uses only equals, its first
		// set comparison, and Id equals 0 fails. Sorted, the alarms left are bigger, missing and
		// named.
		string[] expected = { "ProcessWatcher.NET|major|bigger", "ProcessWatcher.NET|major|missing", "ProcessWatcher.NET|major|named" };
		Assert.True(pump(() => alarms().Contains(expected[1])));
		Assert.Equal(expected, alarms());

		// With no pid filter and the same missing-process condition, the test expects no alarm
		// file after two full passes.
		Directory.Delete(Path.Combine(dir, "alarms"), true);
		start(monitored("Id") + "<alarmConditions>" + condition("noSuchProcess", "<alarmOnNotExisting>true</alarmOnNotExisting>", "missing") + "</alarmConditions>");
		Assert.True(secondPass());
		Assert.Empty(alarms());
	}
}
