/*
 * Builds the Ninject container that the rest of the program reads through ServiceLocator, then
 * builds the use-case tree and registers types with the use-case and region managers. Init must
 * run before anything reads ServiceLocator.Current, because InitContainer installs the locator
 * provider; the App startup handler calls Init first and only then resolves the logger and
 * dispatcher wrapper. The App exit handler calls Dispose, which releases the kernel.
 */
using System;
using This.ServiceLocation;
using System.Windows;
using Serilog;
using DrameDor.Controls;
using DrameDor.Services.DispatcherInterface;
using This.Events;
using This.Modularity;
using This.Modularity.Diagnostics;
using This.Regions;
using DrameDor.Services;
using DrameDor.Utils;

namespace DrameDor
{
	public class Bootstrapper : IDisposable
	{
		#region fields

		private Ninject.StandardKernel kernel;

		#endregion

		#region enums

		/// <summary>
		/// Keys for the two UseCaseScope objects built in InitApplication: ModalScope groups the
		/// prompts and popup menus, and DiagnosticScope groups the diagnostics use case.
		/// </summary>
		public enum ScopeKeys
		{
			ModalScope,
			DiagnosticScope
		}

		#endregion

		#region public methods
		/// <summary>
		/// Order matters: InitApplication resolves UseCaseManager, RegionManager and ILogger
		/// through the locator that InitContainer installs, so swapping the two calls leaves those
		/// lookups with no provider.
		/// </summary>
		public virtual void Init()
		{
			InitContainer();
			InitApplication();
		}

		#endregion

		#region protected methods

		protected static void InitApplication()
		{
			var uManager = ServiceLocator.Current.GetInstance<UseCaseManager>();
			var rManager = ServiceLocator.Current.GetInstance<RegionManager>();
			uManager.RegisterActivationObserver(new UseCaseActivationLogger(ServiceLocator.Current.GetInstance<ILogger>()));

			// Only one scope object of each kind is created, and that same instance is passed to
			// every use case in the group, so all modal use cases share modalScope.
			UseCaseScope modalScope = new UseCaseScope(ScopeKeys.ModalScope);
			UseCaseScope diagnosticScope = new UseCaseScope(ScopeKeys.DiagnosticScope);
			// The nesting of constructor arguments forms the tree: Home is the root, Edit holds
			// the editing flows, ViewProject holds Redact, AddHighlights, Playback and Session,
			// and Session holds Recording and HighlightNamePrompt.
			uManager.UseCase = new UseCase(UseCaseKeys.Home,
					  new UseCase(UseCaseKeys.TaC),
					  new UseCase(ActivationDiagnosticsUseCaseKeys.Diagnostics, diagnosticScope),
					  new UseCase(UseCaseKeys.Login),
					  new UseCase(UseCaseKeys.LogOut),
					  new UseCase(UseCaseKeys.Edit,
						new UseCase(UseCaseKeys.FullProjectOpenMenu, modalScope),
						new UseCase(UseCaseKeys.ProjectNamePrompt, modalScope),
						new UseCase(UseCaseKeys.ProjectRenamePrompt, modalScope),
						new UseCase(UseCaseKeys.AddExternalMedia, modalScope),
						new UseCase(UseCaseKeys.GenericProcessing, modalScope),
						new UseCase(UseCaseKeys.ShareMenuPopup, modalScope),
						new UseCase(UseCaseKeys.Feedback, modalScope),
						new UseCase(UseCaseKeys.WelcomeScreen),
						new UseCase(UseCaseKeys.Settings,
							new UseCase(UseCaseKeys.AVSettings),
							new UseCase(UseCaseKeys.MerchandiseSetup,
							new UseCase(UseCaseKeys.MerchandisePlayback), new UseCase(UseCaseKeys.MerchandiseRecord)),
							new UseCase(UseCaseKeys.MerchandiseSetupTutorial,
								new UseCase(UseCaseKeys.MerchandisePlaybackTutorial), new UseCase(UseCaseKeys.MerchandiseRecordTutorial))),
						new UseCase(UseCaseKeys.ViewProject, new UseCase(UseCaseKeys.Redact),
							new UseCase(UseCaseKeys.AddHighlights),
							new UseCase(UseCaseKeys.Playback),
							new UseCase(UseCaseKeys.Session, new UseCase(UseCaseKeys.Recording),
							new UseCase(UseCaseKeys.HighlightNamePrompt, modalScope)))));

			uManager.RegisterTypes();
			rManager.RegisterTypes();
		}

		protected void InitContainer()
		{
			kernel = new Ninject.StandardKernel();
			// The adapter is bound to IServiceLocator as a constant, so anything injected with
			// IServiceLocator gets the same object that the static ServiceLocator returns.
			var container = new ServiceLocatorAdapter(kernel);
			//Bind the Container
			kernel.Bind<IServiceLocator>().ToConstant(container);
			//Set our locator provider
			ServiceLocator.SetLocatorProvider(() => container);
			// Singleton bindings give one shared instance per kernel; MainWindow is among them, so
			// App.MainWindow and any class injected with MainWindow hold the same window.
			kernel.Bind<UseCaseManager>().ToSelf().InSingletonScope();
			kernel.Bind<RegionManager>().ToSelf().InSingletonScope();
			kernel.Bind<IEventAggregator>().To<EventAggregator>().InSingletonScope();
			kernel.Bind<ProcessingService>().ToSelf().InSingletonScope();
			kernel.Bind<LoggerService>().ToSelf().InSingletonScope();
			kernel.Bind<IConfigService>().To<ConfigService>().InSingletonScope();
			kernel.Bind<CaptureService>().ToSelf().InSingletonScope();
			kernel.Bind<IApiFileService>().To<ApiFileService>().InSingletonScope();
			kernel.Bind<ISynchronisationService>().To<SynchronisationService>().InSingletonScope();
			kernel.Bind<IContentService>().To<ContentService>().InSingletonScope();
			kernel.Bind<INotificationService>().To<NotificationService>().InSingletonScope();
			kernel.Bind<IContentCachingService>().To<ContentCachingService>().InSingletonScope();
			kernel.Bind<AuthorisationService>().ToSelf().InSingletonScope();
			kernel.Bind<NetworkBufferService>().ToSelf().InSingletonScope();
			kernel.Bind<HardwareService>().ToSelf().InSingletonScope();
			kernel.Bind<MainWindow>().ToSelf().InSingletonScope();
			// The factory runs only on the first resolve. App.Current is set in the App
			// constructor, so it is not null by the time startup resolves this.
			kernel.Bind<IDispatcherWrapper>().ToMethod(ctx => new DispatcherWrapper(App.Current.Dispatcher)).InSingletonScope();
			// The logger comes from the static LoggerService.GetLogger, not from the LoggerService
			// singleton bound above.
			kernel.Bind<ILogger>().ToMethod(ctx => LoggerService.GetLogger()).InSingletonScope();
			kernel.Bind<WindowWrapper<RecordWindow>>().ToSelf().InSingletonScope();
			kernel.Bind<WindowWrapper<FullScreenWindow>>().ToSelf().InSingletonScope();
			kernel.Bind<WindowWrapper<MainWindow>>().ToSelf().InSingletonScope();
			// These windows are transient, so each resolve creates a new window, while their
			// WindowWrapper bindings stay singletons.
			kernel.Bind<RecordWindow>().ToSelf().InTransientScope();
			kernel.Bind<FullScreenWindow>().ToSelf().InTransientScope();
		}
		#endregion
		#region IDisposable

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// There is no finalizer, so this is only called with true, from the public Dispose.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				kernel.Dispose();
			}
		}
		#endregion
	}
}
