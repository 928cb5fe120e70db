using Serilog;

using SharedFunctions;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DrameDor.Services
{
	public class LoggerService
	{
		private static string appSettingsPath;
		/// <summary>
		/// Uses the app package's local folder when one can be read, and otherwise falls back to
		/// LocalApplicationData\DrameDor. GetCurrentLog depends on appSettingsPath, so this
		/// must run first.
		/// </summary>
		public static ILogger GetLogger()
		{
			appSettingsPath = ExceptionUtils.OutsourceException(GetStorageAppdata);
			if (appSettingsPath == null)
			{
				appSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameDor");
			}
			var log = new Serilog.LoggerConfiguration()
				.WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}")
				.WriteTo.File(Path.Combine(appSettingsPath, "application.log"),
					outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}",
					fileSizeLimitBytes: 10485760, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
				.WriteTo.Debug(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}")
				.MinimumLevel.Debug()
				.Enrich.FromLogContext()
				.CreateLogger();
			return log;
		}

		public static string GetCurrentLog()
		{
			// Get the last log file (the most recent file will be the last one to be written to).
			return Directory.GetFiles(appSettingsPath, "*.log", SearchOption.TopDirectoryOnly).OrderByDescending(s => Path.GetFileNameWithoutExtension(s)).FirstOrDefault();
		}

		[DebuggerStepThrough]
		private static string GetStorageAppdata()
		{
			return Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "DrameDor");
		}
	}
}
