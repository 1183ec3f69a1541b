/*
 * Each test gets its own "sleep 300" process from the constructor, runs the built App assembly
 * through dotnet with a command line aimed at that process's PID, and checks stdout, stderr and
 * exit code; Dispose kills the process if still alive and waits for it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Shell.NET.ProcessStatus.Tests
{
	/// <summary>
	/// Runs the built ProcessStatus as a user does, against a sleep process of its own.
	/// </summary>
	public class AppTests : IDisposable
	{
		public AppTests()
		{
			m_sleep = Process.Start("sleep", "300");
		}

		public void Dispose()
		{
			if (!m_sleep.HasExited) {
				m_sleep.Kill();
			}
			m_sleep.WaitForExit();
		}

		[Fact]
		public void ListsProcessLine()
		{
			// PID right-aligned to width 6, then invariant short date and time; PID 4321 yields "
			// 4321 " before the date.
			string prefix = string.Format(CultureInfo.InvariantCulture, " {0,6:G} {1:d} {1:t} ", m_sleep.Id, m_sleep.StartTime);
			Assert.Matches("^" + Regex.Escape(prefix) + @" *\d+K sleep\n$", Run("-p " + m_sleep.Id).Out);
		}

		[Fact]
		public void NamePatternMustMatchWholeName()
		{
			Assert.Contains(" sleep", Run("-n sleep -p " + m_sleep.Id).Out);
			Assert.Contains(" sleep", Run("--name sleep --pid " + m_sleep.Id).Out);
			// A prefix of the name gives empty output.
			Assert.Equal("", Run("-n slee -p " + m_sleep.Id).Out);
		}

		[Fact]
		public void ShowsExtendedInformation()
		{
			string[] lines = Run("-e -p " + m_sleep.Id).Out.Split('\n');
			Assert.Contains("PID = " + m_sleep.Id, lines);
			Assert.Contains("NAME = sleep", lines);
			Assert.Contains("START-DATE = " + m_sleep.StartTime.ToString("d", CultureInfo.InvariantCulture), lines);
		}

		[Fact]
		public void KillsBlind()
		{
			Assert.Equal("", Run("-k -b -p " + m_sleep.Id).Out);
			// True only if the process exits within five seconds.
			Assert.True(m_sleep.WaitForExit(5000));
		}

		[Fact]
		public void TerminateKillsProcessWithoutWindow()
		{
			Run("-t -p " + m_sleep.Id);
			Assert.True(m_sleep.WaitForExit(5000));
		}

		[Fact]
		public void WindowlessProcessIsServiceAndResponding()
		{
			Assert.Contains(" sleep", Run("-s -p " + m_sleep.Id).Out);
			Assert.Equal("", Run("-a -p " + m_sleep.Id).Out);
			Assert.Equal("", Run("-d -p " + m_sleep.Id).Out);
		}

		[Theory]
		[InlineData("-n")]
		[InlineData("-x")]
		[InlineData("-p abc")]
		public void RejectsCommandLineMistakes(string args)
		{
			var r = Run(args);
			// A missing option value, an unknown option and a non-numeric PID must all fail this
			// way.
			Assert.Equal(1, r.Code);
			Assert.NotEqual("", r.Err);
			Assert.Equal("", r.Out);
		}

		private static (string Out, string Err, int Code) Run(string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + typeof(App).Assembly.Location + "\" " + args);
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process p = Process.Start(info)) {
				// Reading stderr asynchronously while draining stdout keeps either pipe from
				// filling and stalling the child.
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return (output, err.Result, p.ExitCode);
			}
		}

		private Process m_sleep;
	}
}
