/*
 * Runs the merchandise setup screen, where the user picks a logo, moves and sizes it on a shirt
 * preview, records a call-to-action video and agrees to the conditions. Each change to the logo,
 * the video flag or the agreement runs UpdateValidationState, which rebuilds ValidationMessage and
 * publishes whether all three requirements are met. OnConfirmClicked runs from the confirm command
 * and again whenever the screen is deactivated. It copies the resized logo into the content
 * service's logo path, saves the link and shirt layout, and pushes the merchandise logo when
 * something changed. The user and any stored logo load in the background after construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.System;
using Microsoft.Win32;
using Serilog;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;

namespace DrameDor.Views
{
  public class MerchandiseViewModel : ViewModelBase
  {
    private readonly ISynchronisationService sync;
    private readonly IContentService content;
    private readonly IEventAggregator events;
    private readonly IConfigService config;
    private readonly IDispatcherWrapper dispatcher;
    private readonly ILogger logger;
    private string merchLink;
    private string savedDirectory;
    private string logoPath;
    /// <summary>
    /// Path of the resized, letterboxed copy of the chosen logo. Later picks reuse it, so one temp
    /// file is overwritten, and OnConfirmClicked copies it over the logo path whenever it is set.
    /// </summary>
    private string tempPath;

    private UserUIWrapper user;
    private BitmapImage logoImage;
    private bool enableAll;
    /// <summary>
    /// Static, so it is shared by every instance. Logo, scale or position changes set it, and it is
    /// cleared only after OnConfirmClicked pushes the merchandise logo.
    /// </summary>
    private static bool hasTShirtChanged = false;
    private bool conditionsAgreed;
    private bool isSavingVideo;
    private bool hasMerchVideo;

    public ICommand ConfirmCommand { get; set; }
    public ICommand EmailClickCommand { get; set; }
    public ICommand BackCommand { get; set; }
    public ICommand UploadImageCommand { get; set; }
    public ICommand SaveVideoCommand { get; set; }
    public ICommand ShirtLogoPositionCommand { get; set; }
    public ICommand ShirtLogoScaleCommand { get; set; }
    public ICommand ViewStoreCommand { get; set; }
    public ICommand HideStartPanelCommand { get; set; }

    public bool HasLogo { get; set; }

    public bool CanSaveVideo { get; private set; }

    public BitmapImage ShirtImage { get; }

    public Thickness ShirtLogoPosition { get; set; }

    public int ShirtLogoScale { get; set; }

    public Visual TShirtRenderVisual { get; set; }

    public bool IsTutorialMode { get; set; }

    public bool IsStartPopupShowing { get; private set; }

    public string ValidationMessage { get; private set; }

    public MerchandiseViewModel(ISynchronisationService synchronisationService, IContentService contentService, IEventAggregator eventAggregator, IConfigService configService, IDispatcherWrapper dispatcher, ILogger logger)
    {
      // Confirm is enabled under the same three conditions that UpdateValidationState publishes.
      ConfirmCommand = new SimpleCommand(OnConfirmClicked, () => HasMerchVideo && HasLogo && ConditionsAgreed);
      BackCommand = new SimpleCommand(OnBackClicked);
      UploadImageCommand = new SimpleCommand(OnUploadImageClicked);
      // Disabled while a save runs, and re-enabled when OnUploadFinished sees a merchandise chunk
      // finish uploading.
      SaveVideoCommand = new SimpleCommand(OnSaveVideoClicked, () => !IsSavingVideo);
      ShirtLogoPositionCommand = new SimpleCommand(OnShirtPositionChanged);
      ShirtLogoScaleCommand = new SimpleCommand(OnShirtScaleChanged);
      ViewStoreCommand = new SimpleCommand(ViewStore);
      HideStartPanelCommand = new SimpleCommand(HideStartPanel);
      EmailClickCommand = new SimpleCommand(SendEmail);

      sync = synchronisationService;
      content = contentService;
      events = eventAggregator;
      this.config = configService;
      this.dispatcher = dispatcher;
      this.logger = logger;
      // The user loads in the background, so code that reads the user field must handle it still
      // being null.
      content.GetUser().ContinueWith(t => SetUser(t.Result));
      events.GetEvent<CanSaveVideoBioEvent>().Subscribe(OnNewVideoRecorded);
      var shirtPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/shirt.png");

      ShirtImage = ImageUtils.CreateNonLockingBitmap(shirtPath);
      // Only the top margin is stored. With no saved values, the position and the scale both start
      // at 0.
      ShirtLogoPosition = new Thickness(0, config.Get<double>(ConfigKeys.ShirtLogoPosition, 0d), 0, 0);
      ShirtLogoScale = config.Get<int>(ConfigKeys.ShirtLogoSize, 0);

      // A locally stored logo is shown straight away. If opening it fails, the error is logged and
      // SetUser later downloads the logo or falls back to the bundled one.
      if (File.Exists(content.GetLogoPath()))
      {
        try
        {
          logoImage = ImageUtils.CreateNonLockingBitmap(content.GetLogoPath());
        }
        catch (Exception e)
        {
          logger.Error(e, "Error opening logo file");
        }
      }
    }

    protected override void OnActivate(UseCasePart part)
    {
      // Subscribed on every activation so that merchandise uploads can end the saving state.
      events.GetEvent<ChunkUploadingFinishedEvent>().Subscribe(OnUploadFinished);
      IsTutorialMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.MerchandiseSetupTutorial;
      // In the tutorial use case, the start popup stays visible until HideStartPanel runs.
      IsStartPopupShowing = IsTutorialMode;
      ConditionsAgreed = config.Get<bool>(ConfigKeys.ConditionsAgreed, false);
      base.OnActivate(part);
      // Setting HasMerchVideo from the lookup result also reruns validation.
      content.GetMerchandiseVideo(false).ContinueWith(t => { HasMerchVideo = t.Result != null; });
    }

    protected override void OnDeactivate(UseCasePart part)
    {
      base.OnDeactivate(part);
      // Leaving the screen saves the settings just as Confirm does, and the empty continuation
      // discards the outcome.
      OnConfirmClicked().ContinueWith(t => { });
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

    public string MerchLink
    {
      get => merchLink;
      set
      {
        this.merchLink = value;

        RaisePropertyChanged(() => MerchLink);
      }
    }

    public string LogoPath
    {
      get => logoPath;
      set
      {
        logoPath = value;

        RaisePropertyChanged("LogoPath");
        // A blank or missing path clears the logo, which also clears HasLogo and reruns
        // validation.
        if (string.IsNullOrWhiteSpace(value))
        {
          LogoImage = null;
        }
        else
        {
          if (!File.Exists(value))
          {
            LogoImage = null;
            return;
          }

          try
          {
            var resizedPath = tempPath;
            if (string.IsNullOrWhiteSpace(resizedPath))
            {
              resizedPath = Path.GetTempFileName();
            }

            // The chosen file is resized and letterboxed into a 2048 by 2048 image at the temp
            // path. A new logo marks the shirt as changed and resets the agreement, so the user
            // must agree again. A NotSupportedException leaves the previous logo and flags as they
            // were.
            LogoImage = ImageUtils.CreateResizedLetterBoxedImage(logoPath, resizedPath, 2048, 2048, 2048, 0, 0);
            tempPath = resizedPath;
            hasTShirtChanged = true;
            ConditionsAgreed = false;
          }
          catch (NotSupportedException)
          {
            // ignored
          }
        }
      }
    }

    public bool ConditionsAgreed
    {
      get => conditionsAgreed;
      set
      {
        conditionsAgreed = value;
        RaisePropertyChanged(() => ConditionsAgreed);
        UpdateValidationState();
        // Persisted so that OnActivate can restore the agreement on the next visit.
        config.Set(ConfigKeys.ConditionsAgreed, ConditionsAgreed);
      }
    }

    public BitmapImage LogoImage
    {
      get => logoImage;
      set
      {
        logoImage = value;
        // HasLogo is a plain auto-property, so its change is raised by hand here.
        HasLogo = value != null;
        UpdateValidationState();
        RaisePropertyChanged(() => HasLogo);
        RaisePropertyChanged(() => LogoImage);
      }
    }

    public bool EnableAll
    {
      get => enableAll;
      set
      {
        enableAll = value;
        RaisePropertyChanged(() => EnableAll);
      }
    }

    public bool IsSavingVideo
    {
      get => isSavingVideo;
      private set
      {
        isSavingVideo = value;
        RaisePropertyChanged(() => IsSavingVideo);
      }
    }

    private async Task SendEmail()
    {
      var success = await Launcher.LaunchUriAsync(new Uri("mailto:contact@company.example"));
    }

    private void HideStartPanel()
    {
      IsStartPopupShowing = false;
      RaisePropertyChanged(() => IsStartPopupShowing);
    }

    private void OnUploadFinished(LocalChunk chunk)
    {
      // Only chunks of the merchandise type end the saving state.
      if (chunk.Chunk.ChunkType == (int)ChunkTypeEnum.Merchandise)
        IsSavingVideo = false;
    }

    private void ViewStore()
    {
      // Needs user to be set; does nothing until SetUser completes.
      if (user == null)
        return;
      // The address is the configured website base followed by "store/" and the user id.
      var address = config.Get<string>(ConfigKeys.Website, null) + "store/" + user.User.UserId;
      ProcessStartInfo sInfo = new ProcessStartInfo(address) { UseShellExecute = true };
      Process.Start(sInfo);
    }

    private async Task SetUser(UserUIWrapper user)
    {
      this.user = user;
      MerchLink = user.User.MerchandiseLink1;
      EnableAll = user.User.EnableMerchandiseScreen;

      // The logo is resolved in order: keep one already loaded, otherwise download it if there is
      // no local file and load it. If there is still none, the bundled high-res image goes through
      // LogoPath, which makes a temp copy that a later confirm uploads.
      if (LogoImage == null)
      {
        if (!File.Exists(content.GetLogoPath()))
          await content.DownloadLogo();

        if (File.Exists(content.GetLogoPath()))
        {
          LogoImage = ImageUtils.CreateNonLockingBitmap(content.GetLogoPath());
        }

        if (LogoImage == null)
          LogoPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/logo-highres.png");
      }
    }

    private void OnShirtScaleChanged(object arg)
    {
      if (arg is string s)
      {
        // The scale moves in steps of 5 within 0 to 85. For example, 80 plus gives 85, and plus
        // again stays at 85.
        ShirtLogoScale = Math.Clamp(ShirtLogoScale + (s == "plus" ? 5 : -5), 0, 85);
        RaisePropertyChanged(() => ShirtLogoScale);
        // A smaller logo allows it to sit lower. At scale 85 the offset is 0 and the top is
        // clamped to 35–60. At scale 0 the offset is 100, giving 35–160.
        var scaleOffset = (85 - ShirtLogoScale) / 85f * 100f;
        ShirtLogoPosition = new Thickness(0, Math.Clamp(ShirtLogoPosition.Top, 35, 60 + scaleOffset), 0, 0);
        RaisePropertyChanged(() => ShirtLogoPosition);

        hasTShirtChanged = true;
      }
    }

    private void OnShirtPositionChanged(object arg)
    {
      if (arg is string s)
      {
        // Here the offset is the raw difference. For example, scale 45 gives 40, so the top stays
        // within 35–100 and moves 5 per press.
        float scaleOffset = 85 - ShirtLogoScale;

        ShirtLogoPosition = new Thickness(0, Math.Clamp(ShirtLogoPosition.Top + (s == "up" ? -5 : 5), 35, 60 + scaleOffset), 0, 0);

        RaisePropertyChanged(() => ShirtLogoPosition);

        hasTShirtChanged = true;
      }
    }

    private (float yValue, float Scale) GetSpodValues()
    {
      // Converts the UI values to another unit. Scale 85 gives 13.7, top 35 gives y 0, and top 145
      // gives y 17.7.
      float scale = ShirtLogoScale / 85f * 13.7f;
      float yValue = (float)Math.Abs(ShirtLogoPosition.Top - 35) / 110 * 17.7f;

      return (yValue, scale);
    }

    private void OnNewVideoRecorded(bool b)
    {
      CanSaveVideo = b;
      RaisePropertyChanged(() => CanSaveVideo);
    }

    private void OnSaveVideoClicked()
    {
      IsSavingVideo = true;
      events.GetEvent<DoSaveVideoBioEvent>().Publish(null);
      // The video is counted as present as soon as the save is requested, without waiting for the
      // upload.
      HasMerchVideo = true;
      UpdateValidationState();
    }

    private async Task OnConfirmClicked()
    {
      (float YValue, float Scale) = GetSpodValues();

      // An IOException while copying or uploading is logged, and the rest of the confirm still
      // runs.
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

      // The user fields and the shirt layout are saved only once the user has loaded. Confirming
      // always turns the merchandise screen on.
      if (user != null)
      {
        user.User.MerchandiseLink1 = MerchLink;
        user.User.EnableMerchandiseScreen = true;

        await content.UpdateUser(user);

        config.Set(ConfigKeys.ShirtLogoPosition, ShirtLogoPosition.Top);
        config.Set(ConfigKeys.ShirtLogoSize, ShirtLogoScale);
      }

      UpdateValidationState();

      // The shirt logo is pushed only when something changed and the message is empty, which means
      // the logo, the video and the agreement are all present.
      if (hasTShirtChanged && ValidationMessage == "")
      {
        content.SetMerchandiseLogo();
        hasTShirtChanged = false;
      }

      events.GetEvent<DisableMainButtonsEvent>().Publish(false);
    }

    private void OnBackClicked()
    {
      // Back returns to the Playback use case for the currently selected project.
      Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId(), NetworkBufferService.Priority.Normal));
    }

    private void OnUploadImageClicked()
    {
      // Runs through the dispatcher so the dialog opens on the UI thread. It starts in the last
      // folder used, or in Pictures the first time.
      dispatcher.Invoke(() =>
      {
        var fileDialog = new OpenFileDialog
        {
          InitialDirectory = string.IsNullOrWhiteSpace(savedDirectory) ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : savedDirectory
        };

        if (fileDialog.ShowDialog() == true)
        {
          LogoPath = fileDialog.FileName;
          savedDirectory = Path.GetDirectoryName(fileDialog.FileName);
        }
      });
    }

    private string GetTShirtImage()
    {
      return content.GetLogoPath();
    }

    private void UpdateValidationState()
    {
      // With both video and logo missing, the message reads "Please record a call to action and
      // upload a logo to continue". With only the logo missing, it reads "Please upload a logo to
      // continue".
      if (HasLogo && HasMerchVideo)
        ValidationMessage = conditionsAgreed ? "" : "Please agree to the conditions to continue";
      else
        ValidationMessage =
          "Please " +
          (HasMerchVideo ? "" : "record a call to action ") +
          (!HasMerchVideo && !HasLogo ? "and " : "") +
          (HasLogo ? "" : "upload a logo") + " to continue";

      RaisePropertyChanged(() => ValidationMessage);
      // Listeners receive the combined readiness flag after every validation pass.
      events.GetEvent<MerchandiseSettingsValidationEvent>().Publish(HasLogo && HasMerchVideo && ConditionsAgreed);
    }
  }
}
