/*
 * Runs sign-in and sign-out inside an embedded WPF WebBrowser and implements the OidcClient
 * IBrowser interface, so AuthorisationService can be given this view model to show its pages.
 * OnActivate picks an after-login action from the use case parameter, then starts either
 * StartLogin or StartLogOut; StartLogOut chains into StartLogin once it succeeds. Both retry the
 * AuthorisationService call up to ten times, and if every attempt fails they show a dialog and
 * shut the application down. InvokeAsync attaches a Navigating handler that sorts each page URI to
 * set browser and help text visibility, and it completes when the redirect or final logout URI is
 * reached. Separately, ContentLoadedEvent triggers a registry check that activates either the TaC
 * or the Edit use case.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using MainDBEntities.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Controls;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Login, RegionKeys.LoginRegion, typeof(LoginView))]
    [UseCasePart(UseCaseKeys.LogOut, RegionKeys.LoginRegion, typeof(LoginView))]
    public class LoginViewModel : ViewModelBase, IBrowser
    {
        private readonly AuthorisationService auth;
        private readonly IContentService content;
        private readonly ProcessingService processing;
        private readonly INotificationService notifications;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ILogger logger;
        /// <summary>
        /// Assigned by each InvokeAsync call and read by BrowserIsNavigatingToRedirectUri, so the
        /// redirect check always uses the options of the current browser request.
        /// </summary>
        private BrowserOptions options;
        /// <summary>
        /// Each entry holds a URI fragment to look for, whether a query string must be present
        /// (true), absent (false) or is ignored (null), and whether the browser and the help text
        /// should then be shown.
        /// </summary>
        private readonly List<(string Uri, bool? HasQuery, bool ShowBrowser, bool ShowHelpText)> recognisedUris;
        /// <summary>
        /// Assigned in OnActivate before StartLogin is started there, and invoked by StartLogin on
        /// the dispatcher after a successful login.
        /// </summary>
        private Action afterLoginAction;

        public WebBrowser Browser { get; set; }
        /// <summary>
        /// Recorded by BrowserIsNavigatingToStartUri when a login page with a ReturnUrl query is
        /// seen; the handler in InvokeAsync navigates back to it from unrecognised pages.
        /// </summary>
        public Uri LoginUri { get; set; }
        public Visibility HelpTextVisibility { get; set; }
        public string HelpText { get; set; }

        public LoginViewModel(AuthorisationService authorisationService, IContentService content, ProcessingService processing, INotificationService notificationService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
        {
            auth = authorisationService;
            this.content = content;
            this.processing = processing;
            this.notifications = notificationService;
            this.events = eventAggregator;
            this.dispatcher = dispatcher;
            this.logger = logger;

            // The control starts on a blank page, and InvokeAsync later sets its real start
            // address.
            Browser = new WebBrowser { Source = new Uri("about:blank") };
            RaisePropertyChanged(nameof(Browser));

            // This subscription is made once per instance in the constructor, independent of
            // activation.
            events.GetEvent<ContentLoadedEvent>().Subscribe(OnContentLoaded);

            HelpText = "Logging in...";

            // CheckOtherUris stops at the first entry whose fragment is contained in the address,
            // so order matters. For example, "Account/VerifyEmailSuccess" also contains
            // "Account/VerifyEmail", so the earlier entry matches first; both have the same flags.
            // "Account/Logout" matches here only when a query is present, and a query-less logout
            // page falls through to BrowserIsNavigatingToFinalUri.
            recognisedUris = new List<(string uri, bool? HasQuery, bool ShowBrowser, bool ShowHelpText)>
            {
                ("Account/PasswordReset", null, true, false),
                ("Account/RecoverPassword", null, true, false),
                ("Account/EmailSent/", true, true, false),
                ("connect/endsession", null, true, false),
                ("Account/Logout", true, true, false), // this is for if the log out does not initiate with the LogOut() function (it becomes stuck with no way to skip)
                ("connect/authorize", null, false, false),
                ("Account/VerifyEmail", null, true, false),
                ("Account/VerifyEmailSuccess", null, true, false),
            };
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            // Default action: initialise content, then run crash recovery. The plain continuation
            // runs RecoverFromCrash whether or not InitContent faulted, and only faults from
            // RecoverFromCrash are logged.
            afterLoginAction = () =>
            {
                content.InitContent().ContinueWith(a =>
                {
                    processing.RecoverFromCrash().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
                });
            };

            // A Project parameter replaces the default action, so the project opens in the Edit
            // use case instead.
            if (part.UseCase.Parameter is Project project)
            {
                afterLoginAction = () =>
                {
                    Manager.GetUseCase(UseCaseKeys.Edit).ActivatePath(project);
                };
            }

            // A recording window wrapper replaces the action, so that window is shown and focused
            // after login instead.
            if (part.UseCase.Parameter is WindowWrapper<RecordWindow> recording)
            {
                afterLoginAction = () =>
                {
                    recording.WindowInstance.Show();
                    recording.WindowInstance.Focus();
                };
            }

            // The browser stays hidden until the Navigating handler in InvokeAsync decides whether
            // the current page needs user input.
            Browser.Visibility = Visibility.Hidden;
            // Any use case other than LogOut starts a login. Neither task is awaited, so faults
            // are only logged through the continuation.
            if (!UseCaseKeys.LogOut.Equals(part.UseCase.Key))
            {
                // start login
                StartLogin().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                // start log out
                StartLogOut().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public async Task StartLogOut()
        {
            HelpText = "Loading...";
            RaisePropertyChanged(nameof(HelpText));
            logger.Information("Logging user out");

            bool success = false;
            int attempts = 0;
            // At most ten attempts are made, and each failure raises a retry notification; ten
            // failures therefore produce ten notifications before the dialog.
            while (!success && attempts < 10)
            {
                success = await auth.LogOut(this);
                if (!success)
                {
                    notifications.Notify("Log out failed, retrying", NotificationType.Problem, exception: null, progressSpinner: false);
                }
                attempts++;
            }

            if (!success)
            {
                // Shutdown follows the dialog, and the return keeps the login from starting after
                // a failed logout.
                DialogService.OpenDialog("Error", "Log out failed", DialogResult.Ok);
                Application.Current.Shutdown();
                return;
            }

            logger.Information("Log out success");

            HelpTextVisibility = Visibility.Collapsed;
            Browser.Visibility = Visibility.Visible;
            // Content is cleared before the new login begins, so data from the previous user is
            // gone when the next one signs in.
            await content.ClearAll();

            // login
            StartLogin().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        public async Task StartLogin()
        {
            HelpText = "Logging in...";
            RaisePropertyChanged(nameof(HelpText));
            logger.Information("Starting log in attempt");

            bool success = false;
            int attempts = 0;
            // This uses the same ten-attempt limit and notification pattern as StartLogOut.
            while (!success && attempts < 10)
            {
                success = await auth.Login(this);
                if (!success)
                {
                    notifications.Notify("Log in failed, retrying", NotificationType.Problem, exception: null, progressSpinner: false);
                }
                attempts++;
            }

            if (!success)
            {
                DialogService.OpenDialog("Error", "Login failed", DialogResult.Ok);
                Application.Current.Shutdown();
                return;
            }

            logger.Information($"Log in success, your user id is {auth.CurrentUserId}");

            // The after-login action shows windows or activates use cases, so it is run through
            // the dispatcher wrapper.
            dispatcher.Invoke(() =>
            {
                afterLoginAction();
            });

            HelpTextVisibility = Visibility.Collapsed;
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            this.options = options;

            Browser.Visibility = Visibility.Visible;

            // The count starts at zero, so WaitAsync below blocks until the handler releases it on
            // a redirect or final page.
            var semaphore = new SemaphoreSlim(0, 10);

            // The result stays UnknownError unless the handler replaces it with a Success result.
            var result = new BrowserResult
            {
                ResultType = BrowserResultType.UnknownError
            };

            // A new handler is attached on every call and detached once the call has its result.
            NavigatingCancelEventHandler handler = async (object s, NavigatingCancelEventArgs e) =>
            {
                logger.Debug($"Embedded browser loaded page: {e.Uri}");
                // The redirect URI carries the response for the client, so navigation is cancelled
                // and the full absolute URI becomes the result.
                if (BrowserIsNavigatingToRedirectUri(e.Uri))
                {
                    // set helptext to visible
                    HelpTextVisibility = Visibility.Visible;

                    e.Cancel = true;
                    result = new BrowserResult
                    {
                        ResultType = BrowserResultType.Success,
                        Response = e.Uri.AbsoluteUri
                    };

                    semaphore.Release();
                }
                else if (BrowserIsNavigatingToStartUri(e.Uri))
                {
                    // show browser
                    Browser.Visibility = Visibility.Visible;
                    // Login and signup pages need user input, so the browser is shown and the help
                    // text hidden.
                    HelpTextVisibility = Visibility.Hidden;
                }
                else if (CheckOtherUris(e.Uri))
                {
                    // checked other uri
                }
                else if (BrowserIsNavigatingToFinalUri(e.Uri))
                {
                    // hide browser from view
                    Browser.Visibility = Visibility.Hidden;
                    HelpTextVisibility = Visibility.Hidden;
                    // On the final logout page, the handler waits two seconds before returning the
                    // result with the page URI as the response.
                    await Task.Delay(2000);

                    result = new BrowserResult
                    {
                        ResultType = BrowserResultType.Success,
                        Response = e.Uri.AbsoluteUri
                    };

                    semaphore.Release();
                }
                else
                {
                    // hide browser
                    Browser.Visibility = Visibility.Hidden;
                    HelpTextVisibility = Visibility.Visible;
                    logger.Debug($"Embedded browser page was not recognised");

                    // An unrecognised page leaves only the help text visible. If a login page was
                    // seen earlier, the browser returns to it after two seconds; otherwise it
                    // stays on the hidden page.
                    if (LoginUri != null)
                    {
                        await Task.Delay(2000);
                        Browser.Navigate(LoginUri);
                    }
                }

                RaisePropertyChanged(nameof(HelpTextVisibility));
                // The loading flag is the inverse of the browser's actual visibility, and it is
                // published after every navigation the handler sees.
                events.GetEvent<IsLoadingEvent>().Publish(!Browser.IsVisible);
            };
            Browser.Navigating += handler;

            Browser.Source = new Uri(this.options.StartUrl);

            // After the semaphore is released, the handler is detached, so later navigations no
            // longer change this call's result.
            await semaphore.WaitAsync(CancellationToken.None);
            Browser.Navigating -= handler;
            return result;
        }

        private bool CheckOtherUris(Uri uri)
        {
            foreach (var pair in recognisedUris)
            {
                // For example, with HasQuery true, "Account/EmailSent/?id=1" matches because its
                // query is non-empty, while "Account/EmailSent/" does not. With null, the query is
                // ignored.
                var query = pair.HasQuery != null
                    ? string.IsNullOrWhiteSpace(uri.Query) == !pair.HasQuery
                    : true;

                if (uri.AbsoluteUri.Contains(pair.Uri) && query)
                {
                    HelpTextVisibility = pair.ShowHelpText ? Visibility.Visible : Visibility.Hidden;

                    Browser.Visibility = pair.ShowBrowser ? Visibility.Visible : Visibility.Hidden;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This is a prefix match against EndUrl, and an empty or whitespace EndUrl never matches.
        /// </summary>
        private bool BrowserIsNavigatingToRedirectUri(Uri uri)
        {
            // session can goto to three uris, so only really need to check one
            return !string.IsNullOrWhiteSpace(options.EndUrl) &&
                    uri.AbsoluteUri.StartsWith(options.EndUrl);
        }

        private bool BrowserIsNavigatingToStartUri(Uri uri)
        {
            // Only a login page carrying a ReturnUrl query is stored as LoginUri; signup pages
            // count as start pages without being stored.
            if (uri.AbsoluteUri.Contains("Account/Login") && uri.Query.Contains("ReturnUrl"))
            {
                LoginUri = uri;
                return true;
            }
            else
            {
                return uri.AbsoluteUri.Contains("Account/Signup");
            }
        }

        private static bool BrowserIsNavigatingToFinalUri(Uri uri)
        {
            // Only the query-less logout page counts as final, because one with a query is caught
            // earlier by the recognised list.
            return uri.AbsoluteUri.Contains("Account/Logout") && string.IsNullOrWhiteSpace(uri.Query);
        }

        /// <summary>
        /// The loaded project argument is not used; every call ends by activating either the TaC or
        /// the Edit use case.
        /// </summary>
        private void OnContentLoaded(Project obj)
        {
            // show tac window if needed
            try
            {
                // If the key is missing, GetValue yields null, which Convert.ToInt32 turns into 0.
                // Any value other than 4 activates the TaC use case and returns before Edit is
                // activated.
                if (Convert.ToInt32(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Stone", "TAC", 0), CultureInfo.InvariantCulture) != 4)
                {
                    // Any value of 1 or more, other than 4, counts as previously shown. It changes
                    // the log wording and is passed to the TaC use case as its parameter.
                    bool wasEverShown = Convert.ToInt32(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Stone", "TAC", 0), CultureInfo.InvariantCulture) >= 1;

                    logger.Information("User has not agreed to the terms and conditions " + (wasEverShown ? "since the last update " : ""));

                    dispatcher.Invoke(() =>
                    {
                        Manager.GetUseCase(UseCaseKeys.TaC).ActivatePath(wasEverShown);
                    });

                    // dont activate the edit path
                    return;
                }
                else
                {
                    logger.Debug("User has agreed to the terms and conditions already, not showing");
                }
            }
            catch (Exception e)
            {
                // If the check throws, for example because the value is not numeric, the error is
                // logged and execution falls through to activating the Edit use case.
                logger.Error(e, "Error while checking if the user has agreed to the terms and conditions");
            }

            dispatcher.Invoke(() =>
            {
                Manager.GetUseCase(UseCaseKeys.Edit).ActivatePath();
            });
            return;
        }
    }
}
