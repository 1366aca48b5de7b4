/*
 * Sets up and writes the application's Serilog text logs under a roaming app-data Logs folder.
 * Initialize chooses a mode from SharedObjects.IsSimsApp. In that mode it first runs the folder
 * migrations in order, then SwitchLogFolder opens a Debug and an Event file under a General or
 * per-school folder. In the other mode ConfigLog opens a single file used for every message. The
 * All, Debug and Event overloads format each message with the caller's class name and send it to
 * the static loggers, so Initialize must run before any of them.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Common.Shared;
using Serilog;

// ReSharper disable PossibleNullReferenceException
// ReSharper disable ArrangeMethodOrOperatorBody
// ReSharper disable SuggestBaseTypeForParameter

namespace Common
{
	/// <summary>
	/// Every member is static, so one set of loggers and paths is shared by the whole process and
	/// replaced in place whenever the log folder is reconfigured.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Short-lived logger that only writes the separator banner at the top of a log file and is
		/// disposed straight away.
		/// </summary>
		private static Serilog.Core.Logger _entryLogger;
		/// <summary>
		/// Only ever assigned by SwitchLogFolder; ConfigLog never creates it, which is why Debug
		/// sends messages to Event outside the SimsApp mode.
		/// </summary>
		private static Serilog.Core.Logger _debugLogger;
		private static Serilog.Core.Logger _eventLogger;

		private static string _baseLogDirectory;
		/// <summary>
		/// Single-file path used outside the SimsApp mode; GetLatestLogFilePath returns it for
		/// LogType.Base.
		/// </summary>
		private static string _logFilePath;
		/// <summary>
		/// The school pair and the general pair are assigned separately by SwitchLogFolder, so each
		/// keeps its last value while the other folder is active.
		/// </summary>
		private static string _schoolDebugLogFilePath;
		private static string _schoolEventLogFilePath;
		private static string _generalDebugLogFilePath;
		private static string _generalEventLogFilePath;

		public static void Initialize()
		{
			_baseLogDirectory = string.Empty;

			// The migrations must run in this order. Each step reads the layout the previous step
			// leaves behind. SwitchLogFolder is called with no school, so logging starts in the
			// General folder.
			if (SharedObjects.IsSimsApp)
			{
				_schoolDebugLogFilePath = string.Empty;
				_schoolEventLogFilePath = string.Empty;
				_generalDebugLogFilePath = string.Empty;
				_generalEventLogFilePath = string.Empty;

				MigrateOldLogs();
				MoveLogsToRoaming();
				MigrateToMultiSchools();
				SwitchLogFolder();
			}
			else
			{
				ConfigLog();
			}
		}

		private static void ConfigLog()
		{
			try
			{
				// Despite the variable name, this is the roaming app-data path, so logs survive
				// across installs.
				var localAppDataPath = WindowHelpers.GetAppDataRoamingPath();

				// Old loggers are disposed before new ones are opened on what may be the same
				// file. A repeat call therefore releases the previous handles.
				_entryLogger?.Dispose();
				_debugLogger?.Dispose();
				_eventLogger?.Dispose();

				_baseLogDirectory = Path.Combine(localAppDataPath, "Logs");

				if (!Directory.Exists(Path.Combine(_baseLogDirectory))) { Directory.CreateDirectory(_baseLogDirectory); }

				string year = DateTime.Now.Year.ToString();
				string month = DateTime.Now.Month.ToString();
				string day = DateTime.Now.Day.ToString("00");
				// The month is not padded but the day is. For month 3 and day 5 this gives
				// "{year}\3\Log-05.txt". The path is fixed here, so writing stays on that file
				// until the folder is configured again.
				string logFile = Path.Combine(_baseLogDirectory, $"{year}\\{month}\\Log-{day}.txt");
				_logFilePath = logFile;

				// The template prints the message twice with two blank lines between. The 150 '='
				// string therefore shows as two rule lines framing a gap, which marks where a
				// session starts in the file.
				_entryLogger = new LoggerConfiguration()
					.MinimumLevel.Verbose()
					.WriteTo.File(
						path: logFile,
						outputTemplate: "{Message}{NewLine}{NewLine}{NewLine}{Message}{NewLine}"
					)
					.CreateLogger();
				_entryLogger.Verbose("=".PadLeft(150, '='));
				// Disposed immediately so it closes its handle before the long-lived logger opens
				// the same file.
				_entryLogger.Dispose();

				_eventLogger = new LoggerConfiguration()
					.Enrich.WithDemystifiedStackTraces()
					.MinimumLevel.Verbose()
					.WriteTo.File(
						path: logFile,
						outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
					)
					.CreateLogger();
			}
			catch (Exception)
			{
				// Ignore
			}
		}


		/// <summary>
		/// Switch log folder to be based on the passed school information.
		/// </summary>
		public static void SwitchLogFolder(SimsAppSettings.SchoolSetting school = null)
		{
			// Outside the SimsApp mode only ConfigLog's single file exists, so there is nothing to
			// switch.
			if (!SharedObjects.IsSimsApp)
			{
				return;
			}

			try
			{
				var localAppDataPath = WindowHelpers.GetAppDataRoamingPath();

				var schoolName = string.Empty;

				//Event custom code
				{
					// The switch notice goes through the current event logger before disposal, so
					// it lands in the folder being left. On the first call the logger is still
					// null and nothing is written.
					if (_eventLogger != null)
					{
						if (school != null)
						{
							// Builds the folder name as name, " - ", then LEA number and
							// establishment number joined with no separator. A null school leaves
							// schoolName empty, and that selects "General" below.
							schoolName = school.Name + " - " + school.LeaNumber + school.EstablishmentNumber;
							Event($"Switch to ({schoolName}) log folder");
						}
						else
							Event($"Switch to (General) log folder");
					}
				}

				_entryLogger?.Dispose();
				_debugLogger?.Dispose();
				_eventLogger?.Dispose();

				_baseLogDirectory = Path.Combine(localAppDataPath, "Logs");
				string folderPath = Path.Combine(_baseLogDirectory, StringExtensions.IsNullOrWhiteSpace(schoolName) ? "General" : schoolName);
				string debugFolderPath = Path.Combine(folderPath, "Debug");
				string eventFolderPath = Path.Combine(folderPath, "Event");

				if (!Directory.Exists(Path.Combine(debugFolderPath))) { Directory.CreateDirectory(debugFolderPath); }
				if (!Directory.Exists(Path.Combine(eventFolderPath))) { Directory.CreateDirectory(eventFolderPath); }

				string year = DateTime.Now.Year.ToString();
				string month = DateTime.Now.Month.ToString();
				string day = DateTime.Now.Day.ToString("00");
				string debugLogFile = Path.Combine(debugFolderPath, $"{year}\\{month}\\Log-{day}.txt");
				string eventLogFile = Path.Combine(eventFolderPath, $"{year}\\{month}\\Log-{day}.txt");

				if (school != null)
				{
					_schoolDebugLogFilePath = debugLogFile;
					_schoolEventLogFilePath = eventLogFile;
				}
				else
				{
					_generalDebugLogFilePath = debugLogFile;
					_generalEventLogFilePath = eventLogFile;
				}

				// Writes one banner to both new files through a single logger, then disposes it
				// before the long-lived loggers open those files.
				_entryLogger = new LoggerConfiguration()
							   .MinimumLevel.Verbose()
							   .WriteTo.File(
										     path: debugLogFile,
										     outputTemplate: "{Message}{NewLine}{NewLine}{NewLine}{Message}{NewLine}"
										    )
							   .WriteTo.File(
											 path: eventLogFile,
											 outputTemplate: "{Message}{NewLine}{NewLine}{NewLine}{Message}{NewLine}"
											)
							   .CreateLogger();
				_entryLogger.Verbose("=".PadLeft(150, '='));
				_entryLogger.Dispose();


				_debugLogger = new LoggerConfiguration()
							   .Enrich.WithDemystifiedStackTraces()
							   .MinimumLevel.Verbose()
							   .WriteTo.File(
										     path: debugLogFile,
										     outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
										    )
							   .CreateLogger();
				_eventLogger = new LoggerConfiguration()
							   .Enrich.WithDemystifiedStackTraces()
							   .MinimumLevel.Verbose()
							   .WriteTo.File(
											 path: eventLogFile,
											 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
											)
							   .CreateLogger();
			}
			catch (Exception)
			{
				// Ignore
			}
		}

		/// <summary>
		/// Migrate logs to be separated by schools instead of all logs under root.
		/// </summary>
		private static void MigrateToMultiSchools()
		{
			var localAppDataPath = WindowHelpers.GetAppDataRoamingPath("Logs");
			string FolderPath = Path.Combine(localAppDataPath, "General");

			if (Directory.Exists(FolderPath))
				return;

			Directory.CreateDirectory(FolderPath);
			string debugFolderPath = Path.Combine(localAppDataPath, "Debug");
			string eventFolderPath = Path.Combine(localAppDataPath, "Event");
			string generalDebugFolderPath = Path.Combine(FolderPath, "Debug");
			string generalEventFolderPath = Path.Combine(FolderPath, "Event");

			// The flat Debug and Event folders are copied under General before being deleted, so
			// older entries end up in the general log.
			debugFolderPath.CopyTo(generalDebugFolderPath, false);
			eventFolderPath.CopyTo(generalEventFolderPath, false);
			debugFolderPath.DeleteAll(true, false);
			eventFolderPath.DeleteAll(true, false);
		}

		/// <summary>
		/// Migrate logs from local appdata (which would get deleted with each new ClickOnce) to roaming.
		/// </summary>
		private static void MoveLogsToRoaming()
		{
			var oldPath = WindowHelpers.GetAppDataLocalPath("Logs");
			var newPath = Path.Combine(WindowHelpers.GetAppDataRoamingPath(), "Logs");

			if (!Directory.Exists(newPath) && Directory.Exists(oldPath))
			{
				Directory.CreateDirectory(newPath);
				oldPath.CopyFilesRecursively(newPath);
			}
		}
		
		/// <summary>
		/// Migrate old logs to be within the new log structure.
		/// </summary>
		private static void MigrateOldLogs()
		{
			string appDataLocalPath = Path.Combine(WindowHelpers.GetAppDataLocalPath(), "Data");
			string oldLogFolderPath = Path.Combine(appDataLocalPath, "Logs");
			string oldDebugFolderPath = Path.Combine(appDataLocalPath, "Debug");
			string debugLogFolderPath = WindowHelpers.GetAppDataLocalPath("Logs", "Debug");

			string oldSubLogFolderPath = Path.Combine(oldDebugFolderPath, "Logs");

			oldSubLogFolderPath.CopyTo(debugLogFolderPath, false);

			oldLogFolderPath.DeleteAll(true, false);
			oldDebugFolderPath.DeleteAll(true, false);
		}

		/// <summary>
		/// CallerFilePath fills in the caller's source path. The shorter overloads pass an
		/// already-reduced class name on as that path. It has no dot, so GetClassName returns it
		/// unchanged on later calls.
		/// </summary>
		public static void All(string message, [CallerFilePath] string sourceFilePath = "") { All(message, SharedEnums.LogLevel.Information, GetClassName(sourceFilePath)); }
		public static void All(string message, SharedEnums.LogLevel logLevel, [CallerFilePath] string sourceFilePath = "") { All(message, logLevel, null, GetClassName(sourceFilePath)); }
		public static void All(string message, Exception ex, SharedEnums.LogLevel logLevel = SharedEnums.LogLevel.Error, [CallerFilePath] string sourceFilePath = "") { All(message, logLevel, ex, GetClassName(sourceFilePath)); }
		public static void All(string message, SharedEnums.LogLevel logLevel, Exception ex, [CallerFilePath] string sourceFilePath = "")
		{
			// Writes the same message to both files, each formatting it independently.
			Debug(message, logLevel, ex, GetClassName(sourceFilePath));
			Event(message, logLevel, ex, GetClassName(sourceFilePath));
		}

		public static void Debug(string message = "", [CallerFilePath] string sourceFilePath = "") { Debug(message, SharedEnums.LogLevel.Information, GetClassName(sourceFilePath)); }
		public static void Debug(string message, SharedEnums.LogLevel logLevel, [CallerFilePath] string sourceFilePath = "") { Debug(message, logLevel, null, GetClassName(sourceFilePath)); }
		public static void Debug(string message, Exception exception, SharedEnums.LogLevel logLevel = SharedEnums.LogLevel.Error, [CallerFilePath] string sourceFilePath = "") { Debug(message, logLevel, exception, GetClassName(sourceFilePath)); }
		public static void Debug(string message, SharedEnums.LogLevel logLevel, Exception ex, [CallerFilePath] string sourceFilePath = "")
		{
			// Outside the SimsApp mode there is no debug logger, so debug messages go to the
			// single event file instead.
			if (!SharedObjects.IsSimsApp)
			{
				Event(message, logLevel, ex, GetClassName(sourceFilePath));

				return;
			}

			message = ReformatMessage(message, GetClassName(sourceFilePath));

			switch (logLevel)
			{
				case SharedEnums.LogLevel.Verbose:
					_debugLogger.Verbose(ex, message);
					break;

				case SharedEnums.LogLevel.Debug:
					_debugLogger.Debug(ex, message);
					break;

				case SharedEnums.LogLevel.Information:
					_debugLogger.Information(ex, message);
					break;

				case SharedEnums.LogLevel.Warning:
					_debugLogger.Warning(ex, message);
					break;

				case SharedEnums.LogLevel.Error:
					_debugLogger.Error(ex, message);
					break;

				case SharedEnums.LogLevel.Fatal:
					_debugLogger.Fatal(ex, message);
					break;

				// Levels outside the six handled ones are dropped without writing anything.
				default:
					return;
			}
		}

		public static void Event(string message, [CallerFilePath] string sourceFilePath = "") { Event(message, SharedEnums.LogLevel.Information, GetClassName(sourceFilePath)); }
		public static void Event(string message, SharedEnums.LogLevel logLevel, [CallerFilePath] string sourceFilePath = "") { Event(message, logLevel, null, GetClassName(sourceFilePath)); }
		public static void Event(string message, Exception ex, SharedEnums.LogLevel logLevel = SharedEnums.LogLevel.Error, [CallerFilePath] string sourceFilePath = "") { Event(message, logLevel, ex, GetClassName(sourceFilePath)); }
		/// <summary>
		/// Used in both modes. _eventLogger is created by either ConfigLog or SwitchLogFolder.
		/// </summary>
		public static void Event(string message, SharedEnums.LogLevel logLevel, Exception ex, [CallerFilePath] string sourceFilePath = "")
		{
			message = ReformatMessage(message, GetClassName(sourceFilePath));

			switch (logLevel)
			{
				case SharedEnums.LogLevel.Verbose:
					_eventLogger.Verbose(ex, message);
					break;

				case SharedEnums.LogLevel.Debug:
					_eventLogger.Debug(ex, message);
					break;

				case SharedEnums.LogLevel.Information:
					_eventLogger.Information(ex, message);
					break;

				case SharedEnums.LogLevel.Warning:
					_eventLogger.Warning(ex, message);
					break;

				case SharedEnums.LogLevel.Error:
					_eventLogger.Error(ex, message);
					break;

				case SharedEnums.LogLevel.Fatal:
					_eventLogger.Fatal(ex, message);
					break;

				default:
					return;
			}
		}


		/// <summary>
		/// Each line goes through the timestamped template, so the output is six entries, each with
		/// a timestamp and [VRB]. Two of them carry 150 '=' characters and the other four are
		/// empty.
		/// </summary>
		public static void DebugSeparator()
		{
			_debugLogger.Verbose(string.Empty);
			_debugLogger.Verbose("=".PadLeft(150, '='));
			_debugLogger.Verbose(string.Empty);
			_debugLogger.Verbose(string.Empty);
			_debugLogger.Verbose("=".PadLeft(150, '='));
			_debugLogger.Verbose(string.Empty);
		}

		public static string GetLatestLogFilePath(SharedEnums.LogType logType = SharedEnums.LogType.Base)
		{
			// Outside the SimsApp mode only the single base file exists, so any requested type is
			// treated as Base.
			if (!SharedObjects.IsSimsApp)
			{
				logType = SharedEnums.LogType.Base;
			}

			switch (logType)
			{
				case SharedEnums.LogType.SchoolDebug:
					return _schoolDebugLogFilePath;

				case SharedEnums.LogType.SchoolEvent:
					return _schoolEventLogFilePath;

				case SharedEnums.LogType.GeneralDebug:
					return _generalDebugLogFilePath;

				case SharedEnums.LogType.GeneralEvent:
					return _generalEventLogFilePath;

				case SharedEnums.LogType.Base:
					return _logFilePath;

				// A LogType value outside the five handled ones returns the Logs directory instead
				// of a file. The school and general paths stay empty strings until SwitchLogFolder
				// has set them.
				default:
					return _baseLogDirectory;
			}
		}


		private static string ReformatMessage(string message, string className)
		{
			// For example, "  Saved " with class "Foo" becomes "Foo -> Saved.". A message already
			// ending in . ! ? , : or - gets no extra full stop.
			message = message.Trim();
			if (!message.EndsWith(".") && !message.EndsWith("!") && !message.EndsWith("?") && !message.EndsWith(",") && !message.EndsWith(":") && !message.EndsWith("-"))
			{
				message += ".";
			}

			message = className.Trim() + " -> " + message;

			return message;
		}

		private static string GetClassName(string filePath)
		{
			if (!filePath.Contains(".") || filePath.IsNullOrWhiteSpace())
			{
				return filePath;
			}

			// Cuts the file name at its first dot, so "C:\src\Foo.cs" gives "Foo" and "Foo.Bar.cs"
			// also gives "Foo".
			string fileName = Path.GetFileName(filePath);
			string className = fileName.Substring(0, fileName.IndexOf("."));

			return className;
		}
	}
}
