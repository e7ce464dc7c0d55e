using System.Diagnostics;

namespace Mantra.Shared.General
{
	/// <summary>
	/// Writes lines to the trace log.
	/// </summary>
	public static class MLTrace
	{
		/// <summary>
		/// A message given without arguments is written as it is, so braces in it are kept.
		/// </summary>
		public static void Log(string format, params object[] args)
		{
			Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
		}
	}
}
