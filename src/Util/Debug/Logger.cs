using System;

namespace EnterpriseDT.Util.Debug
{
	/// <summary>Log levels, from nothing to everything.</summary>
	public enum Level { Off, Error, Warn, Info, Debug }

	/// <summary>
	/// Named logger writing to the console's error stream. Off unless CurrentLevel is set.
	/// </summary>
	public class Logger
	{
		/// <summary>The level for every logger; messages above it are dropped.</summary>
		public static Level CurrentLevel = Level.Off;

		private string name;

		private Logger(string name)
		{
			this.name = name;
		}

		/// <summary>Gets the logger of the given name.</summary>
		public static Logger GetLogger(string name)
		{
			return new Logger(name);
		}

		/// <summary>True if debug messages are written.</summary>
		public bool DebugEnabled
		{
			get { return CurrentLevel >= Level.Debug; }
		}

		private void Write(Level level, string message, Exception ex)
		{
			if (CurrentLevel < level) return;
			Console.Error.WriteLine("{0} {1} [{2}] {3}{4}", DateTime.Now.ToString("HH:mm:ss.fff"),
				level.ToString().ToUpper(), name, message, ex != null ? " " + ex : "");
		}

		/// <summary>Logs a debug message.</summary>
		public void Debug(string message) { Write(Level.Debug, message, null); }

		/// <summary>Logs a formatted debug message.</summary>
		public void Debug(string format, params object[] args)
		{
			if (DebugEnabled) Write(Level.Debug, String.Format(format, args), null);
		}

		/// <summary>Logs an information message.</summary>
		public void Info(string message) { Write(Level.Info, message, null); }

		/// <summary>Logs a warning.</summary>
		public void Warn(string message) { Write(Level.Warn, message, null); }

		/// <summary>Logs an error.</summary>
		public void Error(string message) { Write(Level.Error, message, null); }

		/// <summary>Logs an error with its exception.</summary>
		public void Error(string message, Exception ex) { Write(Level.Error, message, ex); }

		/// <summary>Logs an exception.</summary>
		public void Error(Exception ex) { Write(Level.Error, "", ex); }
	}
}
