/*
 * Backs the merchandise store settings screen in the normal and tutorial merchandise setup use
 * cases, holding the user's three links, a logo image and whether a call-to-action video exists.
 * Activation loads the user asynchronously; the User setter then copies its links into the Link
 * properties, which fetch site icons in the background, and loads a logo from the cache, a
 * download or a bundled default. A picked logo passes a conditions dialog and is resized into a
 * temp file. Deactivation saves that file and the user fields, and may enable the merchandise
 * screen.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrameDor.Configuration;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using This.Events;
using This.Modularity;
using This.ViewModels;
using JObject = Newtonsoft.Json.Linq.JObject;
using Image = System.Windows.Controls.Image;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.MerchandiseSetup, RegionKeys.SettingsViewContentRegion, typeof(UserSettingsView))]
    [UseCasePart(UseCaseKeys.MerchandiseSetupTutorial, RegionKeys.SettingsViewContentRegion, typeof(UserSettingsView))]
    public class UserSettingsViewModel : ViewModelBase
    {
        private readonly IContentService content;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly IConfigService config;
        private readonly ILogger logger;

        /// <summary>
        /// Null until GetUser completes; ViewStore and SetUpStore skip their user work while it is
        /// null.
        /// </summary>
        private UserUIWrapper user;
        private string link3;
        private string link1;
        private string link4;
        private string link1Icon;
        private string link3Icon;
        private string link4Icon;

        /// <summary>
        /// Shared by every instance and by the static GetIcon; relative request paths there resolve
        /// against this base address, while the favicon probe passes an absolute URL instead.
        /// </summary>
        private static readonly HttpClient http = new HttpClient{ BaseAddress = new Uri("https://besticon.herokuapp.com") };
        private bool hasMerchVideo;
        /// <summary>
        /// Path of the resized logo copy; once created it is reused for every later pick, and a
        /// non-empty value is what makes SetUpStore save a logo.
        /// </summary>
        private string tempPath;
        /// <summary>
        /// Folder of the last picked file, used as the dialog's starting folder; while empty, My
        /// Pictures is used.
        /// </summary>
        private string savedDirectory;
        private string logoPath;
        private System.Windows.Media.Imaging.BitmapImage logoImage;
        private bool conditionsAgreed;
        /// <summary>
        /// Set on activation in tutorial mode and by each successful resize in LogoPath; SetUpStore
        /// clears it only after enabling the merchandise screen.
        /// </summary>
        private bool hasLogoChanged;

        public bool IsTutorialMode { get; set; }
        public bool IsStartPopupShowing { get; private set; }
        public bool HasLogo { get; set; }
        public string ValidationMessage { get; private set; }

        public ICommand UploadImageCommand { get; set; }
        public ICommand ViewStoreCommand { get; set; }
        public ICommand HideStartPanelCommand { get; set; }

        public UserSettingsViewModel(IContentService contentService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, IConfigService configService, ILogger logger)
        {
            content = contentService;
            events = eventAggregator;
            this.dispatcher = dispatcher;
            config = configService;
            this.logger = logger;
        }

        protected override void OnActivate(UseCasePart part)
        {
            // Once the user loads, the continuation assigns it through the User setter, which is
            // what starts SetUser.
            content.GetUser().ContinueWith(t => User = t.Result);

            IsTutorialMode = (UseCaseKeys) part.UseCase.Key == UseCaseKeys.MerchandiseSetupTutorial;
            IsStartPopupShowing = IsTutorialMode;

            // In tutorial mode the logo counts as changed from the start, so leaving the screen
            // enables the merchandise screen without a new pick, provided a merchandise video
            // exists.
            hasLogoChanged = IsTutorialMode;

            UploadImageCommand = new SimpleCommand(OnUploadImageClicked);
            ViewStoreCommand = new SimpleCommand(ViewStore);
            HideStartPanelCommand = new SimpleCommand(HideStartPanel);

            // HasMerchVideo's setter refreshes the validation message and publishes the validation
            // event, so this call also reports the initial state.
            content.GetMerchandiseVideo()
                .ContinueWith(t => HasMerchVideo = t.Result != null);

            // Each saved video bio rechecks the merchandise video; the empty continuation just
            // discards the returned task.
            events.GetEvent<DoSaveVideoBioEvent>()
                .Subscribe(_ => OnVideobioSaved().ContinueWith(t => { }));

            base.OnActivate(part);
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            // SetUpStore is async void, so deactivation continues without waiting for the copy and
            // uploads to finish.
            SetUpStore();

            events.GetEvent<DisableMainButtonsEvent>().Publish(false);
            base.OnDeactivate(part);
        }

        /// <summary>
        /// SetUser is started without being awaited, so the property change is raised before the
        /// links and logo are filled in.
        /// </summary>
        public UserUIWrapper User
        {
            get { return user; }
            set
            {
                user = value;
                SetUser(user).ContinueWith(t => { });
                RaisePropertyChanged("User");
            }
        }

        /// <summary>
        /// Mirrors the user's PatreonLink, so User must be set before assigning. An icon is fetched
        /// only for a non-empty value and arrives later; an empty value leaves the previous icon in
        /// place.
        /// </summary>
        public string Link3
        {
            get { return link3; }
            set
            {
                link3 = value;
                if (!string.IsNullOrEmpty(value))
                {
                    GetIcon(value).ContinueWith(t => Link3Icon = t.Result);
                }

                User.PatreonLink = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Same pattern as Link3, mirrored into the user's TwitterLink.
        /// </summary>
        public string Link1
        {
            get { return link1; }
            set
            {
                link1 = value;
                if (!string.IsNullOrEmpty(value))
                {
                    GetIcon(value).ContinueWith(t => Link1Icon = t.Result);
                }

                User.TwitterLink = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Unlike Link1 and Link3, this notifies before writing, and it writes into the inner User
        /// object's MerchandiseLink2.
        /// </summary>
        public string Link4
        {
            get { return link4; }
            set
            {
                link4 = value;
                if (!string.IsNullOrEmpty(value))
                {
                    GetIcon(value).ContinueWith(t => Link4Icon = t.Result);
                }
                RaisePropertyChanged(() => Link4);

                User.User.MerchandiseLink2 = Link4;
            }
        }

        public string Link1Icon
        {
            get { return link1Icon; }
            set
            {
                link1Icon = value;
                RaisePropertyChanged(() => Link1Icon);
            }
        }

        public string Link3Icon
        {
            get { return link3Icon; }
            set
            {
                link3Icon = value;
                RaisePropertyChanged(() => Link3Icon);
            }
        }

        public string Link4Icon
        {
            get { return link4Icon; }
            set
            {
                link4Icon = value;
                RaisePropertyChanged(() => Link4Icon);
            }
        }

        public bool HasMerchVideo
        {
            get => hasMerchVideo;
            private set
            {
                hasMerchVideo = value;
                RaisePropertyChanged();
                UpdateValidationState();
            }
        }

        public string LogoPath
        {
            get { return logoPath; }
            set
            {
                logoPath = value;
                this.RaisePropertyChanged(nameof(LogoPath));
                // A blank or missing path clears the image, which also sets HasLogo false and
                // refreshes validation.
                if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                {
                    LogoImage = null;
                }
                else
                {
                    try
                    {
                        // The first resize creates a temp file; later picks write to the same
                        // path, so SetUpStore copies the most recent resize. If the resize throws
                        // NotSupportedException, the image, tempPath and both flags stay as they
                        // were.
                        var resizedPath = tempPath;
                        if (string.IsNullOrWhiteSpace(resizedPath))
                        {
                            resizedPath = Path.GetTempFileName();
                        }
                        LogoImage = value.CreateResizedLetterBoxedImage(resizedPath, 2048, 2048, 2048, 0, 0);
                        tempPath = resizedPath;
                        hasLogoChanged = true;
                        // A newly set logo resets agreement, which through its setter also
                        // rewrites the stored ConditionsAgreed setting.
                        ConditionsAgreed = false;
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
            }
        }

        public bool ConditionsAgreed
        {
            get => conditionsAgreed;
            set
            {
                // Each assignment is persisted to config straight away, independent of SetUpStore.
                conditionsAgreed = value;
                RaisePropertyChanged(() => ConditionsAgreed);
                UpdateValidationState();
                config.Set(ConfigKeys.ConditionsAgreed, ConditionsAgreed);
            }
        }

        public System.Windows.Media.Imaging.BitmapImage LogoImage
        {
            get => logoImage;
            set
            {
                logoImage = value;
                // HasLogo follows whether an image is set; its change notification is raised here
                // because HasLogo's own setter raises none.
                HasLogo = value != null;
                UpdateValidationState();
                RaisePropertyChanged(() => HasLogo);
                RaisePropertyChanged(() => LogoImage);
            }
        }

        /// <summary>
        /// Copying links through the Link properties starts icon lookups and writes the same values
        /// back into the user. A logo is loaded only if none is shown: the cached logo file is
        /// downloaded when missing and then loaded. If that still yields no image, the bundled logo
        /// goes through LogoPath, which resizes it into tempPath and marks the logo changed, so
        /// SetUpStore later copies it over the cached logo.
        /// </summary>
        private async Task SetUser(UserUIWrapper user)
        {
            Link3 = user.PatreonLink;
            Link1 = user.TwitterLink;
            Link4 = user.User.MerchandiseLink2;

            // only use default logo image if cannot download logo from website
            if (LogoImage == null)
            {
                if (!File.Exists(content.GetLogoPath()))
                {
                    await content.DownloadLogo();
                }
                if (File.Exists(content.GetLogoPath()))
                {
                    LogoImage = content.GetLogoPath().CreateNonLockingBitmap();
                }
                if (LogoImage == null) // fallback on default logo
                {
                    // Resolved beside the executing assembly, so the image has to ship in an
                    // Images folder next to the binary.
                    string logoPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/logo-highres.png");
                    LogoPath = logoPath;
                    await content.SetLogo(LogoPath);
                }
            }
        }

        private async Task OnVideobioSaved()
        {
            // Re-queries after a save so HasMerchVideo and the validation message reflect the new
            // recording.
            LocalChunk video = await content.GetMerchandiseVideo();
            HasMerchVideo = video != null;
            UpdateValidationState();
        }

        private void HideStartPanel()
        {
            IsStartPopupShowing = false;
            RaisePropertyChanged(() => IsStartPopupShowing);
        }

        private void ViewStore()
        {
            // Does nothing until the user has loaded.
            if (user == null)
                return;
            // Plain concatenation, so the configured website must end in a slash: a value ending
            // in / with user id 42 yields that value followed by store/42. UseShellExecute hands
            // the URL to the shell's default handler.
            string url = config.Get<string>(ConfigKeys.Website)+"store/"+user.User.UserId;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void OnUploadImageClicked()
        {
            // Only a file picked in the dialog and then accepted in the conditions dialog becomes
            // the logo; choosing Back keeps the current logo, though the folder is still
            // remembered.
            dispatcher.Invoke(() =>
            {
                OpenFileDialog diag = new OpenFileDialog();
                diag.InitialDirectory = string.IsNullOrWhiteSpace(savedDirectory) ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : savedDirectory;
                if (diag.ShowDialog() == true)
                {
                    savedDirectory = Path.GetDirectoryName(diag.FileName);
                    DialogResult result = DialogService.OpenDialog(
                        "Conditions",
                        "Before we can accept this image we need you to confirm that it is yours and that you have the right to use it for commercial purposes. Please note that this means you are verifying your complete ownership of the image. Images that fall under any other license which precludes commercial use may not be uploaded. And any image that is found to be in violation of these terms will be removed as soon as it identified. Furthermore, by uploading this image, you are granting Northwind Media PTY LTD the non exclusive right to place it on apparel and other items and sell those items on your behalf, as well as a 25% share on all profits. We will contact you on the email associated with this account when you make your first sale to arrange a transfer.\nIf you agree to these terms, please click 'accept'. Otherwise click 'back'.",
                        DialogResult.Accept, DialogResult.Back);

                    if (result == DialogResult.Accept)
                    {
                        LogoPath = diag.FileName;
                    }
                }
            });
        }

        /// <summary>
        /// Overwrites the cached logo with the resized temp copy and registers it; an IOException
        /// from either step is logged and the rest still runs. The user's fields are then saved.
        /// The merchandise screen is enabled only when the logo changed, a merchandise video exists
        /// and a user is loaded, and only then is hasLogoChanged cleared.
        /// </summary>
        private async void SetUpStore()
        {
            // save logo file
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try
                {
                    File.Copy(tempPath, content.GetLogoPath(), true);
                    await content.SetLogo(content.GetLogoPath());
                }
                catch (IOException e)
                {
                    logger.Error(e, "Failed to process new logo image: probably previous logo image still uploading");
                }
            }

            // save store fields
            if (user != null)
            {
                await content.UpdateUser(user);
            }

            // Recomputed so the check below sees the current video state.
            UpdateValidationState();

            // ValidationMessage is empty only when a merchandise video exists; a user that has
            // not loaded yet can't be updated.
            if (hasLogoChanged && ValidationMessage == "" && user != null)
            {
                user.User.EnableMerchandiseScreen = true;
                await content.UpdateUser(user);
                content.SetMerchandiseLogo();
                hasLogoChanged = false;
            }
        }

        private static async Task<string> GetIcon(string s)
        {
            string uriString = s;
            if (!uriString.Contains("://"))
            {
                uriString = "http://" + uriString;
            }

            try
            {
                Uri uri = new Uri(uriString);
                HttpResponseMessage result = await http.GetAsync("allicons.json?url=" + uri.Host);
                if (result.IsSuccessStatusCode)
                {
                    JObject resultObject = JObject.Parse(await result.Content.ReadAsStringAsync());

                    if (resultObject["icons"] is Newtonsoft.Json.Linq.JArray icons && icons.Any())
                    {
                        // Widths 16, 180 and 32 sort as 180, 32, 16, so the 180 icon is chosen; a
                        // missing width converts to 0, and a non-numeric one throws into the catch
                        // below.
                        Newtonsoft.Json.Linq.JToken biggest = (from i in icons orderby Convert.ToInt32(i["width"], CultureInfo.InvariantCulture) descending select i).First();
                        return biggest["url"].ToString();
                    }
                }

                HttpResponseMessage result2 = await http.GetAsync($"http://{uri.Host}/favicon.ico");
                if (result2.IsSuccessStatusCode)
                {
                    return $"http://{uri.Host}/favicon.ico";
                }
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/EditIcon.png");
            }
            catch
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/EditIcon.png");
            }
        }

        /// <summary>
        /// Validity depends only on the merchandise video; logo, links and ConditionsAgreed play no
        /// part. The same flag is published on MerchandiseSettingsValidationEvent.
        /// </summary>
        private void UpdateValidationState()
        {
            if (HasMerchVideo)
            {
                ValidationMessage = string.Empty;
            }
            else
            {
                ValidationMessage = "Please record a call to action to continue";
            }
            RaisePropertyChanged(() => ValidationMessage);

            events.GetEvent<MerchandiseSettingsValidationEvent>().Publish(HasMerchVideo);
        }
    }
}
