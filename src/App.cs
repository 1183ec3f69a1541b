/*
 * Lists the running processes, filters them by command line options, and prints each match as a
 * one-line row or an extended block, then optionally closes or kills it. The option fields are
 * filled in AdjustCmdLineOptions and read by ProcessStatus, which Main() calls once per process.
 * ProcessStatus applies its filters in a fixed order and returns at the first that rejects the
 * process. Only a process that passes every filter is reported and then handed to Kill.
 */
#pragma warning disable 1591

using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Shell.NET.ProcessStatus
{
	/// <summary>
	/// The ProcessStatus command line application.
	/// </summary>
	public class App : LR.App.CmdLineApp
	{
		/// <summary>
		/// The main routine. 
		/// </summary>
		[STAThread()]
		private static void Main(string[] args)
		{
			// Whatever Enter returns becomes the process exit code.
			System.Environment.Exit(new App().Enter(args));
		}

		/// <summary>
		/// Construct the <see cref="App"/>.
		/// </summary>
		protected App()
		{
			// The invariant culture makes the {0:d} and {0:t} date formats and the numeric output
			// independent of the user's locale.
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

			// Only -n and -p show a value placeholder in their usage text and have an empty
			// default. The other options are flags that default to "false".
			AddCmdLineOption("apps",      'a', false, false, "false", "-a",       "show only application processes.");
			AddCmdLineOption("blind",     'b', false, false, "false", "-b",       "do not show process status.");
			AddCmdLineOption("dead",      'd', false, false, "false", "-d",       "show only non responding processes.");
			AddCmdLineOption("extented",  'e', false, false, "false", "-e",       "show extended information.");
			AddCmdLineOption("kill",      'k', false, false, "false", "-k",       "kill matching processes.");
			AddCmdLineOption("name",      'n', true,  false, "",      "-n name",  "show only processes matching the name pattern.");
			AddCmdLineOption("pid",       'p', true,  false, "",      "-p pid",   "show only process with the given pid.");
			AddCmdLineOption("services",  's', false, false, "false", "-s",       "show only service processes.");
			AddCmdLineOption("terminate", 't', false, false, "false", "-t",       "request matching processes to terminate.");
		}

		/// <summary>
		/// Return usage text.
		/// </summary>
		protected override string[] UsageLines
		{
			get 
			{
				string[] usage = 
				{
					"usage: ProcessStatus [options]"
				};
				return usage;
			}
		}

		/// <summary>
		/// Examine command line options.
		/// </summary>
		protected override bool AdjustCmdLineOptions()
		{
			// If the base class rejects the command line, no option field is read, and false is
			// passed back.
			if (!base.AdjustCmdLineOptions()) {
				return false;
			}

			// get options...
			m_optDead =           IsOptionSet('d');
			m_optBlind =          IsOptionSet('b');
			m_optExtendedInfos =  IsOptionSet('e');
			
			m_optApplications =   IsOptionSet('a');
			m_optServices =       IsOptionSet('s');
			
			m_optKill =           IsOptionSet('k');
			m_optTerminate =      IsOptionSet('t');

			m_name = GetOption('n');
			// The pid is parsed only when one was given. Otherwise m_pid keeps -1, which
			// ProcessStatus treats as no pid filter. A non-numeric value makes Int32.Parse throw.
			if (!GetOption('p').Equals("")) { 
				m_pid = Int32.Parse(GetOption('p')) ;
			}

			return true;	// success
		}

		/// <summary>
		/// The main function of the app.
		/// </summary>
		protected override int /*ExitCode*/ Main()
		{
			// The process list is fetched once, so a process started during the loop is not seen.
			Process[] processes = Process.GetProcesses();
			foreach (Process p in processes) {
				ProcessStatus(p);
			}
			return 0;	// returns aplications exit code
		}

		/******************************************************************/
		/* helper methods                                                 */
		private void ProcessStatus(Process p)
		{
			// A process with a main window counts as an application and one without counts as a
			// service, so -a and -s together match nothing.
			if (m_optDead && p.Responding) return;
			if (m_optApplications && p.MainWindowHandle==IntPtr.Zero) return;
			if (m_optServices && p.MainWindowHandle!=IntPtr.Zero) return;
			if (m_pid != -1 && p.Id != m_pid) return;
			if (m_name != "") {
				// Regex.Match returns the leftmost match, and the next check requires it to cover
				// the whole name. Pattern "note" on "notepad" yields "note" and is rejected, while
				// "note.*" passes. Pattern "a|ab" on "ab" yields "a" and is rejected even though
				// "ab" would fit.
				Match m = Regex.Match(p.ProcessName, m_name);
				if (m == null || !m.Success) return;
				if (!m.Value.Equals(p.ProcessName)) return;
			}
			
			// -b only suppresses output, so -b with -k kills matching processes silently.
			if (!m_optBlind) {
				if (m_optExtendedInfos) {
					ReportProcessExt(p);
				}
				else {
					ReportProcess(p);
				}
			}

			if (m_optTerminate || m_optKill) {
				Kill(p);
			}
		}

		private void ReportProcess(Process p)
		{
			StringBuilder sb = new StringBuilder();
			// The pid is right-aligned in six columns. The working set is shown in whole
			// kilobytes, so 5000000 bytes prints as 4882K.
			sb.AppendFormat(" {0,6:G}", p.Id);
			try {
				// Reading StartTime throws for processes this user cannot inspect, or one that has
				// just exited, so the start column is left empty instead.
				sb.AppendFormat(" {0:d} {0:t}", p.StartTime);
			}
			catch (Exception) {
			}
			sb.AppendFormat(" {0,6}K", p.WorkingSet64/1024);
			sb.AppendFormat(" {0}",p.ProcessName );
			StdOut.WriteLine("{0}", sb.ToString());
		}

		private void ReportProcessExt(Process p)
		{
			StdOut.WriteLine("----------------------------------");
			StdOut.WriteLine("PID = {0}", p.Id);
			StdOut.WriteLine("NAME = {0}", p.ProcessName);
			try {
				StdOut.WriteLine("MODULE = {0}", p.MainModule.FileName);
			}
			catch (Exception) {
				StdOut.WriteLine("MODULE = ");
			}
			StdOut.WriteLine("RESPONDING = {0}", (p.Responding)?1:0);
			try {
				StdOut.WriteLine("START-DATE = {0:d}", p.StartTime);
				StdOut.WriteLine("START-TIME = {0:t}", p.StartTime);
			}
			catch (Exception) {
				StdOut.WriteLine("START-DATE = ");
				StdOut.WriteLine("START-TIME = ");
			}
			FormatKb("WORKING-SET", p.WorkingSet64);
			FormatKb("PEAK-WORKING-SET", p.PeakWorkingSet64);
			try { 
				// IntPtr.ToInt32 throws on a value that does not fit in 32 bits. That exception,
				// like one from reading the property, leaves the value empty.
				FormatKb("MAX-WORKING-SET", p.MaxWorkingSet.ToInt32());
			}
			catch (Exception) {
				StdOut.WriteLine("MAX-WORKING-SET = ");
			}
			try { 
				FormatKb("MIN-WORKING-SET", p.MinWorkingSet.ToInt32());
			}
			catch (Exception) {
				StdOut.WriteLine("MIN-WORKING-SET = ");
			}
			FormatKb("VIRTUAL-MEMORY-SIZE", p.VirtualMemorySize64);
			FormatKb("PEAK-VIRTUAL-MEMORY-SIZE", p.PeakVirtualMemorySize64);
			FormatKb("PAGED-MEMORY-SIZE", p.PagedMemorySize64);
			FormatKb("PEAK-PAGED-MEMORY-SIZE", p.PeakPagedMemorySize64);
			FormatKb("PAGED-SYSTEM-MEMORY-SIZE", p.PagedSystemMemorySize64);
			FormatKb("NONPAGED-SYSTEM-MEMORY-SIZE", p.NonpagedSystemMemorySize64);
			FormatKb("PRIVATE-MEMORY-SIZE", p.PrivateMemorySize64);

			try {
				// The processor times can be as unreadable as StartTime.
				FormatTs("TOTAL-PROCESSOR-TIME", p.TotalProcessorTime);
				FormatTs("USER-PROCESSOR-TIME", p.UserProcessorTime);
				FormatTs("PRIVILEDGE-PROCESSOR-TIME", p.PrivilegedProcessorTime);
			}
			catch (Exception) {
				StdOut.WriteLine("TOTAL-PROCESSOR-TIME = ");
				StdOut.WriteLine("USER-PROCESSOR-TIME = ");
				StdOut.WriteLine("PRIVILEDGE-PROCESSOR-TIME = ");
			}
			StdOut.WriteLine("BASE-PRIORITY = {0}", p.BasePriority);
			StdOut.WriteLine("HANDLE-COUNT = {0}", p.HandleCount);
			StdOut.WriteLine("MAIN-WINDOW-HANDLE  = {0}", p.MainWindowHandle);
			StdOut.WriteLine("MAIN-WINDOW-TITLE  = {0}", p.MainWindowTitle);
		}
		
		private void Kill(Process process)
		{
			// With -t, a windowed process is only asked to close, and one that refuses is reported
			// and left running. A process without a main window, or any with -k, is killed below.
			if (m_optTerminate && 					// request to close process
				process.MainWindowHandle != IntPtr.Zero && 	// we've an window
				!process.CloseMainWindow())			// close failed		
			{
				StdErr.WriteLine("Process {0} [pid={1}] cannot be terminated at this moment!", process.ProcessName, process.Id);
				return;
			}
			// After a successful CloseMainWindow with -t alone, a windowed process is not killed
			// here. Kill is reached only with -k or when the process has no window.
			if (m_optKill || process.MainWindowHandle == IntPtr.Zero) 
			{
				try
				{
					process.Kill();
				}
				catch (System.ComponentModel.Win32Exception x)
				{
					// The Win32 details are written to stderr and the loop goes on with the next
					// process.
					StdErr.WriteLine("Process {0} [pid={1}] cannot be terminated at this moment: ", process.ProcessName, process.Id);
					StdErr.WriteLine("Win32 error:");
					StdErr.WriteLine("  HRESULT    = {0}", x.ErrorCode);
					StdErr.WriteLine("  Win32 code = {0}", x.NativeErrorCode);
					StdErr.WriteLine("  message    = {0}", x.Message);
					// ignore
				}
				catch (System.InvalidOperationException)
				{
					// ignore
				}
			}
		}

		private void FormatKb(string title, long size)
		{
			// Integer division truncates, so 1536 bytes prints as 1K.
			StdOut.WriteLine("{0} = {1}K", title, size/1024);
		}

		private void FormatTs(string title, TimeSpan time)
		{
			// Seconds are dropped and the hours do not wrap at 24. 125.9 minutes prints as 02:05,
			// and 1500 minutes prints as 25:00.
			int totalMinutes = (int)time.TotalMinutes;
			int minutes = totalMinutes % 60;
			int hours = totalMinutes / 60;
			StdOut.WriteLine("{0} = {1:#00}:{2:00}", title, hours, minutes);
		}

		/********/
		private bool m_optDead;
		private bool m_optBlind;
		private bool m_optApplications;
		private bool m_optServices;
		private bool m_optExtendedInfos;
		private bool m_optKill;
		private bool m_optTerminate;
		/// <summary>
		/// An empty name and a pid of -1 mean that filter is off.
		/// </summary>
		private string m_name  = "";
		private int    m_pid = -1;
	}
}
