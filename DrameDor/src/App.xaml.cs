using DrameDor.Services.DispatcherInterface;
using System;
using System.Windows;
using This.Modularity;
using This.ServiceLocation;
using System.Diagnostics;
using System.Reflection;
using DrameDor.Services;
using System.IO;
using SharedFunctions;
using System.Runtime.InteropServices;
using Serilog;
using Windows.ApplicationModel;
using DrameDor.Configuration;
using DrameDor.Utils;
using System.Xml.Linq;
using DrameDor.Models;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.CodeDom.Compiler;
using Microsoft.Win32;

namespace DrameDor
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public class App : Application
	{
		#region Singleton
		public static App Current;
		#endregion

		private bool _contentLoaded;

		#region Event

		public event EventHandler ApplicationExit;

		#endregion
		#region Installer Keys

		public const string RegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\Stone";
		public const string RegistryValueTAC = "TAC";
		public const string VersionName = "Kimberlite";
		public const int TermsAgreementVersion = 4;
		public static string DeploymentName { get; private set; } = "Staging";
		/// <summary>
		/// Assembly version
		/// </summary> 
		public Version Version { get; set; }

		public String VersionString { get; set; }

		#endregion

		private Bootstrapper bootstrapper;
		private ILogger logger;
		private UseCaseManager root;
		public IDispatcherWrapper InjectedDispatcherWrapper { get; private set; }

		#region FrameSkip Constants
		public const int FrameSkipSmallStep = 1;
		public const int FrameSkipmediumStep = 12;
		public const int FrameSkipLargeStep = 12 * 10;
		#endregion

		#region Playback constatns

		public const double PlaybackFramesPerSecond = 12;
		public const double MillisecondsPerFrame = 83.33333; //83.33333 milliseconds for 1 frame in an original 12 FPS time frame...
		#endregion

		public App()
		{
			this.Startup += OnStartup;
			Current = this;
		}

		#region Startup

		private void OnStartup(object sender, StartupEventArgs e)
		{
			bootstrapper = new Bootstrapper();
			bootstrapper.Init();
			logger = ServiceLocator.Current.GetInstance<ILogger>();
			InjectedDispatcherWrapper = ServiceLocator.Current.GetInstance<IDispatcherWrapper>();
			logger.Information("***Checking for Updates***");
			DeploymentName = typeof(App).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
			if (DeploymentName == "Release")
			{
				DeploymentName = string.Empty;
			}
			VersionString = DeploymentName + " debugger - " + VersionName;
			try
			{
				Package package = Package.Current;
				Version = new Version(package.Id.Version.ToUsefulString());
				logger.Information($"Version {Version} found");
				logger.Information("PACKAGE ID: " + package.Id.FamilyName);
				VersionString = $"{DeploymentName} {Version.Major}.{Version.Minor}.{Version.Build} - {VersionName}";
				CheckForUpdates().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
			}
			catch (InvalidOperationException ex)
			{
				logger.Error(ex, $"An error occurred while checking the package version, this is normal if running in a debugger: {ex.Message}");
			}
			try
			{
				var firstRunKeyName = $"FirstRun{DeploymentName}";
				var value = Microsoft.Win32.Registry.GetValue(RegistryKey, firstRunKeyName, 0);
				if (Convert.ToInt32(value, CultureInfo.InvariantCulture) != 1)
				{
					Microsoft.Win32.Registry.SetValue(RegistryKey, firstRunKeyName, 1, RegistryValueKind.DWord);
				}
				Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "DisablePasswordCaching", 1, RegistryValueKind.DWord);
			}
			catch
			{
			}
			logger.Information("***Program Start: " + VersionString + "***");
			root = ServiceLocator.Current.GetInstance<UseCaseManager>();
			MainWindow = ServiceLocator.Current.GetInstance<MainWindow>();
			MainWindow.Show();
			if (!Debugger.IsAttached)
			{
				DispatcherUnhandledException += CurrentDispatcherUnhandledException;
				AppDomain.CurrentDomain.UnhandledException += AppDomainUnhandledException;
			}

			root.GetUseCase(UseCaseKeys.Login).ActivatePath();
		}

		#endregion
		#region Dispose

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
			var configService = ServiceLocator.Current.GetInstance<IConfigService>();
			var cachingService = ServiceLocator.Current.GetInstance<IContentCachingService>();
			bootstrapper.Dispose();

			if (configService.Get(ConfigKeys.DeleteFilesOnExit, false))
			{
				FileUtils.ClearDirectory(new DirectoryInfo(cachingService.GetLocalSaveDirectory())).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
			}
		}

		#endregion

		#region Exceptions

		public virtual void HandleException(Exception exception)
		{
			ServiceLocator.Current.GetInstance<INotificationService>().Notify("Error, something went wrong", NotificationType.Problem, "There was a global error that could not be handled, please contact the developers at support@company.example", exception);

			logger.Error(exception, exception.Message);
			if (MainWindow == null) Shutdown();
		}

		private static void CurrentDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			Current?.HandleException(e.Exception);
			e.Handled = true;
		}

		private static void AppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Current?.HandleException(e.ExceptionObject as Exception);
		}

		#endregion

		private async Task CheckForUpdates()
		{
			if (Version == null || Version.CompareTo(new Version("0.0.0.0")) == 0)
			{
				return;
			}

			var installerUri = Package.Current.GetAppInstallerInfo()?.Uri?.AbsoluteUri;

			if (installerUri == null) logger.Warning("App installer info returned null");
			installerUri ??= "https://downloads.example/staging/DrameDorInstaller.appinstaller";
			logger.Debug($"Attempting to contact update server at " + installerUri);
			using var client = new HttpClient();

			var response = await client.GetAsync(installerUri);
			var installer = await response.Content.ReadAsStringAsync();
			var doc = XDocument.Parse(installer);

			var ns = doc.Elements().First().GetDefaultNamespace();
			var bundleUri = doc.Descendants(ns + "MainBundle").First().Attribute($"Uri").Value;
			var newVersion = new Version(doc.Descendants(ns + "MainBundle").First().Attribute($"Version").Value);

			if (newVersion.CompareTo(Version) > 0)
			{
				logger.Information($"Server version is newer, starting installer: \n{installerUri}");
				logger.Information("Attempting to patch");
				DownloadAndStartAppInstaller(installerUri);
			}
		}

		private static void DownloadAndStartAppInstaller(string uri)
		{
			var client = new WebClient();
			var path = Path.Combine(Path.GetTempPath(), "DrameDorInstaller.appinstaller");
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			client.DownloadFile(uri, path);
			var startInfo = new ProcessStartInfo(path)
			{
				UseShellExecute = true
			};
			Process.Start(startInfo);
			Current.Shutdown();
		}

		private static void CreateShortcut()
		{
			CreateShortcut("Stone", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Assembly.GetExecutingAssembly().Location);
		}

		private static void CreateShortcut(string shortcutName, string shortcutPath, string targetFileLocation)
		{
			var configService = ServiceLocator.Current.GetInstance<IConfigService>();
			var shortcutLocation = Environment.ExpandEnvironmentVariables(Path.Combine(shortcutPath, $"{shortcutName} {(DeploymentName == "Release" ? "" : DeploymentName)}.lnk"));
			dynamic shell = Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));

			var shortcut = shell.CreateShortcut(shortcutLocation);
			shortcut.IconLocation = Environment.ExpandEnvironmentVariables(Path.Combine(Path.GetDirectoryName(targetFileLocation), "ammonite.ico"));
			shortcut.Arguments = "shell:AppsFolder\\" + configService.Get<string>(ConfigKeys.AppId) + "_dvqeabx3zpwwy!App";
			shortcut.TargetPath = Environment.ExpandEnvironmentVariables(Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe"));
			shortcut.Save();
		}

		/// <summary>
		/// InitializeComponent
		/// </summary>
		[DebuggerNonUserCode()]
		[GeneratedCode("PresentationBuildTasks", "6.0.2.0")]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			System.Uri resourceLocater = new System.Uri("/DrameDor;component/app.xaml", System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		/// <summary>
		/// Application Entry Point.
		/// </summary>
		[DebuggerNonUserCode()]
		[GeneratedCode("PresentationBuildTasks", "6.0.2.0")]
		[STAThreadAttribute()]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
