#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;

namespace LR.App
{
	/// <summary>
	/// Base of a command line application: declares the options, reads the command line
	/// against them and runs the application.
	/// </summary>
	public abstract class CmdLineApp
	{
		/// <summary>
		/// Read the command line, adjust the options and run <see cref="Main"/>. Returns the exit code.
		/// </summary>
		public int Enter(string[] args)
		{
			try {
				string error = ReadCmdLine(args);
				if (error != null) {
					StdErr.WriteLine(error);
					WriteUsage();
					return 1;
				}
				if (!AdjustCmdLineOptions()) {
					WriteUsage();
					return 1;
				}
				return Main();
			}
			catch (Exception x) {
				StdErr.WriteLine(x.Message);
				return 1;
			}
		}

		/// <summary>
		/// Declare an option, given as -shortName or --name.
		/// </summary>
		protected void AddCmdLineOption(string name, char shortName, bool hasArgument, bool required, string defaultValue, string syntax, string description)
		{
			Option o = new Option();
			o.Name = name;
			o.ShortName = shortName;
			o.HasArgument = hasArgument;
			o.Required = required;
			o.Value = defaultValue;
			o.Syntax = syntax;
			o.Description = description;
			m_options.Add(o);
		}

		/// <summary>
		/// The usage lines shown before the options.
		/// </summary>
		protected virtual string[] UsageLines
		{
			get { return new string[0]; }
		}

		/// <summary>
		/// Examine command line options. Reports a required option that was not given.
		/// </summary>
		protected virtual bool AdjustCmdLineOptions()
		{
			foreach (Option o in m_options) {
				if (o.Required && !o.IsSet) {
					StdErr.WriteLine("missing option: {0}", o.Syntax);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Whether the option was given.
		/// </summary>
		protected bool IsOptionSet(char shortName)
		{
			return Find(shortName).IsSet;
		}

		/// <summary>
		/// The value of the option, else its default.
		/// </summary>
		protected string GetOption(char shortName)
		{
			return Find(shortName).Value;
		}

		/// <summary>
		/// The main function of the app; returns its exit code.
		/// </summary>
		protected abstract int /*ExitCode*/ Main();

		protected TextWriter StdOut
		{
			get { return Console.Out; }
		}

		protected TextWriter StdErr
		{
			get { return Console.Error; }
		}

		/******************************************************************/
		/* helper methods                                                 */
		private string ReadCmdLine(string[] args)
		{
			for (int i = 0; i < args.Length; i++) {
				string word = args[i];
				Option o = m_options.Find(delegate(Option c) { return word.Equals("--" + c.Name) || word.Equals("-" + c.ShortName); });
				if (o == null) {
					return word.StartsWith("-") ? "unknown option: " + word : "unexpected argument: " + word;
				}
				if (o.HasArgument) {
					if (++i == args.Length) {
						return "option " + word + " needs a value";
					}
					o.Value = args[i];
				}
				o.IsSet = true;
			}
			return null;
		}

		private Option Find(char shortName)
		{
			return m_options.Find(delegate(Option o) { return o.ShortName == shortName; });
		}

		private void WriteUsage()
		{
			foreach (string line in UsageLines) {
				StdErr.WriteLine(line);
			}
			foreach (Option o in m_options) {
				StdErr.WriteLine("  {0,-10} {1}", o.Syntax, o.Description);
			}
		}

		private class Option
		{
			public string Name;
			public char ShortName;
			public bool HasArgument;
			public bool Required;
			public string Value;
			public string Syntax;
			public string Description;
			public bool IsSet;
		}

		/********/
		private List<Option> m_options = new List<Option>();
	}
}
