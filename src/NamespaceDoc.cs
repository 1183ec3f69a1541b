#pragma warning disable 1591

namespace Shell.NET.ProcessStatus
{
	/// <summary>
	/// The ProcessStatus command line application.
	/// </summary>
	[System.Runtime.CompilerServices.CompilerGenerated()]
	internal class NamespaceDoc
	{
	}
}
