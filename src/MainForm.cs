using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ProcessWatcher.NET
{
	/// <summary>
	/// The main window: the process list with one column per monitored property, named after it,
	/// and the status bar, both refreshed by a ProcWatcherThread.
	/// </summary>
	public class MainForm : Form
	{
		public ListView lv = new ListView();
		public StatusBar sb = new StatusBar();
		private ProcWatcherThread pwt;
		private Thread watcher;

		public MainForm(Settings s)
		{
			Text = "ProcessWatcher.NET " + Version.version;
			Size = new Size(800, 500);
			lv.View = View.Details;
			lv.Dock = DockStyle.Fill;
			foreach (string property in s.monitored)
			{
				lv.Columns.Add(property, 120, HorizontalAlignment.Left);
			}
			Controls.Add(lv);
			Controls.Add(sb);
			pwt = new ProcWatcherThread(lv, s.interval, sb, s.file, s.monitored, s.monitored.Count, s.ff, s.processNames, s.processNames.Count, s.pids,
				s.ws, s.vm, s.privm, s.pagem, s.maxLogSize, s.backLogs, s.logRotEnabled, Color.FromName(s.odd), Color.FromName(s.even), s.alarmConditions, s.alarmPath);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			watcher = new Thread(new ThreadStart(pwt.runThread));
			watcher.IsBackground = true;
			watcher.Start();
		}

		/// <summary>
		/// The watch loop ends with the window, so it never touches the disposed list.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			watcher.Abort();
			base.OnClosed(e);
		}

		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new MainForm(Settings.load(args[0])));
		}
	}
}
