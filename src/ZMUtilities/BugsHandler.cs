/*
 * A process-wide logger that writes each entry as one timestamped line on standard error. The
 * overloads without a module pass "", which prints as "[]".
 */
using System;

namespace ZMUtilities
{
	public enum LogInfoLevel
	{
		DEBUGINFO,
		INFORMATION
	}

	/// <summary>
	/// The one log of the program: each entry is one line on standard error.
	/// </summary>
	public class BugsHandler
	{
		/// <summary>
		/// Made once when the type initializes; the private constructor keeps others from making
		/// more.
		/// </summary>
		private static readonly BugsHandler instance = new BugsHandler();

		private BugsHandler()
		{
		}

		public static BugsHandler Instance
		{
			get
			{
				return instance;
			}
		}

		#region Log
		public void Log(LogInfoLevel level, string message)
		{
			this.Log(level, message, "");
		}

		public void Log(LogInfoLevel level, string message, string module)
		{
			this.write(level.ToString(), message, module);
		}

		public void Log(Exception ex)
		{
			this.Log(ex, "");
		}

		public void Log(Exception ex, string module)
		{
			this.write("EXCEPTION", ex.GetType().Name + ": " + ex.Message, module);
		}

		private void write(string level, string message, string module)
		{
			// Newlines become spaces so one entry stays one line; a carriage return is left as it
			// is.
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, module, message.Replace('\n', ' '));
		}
		#endregion
	}
}
