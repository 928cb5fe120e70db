/*
 * Signs a user in through the OpenID Connect authorization code flow and uses the supplied view
 * model as the browser that shows the sign-in page. The redirect goes to a free loopback port. The
 * user's id comes from the "sub" claim. On success the id is passed to the synchronisation service
 * and announced through LoggedInEvent. LogOut reuses the OidcClient built by the latest Login
 * call, so Login must run first.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Windows;
using IdentityModel.OidcClient;
using Serilog;
using This.Events;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Views;

namespace DrameDor.Services
{
    public class AuthorisationService
    {
        readonly IEventAggregator events;
        readonly ILogger logger;
        readonly IConfigService config;
        private ISynchronisationService sync;
        string redirectUri;
        /// <summary>
        /// Created anew by each Login call and reused by LogOut; it stays null until Login has run.
        /// </summary>
        OidcClient oidcClient;

        public LoginResult Result { get; private set; }

        public System.Guid CurrentUserId { get; private set; }

        public bool IsLoggedIn { get; private set; }


        public AuthorisationService(IConfigService configService,
            IEventAggregator eventAggregator,
            ILogger logger,
            ISynchronisationService synchronisationService)
        {
            this.logger = logger;
            this.config = configService;
            this.events = eventAggregator;
            this.sync = synchronisationService;
        }

        public async Task<bool> Login(LoginViewModel loginViewModel)
        {
            // Cleared first so that a failed or cancelled attempt leaves the service logged out,
            // even if an earlier login had succeeded.
            IsLoggedIn = false;
            // create a redirect URI using an available port on the loopback address.
            // requires the OP to allow random ports on 127.0.0.1 - otherwise set a static port
            redirectUri = string.Format("http://localhost:{0}", GetRandomUnusedPort());

            // FilterClaims false keeps every claim returned by the provider, and Browser routes
            // the sign-in page through the view model.
            var options = new OidcClientOptions
            {
                Authority = config.Get<string>(Configuration.ConfigKeys.AuthUrl),
                ClientId = "YOUR_CLIENT_ID",
                ClientSecret = "YOUR_CLIENT_SECRET",
                Scope = "openid StoneAPI",

                RedirectUri = redirectUri,
                FilterClaims = false,
                LoadProfile = true, // Also fetch the user profile
                Browser = loginViewModel,
                Flow = OidcClientOptions.AuthenticationFlow.AuthorizationCode,
            };

            oidcClient = new OidcClient(options);
            try
            {
                // If this throws, the exception is logged and false is returned, and Result keeps
                // whatever an earlier call stored.
                Result = await oidcClient.LoginAsync();
            }
            catch (Exception e)
            {
                logger.Error("Unexpected Error: " + e.Message);
                return false;
            }

            if (Result.IsError)
            {
                // The "UserCancel" code is logged as a readable sentence; any other error text is
                // logged as it is.
                logger.Error((Result.Error == "UserCancel") ? "The sign-in window was closed before authorization was completed." : Result.Error);
                return false;
            }

            // Expects exactly one "sub" claim in the returned user's claims.
            var userIdClaim = Result.User.Claims.SingleOrDefault(c => c.Type == "sub").Value;

            // The subject must parse as a Guid; a subject in any other form returns false without
            // changing CurrentUserId or IsLoggedIn.
            var success = Guid.TryParse(userIdClaim, out Guid id);

            if (success)
            {
                CurrentUserId = id;
                IsLoggedIn = true;
                sync.SetCurrentUserId(id);
                // The event carries the id as text, in the Guid's default hyphenated form.
                events.GetEvent<LoggedInEvent>().Publish(CurrentUserId.ToString());
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Swaps in the given view model as the browser, then clears the sync user to Guid.Empty
        /// and IsLoggedIn only if logout reports no error; CurrentUserId keeps its last value.
        /// </summary>
        internal async Task<bool> LogOut(LoginViewModel loginViewModel)
        {
            // log out using the browser

            oidcClient.Options.Browser = loginViewModel;
            var result = await oidcClient.LogoutAsync();
            var success = !result.IsError;
            if (success)
            {
                this.sync.SetCurrentUserId(Guid.Empty);
                IsLoggedIn = false;
            }

            return success;
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free port; the listener is stopped straight away
        /// so the redirect listener can take the port.
        /// </summary>
        public static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
