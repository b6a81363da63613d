/*
 * Settings page that reads the standby screen configuration through the shared
 * App.StandbyScreenApi, builds pickers and toggles from it, and writes each user change straight
 * back through SetStandbyScreenSettings or the provider setters. On each arrival OnNavigatedTo
 * runs steps in order: the service update check (which can end in a reboot prompt and hidden
 * controls), creating or reusing the API, reading the settings, setting up the controls once per
 * page instance, and refilling the pinboard list unless the arrival is a Back navigation.
 * _standbyScreenSettings is the one shared copy that every change handler edits and resends, so
 * each write also carries the latest values set by the other handlers. Internal content apps all
 * share this app's GUID and are told apart by an integer id kept in the list item's Tag and in the
 * registry. When the page is left by Back, OnNavigatingFrom compares control states with the
 * loaded values and reports the differences as analytics events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ElneVo;
using StandbySettings.L10n.Resx;
using StandbySettings.Util;
using Nokia.StandbySettings.Controls;
using Nokia.StandbySettings.Model;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Info;
using StandBySettingsRegistryWrapper;
using MarketplaceUpdate;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Xna.Framework.GamerServices;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Nokia.StandbySettings.Pages
{
  public partial class MainPage : PhoneApplicationPage
  {
    // constants
    private static readonly Color COLOR_NIGHT_MODE_RED = Color.FromArgb(255, 255, 0, 0);
    /// <summary>
    /// Fully opaque pure red, green and blue. InitializeNightMode matches the stored custom colour
    /// against these three constants to pick the initial night mode item, and
    /// NightModePicker_SelectionChanged writes one of them back when a colour item is chosen.
    /// </summary>
    private static readonly Color COLOR_NIGHT_MODE_GREEN = Color.FromArgb(255, 0, 255, 0);
    private static readonly Color COLOR_NIGHT_MODE_BLUE = Color.FromArgb(255, 0, 0, 255);

    /// <summary>
    /// Passed with this app's GUID to the StandbyScreen constructor when OnNavigatedTo finds no
    /// shared API object yet.
    /// </summary>
    private const string API_AUTHENTICATION_TOKEN = "<API_AUTHENTICATION_TOKEN>";
    /// <summary>
    /// Lowest OS build number for which IsGDR3 returns true; IsGDR3 gates both the one-time service
    /// update check and the pinboard controls.
    /// </summary>
    private const int GDR3_MINIMUM_AK_VERSION = 10491;
    /// <summary>
    /// Lowest value from GetAPIVersion at which InitializePinboards shows the pinboard panel; for
    /// example a reported 2029 keeps the panel hidden, while 2030 or higher shows it.
    /// </summary>
    private const uint PINBOARD_MINIMUM_API_VERSION = 2030;
    // member variables
    private StandbyScreenSettings _standbyScreenSettings = new StandbyScreenSettings();
    /// <summary>
    /// Id and name pairs of internal content apps, refilled from the registry by AddInternalApps;
    /// InitializePinboards checks its count before looking up the active internal app id.
    /// </summary>
    private List<KeyValuePair<int, string>> _internalGlanceApps= new List<KeyValuePair<int, string>>();

    /// <summary>
    /// Pinboard item selected when the list was last filled. OnNavigatingFrom compares the current
    /// selection with it by reference to decide whether to report a pinboard change.
    /// </summary>
    private ContentProviderInfo _initialPinboardProvider = null;
    /// <summary>
    /// Always-on-in-charger value as loaded, kept so OnNavigatingFrom can tell whether the user
    /// changed it.
    /// </summary>
    private bool _initialAlwaysOnChargingMode = false;
    /// <summary>
    /// Set after the first full control setup, so later arrivals at the same page instance, such as
    /// a Back navigation, skip rebuilding the pickers.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Ends up true only when the API object exists and the settings read returned Ok;
    /// OnNavigatedTo uses it to choose between setting up and hiding the controls.
    /// </summary>
    private bool _initSucceeded = false;

    /// <summary>
    /// Makes HandleServiceMarketplaceUpdates run its update check at most once per page instance,
    /// even when the page is navigated to again.
    /// </summary>
    private bool _updatesChecked = false;


    /// <summary>
    /// Wires labels, picker handlers and time controls, stores this app's GUID in the registry and
    /// shrinks fonts on a 1080x1920 screen. The settings are read later in OnNavigatedTo, so no
    /// control value is set here.
    /// </summary>
    public MainPage()
    {
      InitializeComponent();

      // init intro and pinboard texts
      IntroText.Text = AppResources.NwwpDisplaytouchsettingsStandbyScreenIntroText;
      OpenAppButton.Content = AppResources.NwwpDisplaytouchsettingsPinboardButtonText;
      PinboardInfoLabel.Text = AppResources.NwwpDisplaytouchsettingsPinboardInfoText;

      // init custom mode selection control
      NightModeSelector.HeaderText = AppResources.NwwpDisplaytouchsettingsNightModeText;
      // One handler serves every night mode item; it maps the item's value to a night mode and a
      // colour.
      NightModeSelector.SelectionChanged += new CustomMultiValueControl.SelectionChangedDelegate(NightModePicker_SelectionChanged);

      // light theme fill fix
      global::StandbySettings.Util.ListPickerFixer.RectifyListPickerScrollViewerBehavior(NightModeSelector.MultiValue);
      
      // light theme fill fix for pinboard and glance pickers
      global::StandbySettings.Util.ListPickerFixer.RectifyListPickerScrollViewerBehavior(PinboardContentList);
      global::StandbySettings.Util.ListPickerFixer.RectifyListPickerScrollViewerBehavior(StandbyScreenModeList.MultiValue);
      
      // save current SBS app's GUID in registry so that BT app can check it
      if (!SBSRegistryWrapper.SaveGlanceSettingsAppGUID(StandbyScreen.GetCurrentApplicationGuid().ToString()))
      {
        // A failure to store the GUID is only logged and construction goes on.
        Logging.LogError("MainPage.MainPage(): failed to save Glance settings app GUID");
      }

      // init standby screen modes
      StandbyScreenModeList.HeaderText = AppResources.NwwpDisplaytouchsettingsStandbyScreenText;
      // Mode changes go to GlanceModePicker_SelectionChanged, which persists them at once and
      // updates panel visibility.
      StandbyScreenModeList.SelectionChanged += new CustomMultiValueControl.SelectionChangedDelegate(GlanceModePicker_SelectionChanged);

      // init buttons 
      TimePickerPage.DoneButtonText = AppResources.NwwpDisplaytouchsettingsDoneButtonIconText;
      // These labels are set once on the shared time picker page and are used by both time
      // controls.
      TimePickerPage.CancelButtonText = AppResources.NwwpDisplaytouchsettingsCancelButtonIconText;

      // init start time
      StartTime.HeaderText = AppResources.NwwpDisplaytouchsettingsStartTimeText;
      // The Tag tells NightModeTime_ValueChanged which pair of settings fields this control edits;
      // EndTime gets DarkModeEnd in the same way below.
      StartTime.Tag = TimeType.DarkModeStart;
      // The picker page title is set when the control gets focus, so the title names start or end
      // time depending on which control opened the picker.
      StartTime.GotFocus += (o, e) => { TimePickerPage.PageTitle = AppResources.NwwpDisplaytouchsettingsSelectStartTimeHeaderText; };
      StartTime.ValueChanged += new CustomTimeValueControl.TimeValueChangedDelegate(NightModeTime_ValueChanged);
      // The time text follows the root frame's flow direction, matching the rest of the app in
      // right-to-left languages.
      StartTime.TimeValue.FlowDirection = App.RootFrame.FlowDirection;

      // init end time
      EndTime.HeaderText = AppResources.NwwpDisplaytouchsettingsEndTimeText;
      EndTime.Tag = TimeType.DarkModeEnd;
      EndTime.GotFocus += (o, e) => { TimePickerPage.PageTitle = AppResources.NwwpDisplaytouchsettingsSelectEndTimeHeaderText; };
      EndTime.ValueChanged += new CustomTimeValueControl.TimeValueChangedDelegate(NightModeTime_ValueChanged);
      EndTime.TimeValue.FlowDirection = App.RootFrame.FlowDirection;

      // resize fonts for high res screen
      object value;
      const string physicalScreenResolutionKey = "PhysicalScreenResolution";
      // TryGetValue returns false when the property is missing, and then no resize happens; any
      // other resolution, for example 720x1280, also keeps the default fonts.
      bool retCode = DeviceExtendedProperties.TryGetValue(physicalScreenResolutionKey, out value);
      if (retCode && (Size)value == new Size(1080, 1920))
      {
        ResizeFonts();
      }
    }

    /// <summary>
    /// Saves the current mode under the GlanceActiveMode key in isolated storage unless the mode is
    /// Off, so the stored value holds the last mode other than Off.
    /// </summary>
    private void StoreGlanceActiveMode()
    {
        if (_standbyScreenSettings.Mode != StandbyScreenMode.Off)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // Remove comes first because Add throws when the key already exists; Remove on a
            // missing key just returns false.
            settings.Remove("GlanceActiveMode");
            settings.Add("GlanceActiveMode", _standbyScreenSettings.Mode);
            // Save writes the change to storage now rather than when the app closes.
            settings.Save();
        }
    }

    /// <summary>
    /// Collapses the scroll viewer that holds the setting controls. OnNavigatedTo calls it when a
    /// reboot is pending, when the API cannot be created or when the settings read fails.
    /// </summary>
    private void DisableControls()
    {
      Logging.LogInfo("MainPage.DisableControls(): disabling setting controls.");

      // hide setting controls
      GlanceScrollViewer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Scales the intro and pinboard info text to 80 percent, so a font size of 20 becomes 16, and
    /// swaps the toggle and picker templates for the HD variants from the page resources. Called
    /// only from the constructor, for 1080x1920 screens.
    /// </summary>
    private void ResizeFonts()
    {
      // intro text
      IntroText.FontSize *= 0.8d;

      // info labels
      PinboardInfoLabel.FontSize *= 0.8d;

      // toggle switch
      AlwaysOnCharging.HeaderTemplate = (DataTemplate)Resources["ToogleSwitchHeaderTemplateHD"];
      AlwaysOnCharging.ContentTemplate = (DataTemplate)Resources["ToogleSwitchContentTemplateHD"];

      // list picker
      PinboardContentList.HeaderTemplate = (DataTemplate)Resources["TextBlockTemplateHD"];
    }

    /// <summary>
    /// Static flag used by both dialog loops: each loop sets it true before showing a message box,
    /// and OnNavigatingFrom resets it to false. If it is false when the await returns, the loop
    /// shows the same dialog again.
    /// </summary>
    private static bool _showingDialog = false;

    /// <summary>
    /// Asks the device toolkit whether a reboot is pending and, if one is, shows a restart dialog.
    /// Pressing the first button reboots and navigates to RebootPage. Returns true whenever a
    /// pending reboot was reported, whichever button was pressed, and false when none is pending or
    /// the toolkit throws before that point.
    /// </summary>
    async private System.Threading.Tasks.Task<bool> ShowRebootPrompt()
    {
      bool rebootResult = false;

      try
      {
        using (Nokia.DeviceToolkit.WinPRT.DeviceToolkitClient rebootClient = new Nokia.DeviceToolkit.WinPRT.DeviceToolkitClient())
        {
          uint rebootPending;
          uint ret;
          // The call gives success through its return code and the pending state through
          // rebootPending; only ERROR_SUCCESS together with a value of 1 counts as pending.
          ret = rebootClient.RebootPending(out rebootPending);

          if ((ret == Nokia.DeviceToolkit.WinPRT.Win32Provider.ERROR_SUCCESS) && (rebootPending == 1))
          {
            // Set before the dialog, so the caller hides the controls even when the user picks the
            // later button.
            rebootResult = true;
            int? pressedButton;
            // Repeats while _showingDialog is false after the dialog returns, which happens when
            // OnNavigatingFrom ran while the dialog was open.
            do
            {
              _showingDialog = true;
              pressedButton =
                  await MessageBoxExtensions.ShowMessageBoxAsync(AppResources.NwwpDisplaytouchsettingsRestartTitle,
                                                                 AppResources.NwwpDisplaytouchsettingsRestartInfo,
                                                                 new string[]
                                                                     {
                                                                         AppResources.
                                                                             NwwpDisplaytouchsettingsRestartButton,
                                                                         AppResources.
                                                                             NwwpDisplaytouchsettingsLaterButton
                                                                     },
                                                                 MessageBoxIcon.Alert);
            }
            while (!_showingDialog);

            // Index 0 is the restart button, the first entry in the button array; the later button
            // leaves the device running.
            if (pressedButton == 0)
            {
              // clicked ok
              rebootClient.SystemReboot();
              // Runs after SystemReboot returns and moves the app to RebootPage.
              NavigationService.Navigate(new Uri("/Pages/RebootPage.xaml", UriKind.Relative));
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception, including a failure to construct the toolkit client, is logged, and the
        // method returns whatever rebootResult held at that point.
        Logging.LogError("MainPage.ShowRebootPrompt(): failed to instantiate device toolkit", ex);
      }

      return rebootResult;
    }

    /// <summary>
    /// Shows the update failure message with a single close button. As an async void method its
    /// callers go on without waiting; it uses the same _showingDialog loop as ShowRebootPrompt.
    /// </summary>
    async private void ShowServiceUpdateFailedDialog()
    {
      do
      {
        _showingDialog = true;
        await MessageBoxExtensions.ShowMessageBoxAsync(
          AppResources.NwwpDisplaytouchsettingsServiceInstallFailedTitle,
          AppResources.NwwpDisplaytouchsettingsServiceInstallFailedText,
          new [] {AppResources.NwwpDisplaytouchsettingsCloseButton},
          MessageBoxIcon.Error);
      }
      while (!_showingDialog);
    }

    /// <summary>
    /// Outcome of HandleServiceMarketplaceUpdates: whether a service update was installed, and
    /// whether the reboot prompt then found a reboot pending.
    /// </summary>
    private struct MarketplaceUpdateResult
    {
      public bool Updated { get; set; }
      public bool WillReboot { get; set; }
    }

    /// <summary>
    /// Runs ServiceUpdater.ProcessServiceUpdates only when IsGDR3 is true and only on the first
    /// call per page instance; when an update is reported, ShowRebootPrompt decides WillReboot. A
    /// thrown update error is logged and starts the failure dialog without awaiting it, leaving
    /// both flags false.
    /// </summary>
    async private System.Threading.Tasks.Task<MarketplaceUpdateResult> HandleServiceMarketplaceUpdates()
    {
      MarketplaceUpdateResult result = new MarketplaceUpdateResult();
      result.Updated = false;
      result.WillReboot = false;

      if (IsGDR3() && !_updatesChecked)
      {
        // Set before the attempt, so a failed update is not retried on later arrivals at this page
        // instance.
        _updatesChecked = true;
        try
        {
          result.Updated = ServiceUpdater.ProcessServiceUpdates();
        }
        catch (Exception ex)
        {
          //log event and show dialog
          Logging.LogError("MainPage.HandleServiceMarketplaceUpdates(): Failed to process Glance feature updates", ex);
          ShowServiceUpdateFailedDialog();
        }

        // With no update installed no reboot prompt is shown, so a reboot pending for another
        // reason does not hide the controls here.
        if (result.Updated)
        {
          Logging.LogInfo("MainPage.HandleServiceMarketplaceUpdates(): Glance feature updated.");

          //notify reboot needed
          result.WillReboot = await ShowRebootPrompt();
        }
      }

      return result;
    }

    /// <summary>
    /// Runs on every arrival at the page: update check, API creation, settings read, one-time
    /// control setup, then the pinboard refresh unless the arrival is Back. It is async void, so
    /// navigation completes before the awaited update check finishes.
    /// </summary>
    protected async override void OnNavigatedTo(NavigationEventArgs e)
    {
      Logging.LogInfo("MainPage.OnNavigatedTo().");

      // Analytics
      AppAnalytics.Instance.CurrentScreen = "MainPage";

      // Feature updates are handled before the API is created. If a reboot is pending, the page
      // stops here, hides the setting controls and loads no settings.
      var updateResult = await HandleServiceMarketplaceUpdates();
      if (updateResult.WillReboot)
      {
        DisableControls();
        return;
      }

      // App.StandbyScreenApi is shared across the app and is created only once; a page that finds
      // it created uses it.
      if (App.StandbyScreenApi == null)
      {
        try
        {
          // Creation can throw a version-incompatible or a not-available exception; each is logged
          // separately, and any throw leaves App.StandbyScreenApi null.
          App.StandbyScreenApi = new StandbyScreen(StandbyScreen.GetCurrentApplicationGuid(), API_AUTHENTICATION_TOKEN);
          _initSucceeded = true;

          Logging.LogInfo("MainPage.OnNavigatedTo(): Glance API initialization succeeded");
        }
        catch (StandbyScreenIncompatibleVersionException siv)
        {
          Logging.LogError("MainPage.OnNavigatedTo(): Glance version incompatible", siv);
        }
        catch (StandbyScreenNotAvailableException sna)
        {
          Logging.LogError("MainPage.OnNavigatedTo(): Glance not available", sna);
        }
        catch (Exception ex)
        {
          Logging.LogError("MainPage.OnNavigatedTo(): Glance API initialization failed", ex);
        }
      }
      // Recomputed from the shared object, so a page that reuses an API created earlier also
      // counts as initialized; for example a second page instance finds App.StandbyScreenApi set
      // and makes no constructor call.
      _initSucceeded = App.StandbyScreenApi != null;

      // Check API initialization
      if (!_initSucceeded)
      {
        Logging.LogError("MainPage.OnNavigatedTo(): Glance API initialization failed, hiding controls");
        DisableControls();
        return;
      }

      // get current StandbyScreenSettings
      StandbyScreenReturnCode ret = StandbyScreenReturnCode.Ok;
      try
      {
        // Replaces the page's settings object with the one returned by the API; the change
        // handlers edit and resend this copy from then on.
        ret = App.StandbyScreenApi.GetStandbyScreenSettings(out _standbyScreenSettings);
      }
      catch (Exception ex)
      {
        // A thrown read becomes GeneralFailure, so the check below hides the controls in the same
        // way as a failing return code.
        ret = StandbyScreenReturnCode.GeneralFailure;
        _initSucceeded = false;
        Logging.LogError("MainPage.OnNavigatedTo(): retrieving Glance settings failed", ex);
      }

      // A failed read hides the controls and skips initialization.
      if (ret != StandbyScreenReturnCode.Ok)
      {
        _initSucceeded = false;
        Logging.LogError("MainPage.OnNavigatedTo(): retrieving Glance settings failed, disabling controls. Return code:" + ret.ToString());
        DisableControls();
      }

      // Both the catch and the return-code check clear _initSucceeded, so this branch runs only
      // when the settings read returned Ok.
      if (_initSucceeded == true)
      {
        // Refreshes the stored active mode on every successful arrival, not only after a change in
        // the mode picker.
        StoreGlanceActiveMode();

        if (!_isInitialized)
        {
          // standby/pinboard settings can be modified from notifications, so they are initialized every time the app launches (it is impossible to know if the app was opened from toast or normally)
          Logging.LogInfo("MainPage.OnNavigatedTo(): starting control initialization.");

          // Order matters: the night mode items must exist before InitializeNightMode indexes
          // Items[0] and Items[1], and the mode items must exist before InitializeStandby selects
          // the stored mode. InitializeAlwaysOnCharging runs after InitializeStandby, so its
          // visibility choice for the charging panel is the one that stays.
          InitializeNightModeControl();

          InitializeGlanceMode();

          InitializeStandby();

          InitializeAlwaysOnCharging();

          InitializeNightMode();

          _isInitialized = true;
        }

        // re-initialize pinboards if navigation is through NavigationMode.New or NavigationMode.Refresh
        // pinboards can also be modified from toast notifications, but updating UI when pinboards page is opened from a toast navigationmode is weird, so only initialize pinboards for new or refresh navigation modes
        if (e.NavigationMode != NavigationMode.Back)
        {
          // Clears and refills the list asynchronously; on Back the list and its selection are
          // kept as they were.
          InitializePinboards();
        }
      }

    }

    /// <summary>
    /// Resets the dialog flag on every departure and, only when leaving by Back, collects key_value
    /// analytics strings for settings that differ from their loaded values and reports them in one
    /// call.
    /// </summary>
    protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
      Logging.LogInfo("MainPage.OnNavigatingFrom().");
      // Makes a dialog loop that is still waiting show its message again once the await returns.
      _showingDialog = false;
      if (e.NavigationMode == NavigationMode.Back)
      {
        Logging.LogInfo("MainPage.OnNavigatingFrom(): logging analytics events.");

        List<string> analyticsEvents = new List<string>();

        // standby screen settings
        StandbyScreenModeList.GetChanges("{0}_{1}", analyticsEvents);

        // dark mode control
        NightModeSelector.GetChanges("{0}_{1}", analyticsEvents);

        // dark mode time
        StartTime.GetChanges("{0}_{1}", analyticsEvents);
        // Each custom control appends its own entries in the given format to the shared list, so
        // all events are posted together.
        EndTime.GetChanges("{0}_{1}", analyticsEvents);

        // always on charging
        if (AlwaysOnCharging.IsChecked != _initialAlwaysOnChargingMode)
        {
          String onOff;
          // Encoded as 1 for on and 0 for off, so switching the toggle on adds an event such as
          // AlwaysOnChargingMode_1.
          if (AlwaysOnCharging.IsChecked.Value == true)
          {
            onOff = "1";
          }
          else
          {
            onOff = "0";
          }

          analyticsEvents.Add(String.Format("{0}_{1}", AppAnalytics.AnalyticsKey.AlwaysOnChargingMode, onOff));
        }

        // pinboards
        var selection = PinboardContentList.SelectedItem as ContentProviderInfo;
        // Reference comparison against the item chosen at load; a null selection, as before the
        // worker has filled the list, reports nothing.
        if (selection != null && _initialPinboardProvider != selection)
        {
          // Internal apps share this app's GUID, so they are reported by their integer Tag; other
          // providers are reported by their GUID string.
          if (selection.Guid == StandbyScreen.GetCurrentApplicationGuid())
          {
            analyticsEvents.Add(String.Format("{0}_{1}", AppAnalytics.AnalyticsKey.PinboardContentProvider, (int) selection.Tag));
          }
          else
          {
            analyticsEvents.Add(String.Format("{0}_{1}", AppAnalytics.AnalyticsKey.PinboardContentProvider, selection.Guid.ToString()));
          }
        }

        // post all events 
        if (analyticsEvents.Count > 0)
        {
          // Posted only when at least one setting changed, so a Back navigation without edits
          // reports nothing.
          AppAnalytics.Instance.ReportEvents(analyticsEvents);
        }
      }
    }

    // add Glance items
    private void AddInternalApps()
    {
      // get list of registered internal apps from registry
      _internalGlanceApps = SBSRegistryWrapper.GetInternalGlanceApps();

      // Reads the internal apps from the registry into _internalGlanceApps and appends one list
      // item per accepted entry, each with this app's GUID and its id in Tag, then adds the
      // built-in hello world entry with id 10000. Must run on the UI thread because it edits
      // PinboardContentList.Items.
      foreach (KeyValuePair<int, string> keyValuePair in _internalGlanceApps)
      {
        // add list items if keys are defined in enum and keys are between 0 and 9999 otherwise select empty option
        if (Enum.IsDefined(typeof(Common.InternalGlanceAppId), keyValuePair.Key) && keyValuePair.Key >= 0 && keyValuePair.Key < 10000)
        {
          // Accepted only when the key is a defined InternalGlanceAppId and lies in 0 to 9999; for
          // example a key of -1 or 12000 fails the range check and is logged instead of listed.
          var ci = new ContentProviderInfo(StandbyScreen.GetCurrentApplicationGuid(), keyValuePair.Value, string.Empty);
          ci.Tag = keyValuePair.Key;
          PinboardContentList.Items.Add(ci);
        }
        else
        {
          Logging.LogInfo("MainPage.AddInternalApps(): Unknown internal OBA based Glance app found, id = " + keyValuePair.Key + ", name = \"" + keyValuePair.Value + "\"");
        }
      }

      // add Hello World OBA based Glance app
      const int HELLO_WORLD_OBA_GLANCE_APP_ID = 10000;
      // The hello world entry is added on every call: last in the picker, but inserted at index 0
      // of _internalGlanceApps, so that list is not empty once the method completes.
      var helloWorldGlanceApp =
          new KeyValuePair<int, string>(HELLO_WORLD_OBA_GLANCE_APP_ID, AppResources.NwwpApplicationTitleHelloWorld);

      {
        var ci = new ContentProviderInfo(StandbyScreen.GetCurrentApplicationGuid(),
                                         helloWorldGlanceApp.Value,
                                         string.Empty);
        ci.Tag = helloWorldGlanceApp.Key;
        _internalGlanceApps.Insert(0, helloWorldGlanceApp);
        PinboardContentList.Items.Add(ci);
      }
    }

    /// <summary>
    /// Rebuilds the four mode items Off, Quick, Timeout and AlwaysOn, each carrying its
    /// StandbyScreenMode as the int value. The Timeout info text embeds the current
    /// SwitchOffTimeout, so the settings must be read before this runs.
    /// </summary>
    private void InitializeGlanceMode()
    {
      Logging.LogInfo("MainPage.InitializeGlanceMode().");

      StandbyScreenModeList.Items.Clear();

      StandbyScreenModeList.Items.Add(new MultiValueItem("Off", AppResources.NwwpDisplaytouchsettingsStandbyScreenOffText, (int)StandbyScreenMode.Off, String.Empty));
      StandbyScreenModeList.Items.Add(new MultiValueItem("Quick", AppResources.NwwpDisplaytouchsettingsStandbyScreenQuickText, (int)StandbyScreenMode.ForcedBatterySaverSwitchOffTimer, AppResources.NwwpDisplaytouchsettingsStandbyScreenQuickInfoText));

      // A SwitchOffTimeout of 15, for example, is substituted into the resource's format
      // placeholder.
      String onInfoText = String.Format(AppResources.NwwpDisplaytouchsettingsStandbyScreenSwitchIfIdleText, _standbyScreenSettings.SwitchOffTimeout);
      StandbyScreenModeList.Items.Add(new MultiValueItem("Timeout", AppResources.NwwpDisplaytouchsettingsStandbyScreenOnText, (int)StandbyScreenMode.SwitchOffTimer, onInfoText));
      StandbyScreenModeList.Items.Add(new MultiValueItem("AlwaysOn", AppResources.NwwpDisplaytouchsettingsStandbyScreenAlwaysOnText, (int)StandbyScreenMode.AlwaysOn, AppResources.NwwpDisplaytouchsettingsStandbyScreenInfoText));
    }


    /// <summary>
    /// Shows the charger toggle only when the API supports AlwaysOnInCharger and the mode is Quick
    /// or Timeout; with AlwaysOn, Off or no support the panel is collapsed. Also stores the loaded
    /// value for the comparison in OnNavigatingFrom.
    /// </summary>
    private void InitializeAlwaysOnCharging()
    {
      // Always On Charging

      Logging.LogInfo("MainPage.InitializeAlwaysOnCharging().");

      if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.AlwaysOnInCharger) == true)
      {
        Logging.LogInfo("MainPage.InitializeAlwaysOnCharging(): feature enabled.");

        // If this raises AlwaysOnCharging_Checked or AlwaysOnCharging_Unchecked, they do nothing,
        // because the value already matches _standbyScreenSettings.AlwaysOnInCharger.
        AlwaysOnCharging.IsChecked = _standbyScreenSettings.AlwaysOnInCharger;

        // content
        if (AlwaysOnCharging.IsChecked.Value == true)
        {
          AlwaysOnCharging.Content = AppResources.NwwpDisplaytouchsettingsChargingOnText;
        }
        else
        {
          AlwaysOnCharging.Content = AppResources.NwwpDisplaytouchsettingsChargingOffText;
        }

        _initialAlwaysOnChargingMode = _standbyScreenSettings.AlwaysOnInCharger;

        // visibility depending on mode
        if (_standbyScreenSettings.Mode == StandbyScreenMode.ForcedBatterySaverSwitchOffTimer ||
            _standbyScreenSettings.Mode == StandbyScreenMode.SwitchOffTimer)
        {
          AlwaysOnChargingPanel.Visibility = Visibility.Visible;
        }
        else
        {
          // hide control
          AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
        }
      }
      else
      {
        // hide control
        Logging.LogInfo("MainPage.InitializeAlwaysOnCharging(): feature disabled, hiding control.");
        AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Shows the pinboard panel only when the API supports app graphics, IsGDR3 is true and
    /// GetAPIVersion returns Ok with at least 2030. It then clears and disables the list, fetches
    /// providers on a background thread, fills and selects items on the UI thread, and attaches the
    /// selection handler last.
    /// </summary>
    private void InitializePinboards()
    {
      // Pinboards

      Logging.LogInfo("MainPage.InitializePinboards().");

      uint apiVersion = 0;
      // The out value is trusted only when the return code is Ok, which the condition below
      // checks.
      var apiVersionRetVal = App.StandbyScreenApi.GetAPIVersion(out apiVersion);
      if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.AppGraphic) &&
          IsGDR3() && 
          apiVersionRetVal == StandbyScreenReturnCode.Ok && apiVersion >= PINBOARD_MINIMUM_API_VERSION)
      {
        Logging.LogInfo("MainPage.InitializePinboards(): pinboard feature supported, setting up controls.");

        // disable list picker selection changed event handler before initialization to prevent handling default item selection
        PinboardContentList.SelectionChanged -= PinboardContent_SelectionChanged;

        PinboardContentList.IsEnabled = false;
        PinboardContentList.Items.Clear();

        PinboardSettingsPanel.Visibility = Visibility.Visible;
        PinboardProgressbar.Visibility = Visibility.Visible;

        // retrieve all app content providers
        Logging.LogInfo("MainPage.InitializePinboards(): starting background worker for populating pinboard list.");

        // The provider list call runs on a worker thread; all control access is passed back to the
        // UI thread through the dispatcher.
        var worker = new BackgroundWorker();
        worker.DoWork += (sender, args) =>
                        {
                          List<ContentProviderInfo> appProviders = null;
                          try
                          {
                            // When this throws, appProviders stays null and the list gets only the
                            // off entry and the internal apps.
                            appProviders = (List<ContentProviderInfo>)App.StandbyScreenApi.GetAppGraphicProviderList();
                          }
                          catch (Exception ex)
                          {
                            Logging.LogError("MainPage.InitializePinboards(): failed to get app graphic provider list",
                                             ex);
                          }

                          Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                    {
                                                                      try
                                                                      {
                                                                        // The off entry with Guid.Empty is added first, so
                                                                        // index 0 means no pinboard; selecting it clears the
                                                                        // provider in PinboardContent_SelectionChanged.
                                                                        PinboardContentList.Items.Add(
                                                                            new ContentProviderInfo(Guid.Empty, AppResources.
                                                                                                                    NwwpDisplaytouchsettingsPinboardOffText,
                                                                                                    string.Empty));

                                                                        if (appProviders != null)
                                                                        {
                                                                          foreach (ContentProviderInfo cp in appProviders)
                                                                          {
                                                                            // Entries with this app's GUID are skipped here
                                                                            // because AddInternalApps lists them instead, one
                                                                            // per internal app.
                                                                            if (
                                                                                !cp.Guid.Equals(StandbyScreen.
                                                                                                     GetCurrentApplicationGuid()))
                                                                            {
                                                                              PinboardContentList.Items.Add(cp);
                                                                            }
                                                                          }
                                                                        }
                                                                        AddInternalApps();
                                                                      }
                                                                      catch (Exception ex)
                                                                      {
                                                                        Logging.LogError("MainPage.InitializePinboards(): failed to populate pinboard list",
                                                                                         ex);
                                                                      }

                                                                      // retrieve active graphic provider
                                                                      var appGuid = Guid.Empty;
                                                                      try
                                                                      {
                                                                        // On failure appGuid stays Guid.Empty, which matches
                                                                        // the off entry and hides the open button below.
                                                                        appGuid = App.StandbyScreenApi.
                                                                            GetCurrentAppGraphicProvider();
                                                                      }
                                                                      catch (Exception ex)
                                                                      {
                                                                        Logging.LogError("MainPage.InitializePinboards(): failed to get current app graphic provider",
                                                                                         ex);
                                                                      }

                                                                      if (PinboardContentList.Items.Count > 0)
                                                                      {
                                                                        Logging.LogInfo(
                                                                            "MainPage.InitializePinboards(): " +
                                                                            PinboardContentList.Items.Count +
                                                                            " pinboard provider(s) exist, showing control.");

                                                                        // set pinboard provider list to display appGuid value
                                                                        if (appGuid ==
                                                                            StandbyScreen.
                                                                                GetCurrentApplicationGuid())
                                                                        {
                                                                          // This app's GUID alone cannot tell which internal
                                                                          // app is active, so the id saved by
                                                                          // PinboardContent_SelectionChanged is read from the
                                                                          // registry; -1 means none.
                                                                          if (_internalGlanceApps.Count() != 0)
                                                                          {
                                                                            // first get active Glance app's id
                                                                            int currentId =
                                                                                SBSRegistryWrapper.
                                                                                    GetCurrentInternalGlanceAppId();

                                                                            if (currentId != -1)
                                                                            {
                                                                              // The null check skips entries without a Tag before
                                                                              // the int cast; for example a saved id of 10000
                                                                              // selects the hello world entry.
                                                                              _initialPinboardProvider =
                                                                                  PinboardContentList.Items.
                                                                                      FirstOrDefault(
                                                                                          x =>
                                                                                          ((x as ContentProviderInfo)
                                                                                               .Tag != null) &&
                                                                                          (int)
                                                                                          (x as ContentProviderInfo).
                                                                                              Tag ==
                                                                                          currentId) as
                                                                                  ContentProviderInfo;
                                                                            }
                                                                          }
                                                                          else
                                                                          {
                                                                            Logging.LogInfo(
                                                                                "MainPage.InitializePinboards(): No internal application");
                                                                          }
                                                                        }
                                                                        else
                                                                        {
                                                                          // LockScreen app not active  
                                                                          _initialPinboardProvider =
                                                                              PinboardContentList.Items.FirstOrDefault(
                                                                                  x =>
                                                                                  (x as ContentProviderInfo).Guid ==
                                                                                  appGuid) as
                                                                              ContentProviderInfo;
                                                                        }

                                                                        // When no item matches, for example a current GUID
                                                                        // missing from the list or an id of -1, index 0, the
                                                                        // off entry, is selected instead.
                                                                        if (_initialPinboardProvider != null)
                                                                        {
                                                                          PinboardContentList.SelectedItem =
                                                                              _initialPinboardProvider;
                                                                        }
                                                                        else
                                                                        {
                                                                          PinboardContentList.SelectedIndex = 0;
                                                                        }

                                                                        // hide open application button 
                                                                        if (appGuid == Guid.Empty)
                                                                        {
                                                                          OpenAppButton.Visibility =
                                                                              Visibility.Collapsed;
                                                                        }

                                                                        // show open application button with animation
                                                                        else
                                                                        {
                                                                          // Height starts at 0 and grows to 80 over 0.2
                                                                          // seconds, so the button slides open instead of
                                                                          // appearing at once.
                                                                          OpenAppButton.Height = 0;
                                                                          OpenAppButton.Visibility = Visibility.Visible;

                                                                          var storyboard = new Storyboard();
                                                                          var animation = new DoubleAnimation();
                                                                          animation.From = 0;
                                                                          animation.To = 80;
                                                                          animation.Duration = new Duration(
                                                                              TimeSpan.FromSeconds(0.2));
                                                                          Storyboard.SetTarget(animation, OpenAppButton);
                                                                          Storyboard.SetTargetProperty(
                                                                              animation, new PropertyPath("Height"));
                                                                          storyboard.Children.Add(animation);
                                                                          storyboard.Begin();
                                                                        }
                                                                      }

                                                                      // enable selection changed event handler only now
                                                                      PinboardContentList.SelectionChanged +=
                                                                          PinboardContent_SelectionChanged;

                                                                      // re-enable controls and hide progressbar
                                                                      PinboardContentList.IsEnabled = true;
                                                                      // The handler was attached just before this, after
                                                                      // the initial selection, so restoring the saved
                                                                      // provider neither writes to the API nor launches
                                                                      // the app.
                                                                      PinboardProgressbar.Visibility =
                                                                          Visibility.Collapsed;
                                                                    });
                        };

        // Returns at once; the list stays disabled with the progress bar showing until the
        // dispatcher callback finishes.
        worker.RunWorkerAsync();
      }
      else
      {
        Logging.LogInfo("MainPage.InitializePinboards(): pinboard feature not supported.");
      }
    }

    /// <summary>
    /// With custom colour support the items are Off, Red, Green and Blue; without it they are Off
    /// and a single scheduled item. Either way index 0 is Off and index 1 is a scheduled item,
    /// which InitializeNightMode relies on.
    /// </summary>
    private void InitializeNightModeControl()
    {
      Logging.LogInfo("MainPage.InitializeNightModeControl().");
      NightModeSelector.Items.Clear();
      NightModeSelector.Items.Add(new MultiValueItem("Off", AppResources.NwwpDisplaytouchsettingsNightModeOffText, (int)AppNightMode.Off, AppResources.NwwpDisplaytouchsettingsNightModeInfoText));

      if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.NightModeCustomColor))
      {
        Logging.LogInfo("MainPage.InitializeNightModeControl(): Night mode color feature enabled, adding items.");
        NightModeSelector.Items.Add(new MultiValueItem("SetTimeRed", AppResources.NwwpDisplaytouchsettingsNightModeRedText, (int)AppNightMode.ScheduledRed, AppResources.NwwpDisplaytouchsettingsNightModeInfoText));
        NightModeSelector.Items.Add(new MultiValueItem("SetTimeGreen", AppResources.NwwpDisplaytouchsettingsNightModeGreenText, (int)AppNightMode.ScheduledGreen, AppResources.NwwpDisplaytouchsettingsNightModeInfoText));
        NightModeSelector.Items.Add(new MultiValueItem("SetTimeBlue", AppResources.NwwpDisplaytouchsettingsNightModeBlueText, (int)AppNightMode.ScheduledBlue, AppResources.NwwpDisplaytouchsettingsNightModeInfoText));
      }
      else
      {
        Logging.LogInfo("MainPage.InitializeNightModeControl(): Night mode color feature disabled, adding a single item.");
        NightModeSelector.Items.Add(new MultiValueItem("SetTime", AppResources.NwwpDisplaytouchsettingsNightModeSetTimeText, (int)AppNightMode.Scheduled, AppResources.NwwpDisplaytouchsettingsNightModeInfoText));
      }
    }

    /// <summary>
    /// Forces DrawElements to 7 when it differs, selects the stored mode in the mode list and sets
    /// panel visibility: Off hides the content and charging panels, other modes show the content
    /// panel and show the time panel only when night mode is Scheduled. Ends by refreshing the app
    /// tile text.
    /// </summary>
    private void InitializeStandby()
    {
      try
      {
        if (_standbyScreenSettings.DrawElements != 7)
        {
          _standbyScreenSettings.DrawElements = 7;
          // Writes the whole settings object back; a failed write or an exception is only logged,
          // and the local value stays 7.
          var errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
          if (errorStatus != StandbyScreenReturnCode.Ok)
          {
            Logging.LogError("MainPage.InitializeStandby(): Failed to set clock + notifications setting on, err = " + errorStatus);
          }
        }
      }
      catch (Exception ex)
      {
        Logging.LogError("MainPage.InitializeStandby(): Failed to set clock + notifications setting on", ex);
      }

      Logging.LogInfo("MainPage.InitializeStandby(): Initializing glance mode list.");

      // InitItemValue is set before Initialize so the list opens on the stored mode.
      StandbyScreenModeList.InitItemValue = (int)_standbyScreenSettings.Mode;
      StandbyScreenModeList.Initialize();

      switch (_standbyScreenSettings.Mode)
      {
        case StandbyScreenMode.Off:
          {
            Logging.LogInfo("MainPage.InitializeStandby(): Glance set off, hiding settings controls.");
            ContentSettingsPanel.Visibility = Visibility.Collapsed;
            AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
            break;
          }
        default:
          {
            if (_standbyScreenSettings.Mode == StandbyScreenMode.AlwaysOn)
            {
              Logging.LogInfo("MainPage.InitializeStandby(): Glance set on, showing settings controls.");
              AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
            }
            else // different condition depending on if feature is enabled
            {
              // When the feature is unsupported nothing changes here; InitializeAlwaysOnCharging,
              // which runs next in OnNavigatedTo, sets the final visibility.
              if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.AlwaysOnInCharger))
              {
                AlwaysOnChargingPanel.Visibility = Visibility.Visible;
              }
            }

            ContentSettingsPanel.Visibility = Visibility.Visible;

            // enable or disable night mode and time picker controls depending on if night mode is on or off
            if (_standbyScreenSettings.NightMode == NightMode.Scheduled)
            {
              SetTimePanel.Visibility = Visibility.Visible;
            }
            else
            {
              SetTimePanel.Visibility = Visibility.Collapsed;
            }

            NightModeSelector.IsEnabled = true;
            StartTime.IsEnabled = true;
            EndTime.IsEnabled = true;
          }
          break;
      }

      // Tile text is refreshed from the settings just loaded.
      App.UpdateAppTileText(_standbyScreenSettings);
    }

    /// <summary>
    /// Loads the start and end times into the two time controls and chooses the initial night mode
    /// item from NightMode and NightModeCustomColor; InitializeNightModeControl must have filled
    /// the items first.
    /// </summary>
    private void InitializeNightMode()
    {
      Logging.LogInfo("MainPage.InitializeNightMode().");

      StartTime.InitHour = _standbyScreenSettings.NightModeStartHour;
      StartTime.InitMinute = _standbyScreenSettings.NightModeStartMinute;
      EndTime.InitHour = _standbyScreenSettings.NightModeEndHour;
      EndTime.InitMinute = _standbyScreenSettings.NightModeEndMinute;

      StartTime.Initialize();
      EndTime.Initialize();

      MultiValueItem initialItem = null;

      if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.NightModeCustomColor))
      {
        if (_standbyScreenSettings.NightMode != NightMode.Off)
        {
          // The stored colour is compared with the three constants: a stored opaque green picks
          // ScheduledGreen, while a null or any other colour falls to Items[1], the red item.
          if (_standbyScreenSettings.NightModeCustomColor == COLOR_NIGHT_MODE_RED)
          {
            initialItem = NightModeSelector.Items.FirstOrDefault(x => x.Value == (int)AppNightMode.ScheduledRed);
          }
          else if (_standbyScreenSettings.NightModeCustomColor == COLOR_NIGHT_MODE_GREEN)
          {
            initialItem = NightModeSelector.Items.FirstOrDefault(x => x.Value == (int)AppNightMode.ScheduledGreen);
          }
          else if (_standbyScreenSettings.NightModeCustomColor == COLOR_NIGHT_MODE_BLUE)
          {
            initialItem = NightModeSelector.Items.FirstOrDefault(x => x.Value == (int)AppNightMode.ScheduledBlue);
          }
          else
          {
            initialItem = NightModeSelector.Items[1];
          }
        }
        else
        {
          initialItem = NightModeSelector.Items[0];
        }
      }
      else
      {
        // Without colour support Items[1] is the single scheduled item, used for every night mode
        // other than Off.
        if (_standbyScreenSettings.NightMode != NightMode.Off)
        {
          initialItem = NightModeSelector.Items[1];
        }
        else
        {
          initialItem = NightModeSelector.Items[0];
        }
      }

      // initialItem comes from values InitializeNightModeControl added for the same feature check,
      // so each lookup above finds its item.
      NightModeSelector.InitItemValue = initialItem.Value;
      NightModeSelector.Initialize();

      // visibility of dark mode panels
      if (_standbyScreenSettings.NightMode == NightMode.Scheduled)
      {
        SetTimePanel.Visibility = Visibility.Visible;
      }
      else
      {
        SetTimePanel.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Persists a newly chosen mode, stores it as the active mode, refreshes the tile and adjusts
    /// the panels. Reselecting the current mode does nothing; a null item collapses the content
    /// panel.
    /// </summary>
    private void GlanceModePicker_SelectionChanged(object sender, MultiValueEventArgs e)
    {
      if (e.Item != null)
      {
        if (e.Item.Value != (int)_standbyScreenSettings.Mode)
        {
          Logging.LogInfo("MainPage.GlanceModePicker_SelectionChanged(): Glance mode selection changed.");

          _standbyScreenSettings.Mode = (StandbyScreenMode)e.Item.Value;


          // The write is not retried; a failure is logged and the local mode keeps the new value,
          // so the next write from any handler sends it again.
          var errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
          if (errorStatus != StandbyScreenReturnCode.Ok)
          {
            Logging.LogError("MainPage.GlanceModePicker_SelectionChanged(): Failed to set Glance settings, err = " + errorStatus);
          }

          StoreGlanceActiveMode();
          App.UpdateAppTileText(_standbyScreenSettings);

          switch ((StandbyScreenMode)e.Item.Value)
          {
            case StandbyScreenMode.Off:
              {
                // update controls
                ContentSettingsPanel.Visibility = Visibility.Collapsed;
                AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
                // select first pinboards choice instead of Glance app so that notification texts will appear nicer

                if (PinboardContentList.IsEnabled == true && PinboardContentList.Items.Count > 0)
                {
                  PinboardContentList.SelectedIndex = 0;
                }
                else // clear pinboard 
                {
                  errorStatus = App.StandbyScreenApi.SetCurrentAppGraphicProvider(Guid.Empty);
                  if (errorStatus != StandbyScreenReturnCode.Ok)
                  {
                    Logging.LogError(
                        "MainPage.GlanceModePicker_SelectionChanged(): Could not reset current Glance app graphic provider, err = " +
                        errorStatus);
                  }
                  OpenAppButton.Visibility = Visibility.Collapsed;
                  if (!SBSRegistryWrapper.SaveCurrentInternalGlanceAppId(-1))
                  {
                    Logging.LogError("MainPage.GlanceModePicker_SelectionChanged(): failed to save internal Glance app id");
                  }
                }

                // The background provider is reset to Guid.Empty every time the mode turns Off,
                // whichever pinboard branch ran.
                errorStatus = App.StandbyScreenApi.SetCurrentBackgroundGraphicProvider(Guid.Empty);
                if (errorStatus != StandbyScreenReturnCode.Ok)
                {
                  Logging.LogError("MainPage.GlanceModePicker_SelectionChanged(): Could not reset current Glance background graphic provider, err = " +
                      errorStatus);
                }
              }
              break;
            default:
              {
                ContentSettingsPanel.Visibility = Visibility.Visible;

                //AlwaysOnCharging visibility :
                //hide when always on ( hide -> for that case it will be always on always )
                //show otherwise
                if (_standbyScreenSettings.Mode == StandbyScreenMode.AlwaysOn)
                {
                  AlwaysOnChargingPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                  if (App.StandbyScreenApi.IsFeatureSupported(APIFeature.AlwaysOnInCharger))
                  {
                    AlwaysOnChargingPanel.Visibility = Visibility.Visible;
                    //when changed to Quick or Timeout, always on charging is reset to false
                    if (_standbyScreenSettings.Mode == StandbyScreenMode.ForcedBatterySaverSwitchOffTimer ||
                        _standbyScreenSettings.Mode == StandbyScreenMode.SwitchOffTimer)
                    {
                      AlwaysOnCharging.IsChecked = false;
                      AlwaysOnCharging_Unchecked(null, null);
                    }
                  }
                }
              }
              break;
          }
        }
      }
      else
      {
        Logging.LogError("MainPage.GlanceModePicker_SelectionChanged(): Null item in glance mode selection change, hiding control");
        ContentSettingsPanel.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Maps the selected item to NightMode and a custom colour, and writes the settings only if
    /// either changed. For example Red to Green keeps NightMode Scheduled but changes the colour,
    /// so it is written; choosing Off sets the colour to null and hides the time panel.
    /// </summary>
    private void NightModePicker_SelectionChanged(object sender, MultiValueEventArgs e)
    {
      if (e.Item != null)
      {
        NightMode oldNightModeValue = _standbyScreenSettings.NightMode;
        Color? oldCustomColor = _standbyScreenSettings.NightModeCustomColor;

        switch ((AppNightMode)e.Item.Value)
        {
          case AppNightMode.ScheduledBlue:
          case AppNightMode.ScheduledGreen:
          case AppNightMode.ScheduledRed:
          case AppNightMode.Scheduled:
            {
              _standbyScreenSettings.NightMode = NightMode.Scheduled;
              SetTimePanel.Visibility = Visibility.Visible;
            }
            break;
          case AppNightMode.Off:
            {
              _standbyScreenSettings.NightMode = NightMode.Off;
              SetTimePanel.Visibility = Visibility.Collapsed;
            }
            break;
        }

        Color? newCustomColor;
        switch ((AppNightMode)e.Item.Value)
        {
          case AppNightMode.ScheduledRed:
            newCustomColor = COLOR_NIGHT_MODE_RED;
            break;
          case AppNightMode.ScheduledGreen:
            newCustomColor = COLOR_NIGHT_MODE_GREEN;
            break;
          case AppNightMode.ScheduledBlue:
            newCustomColor = COLOR_NIGHT_MODE_BLUE;
            break;
          default:
            newCustomColor = null;
            break;
        }
        // The plain Scheduled item and Off both give null, so the colour is cleared whenever no
        // colour item is chosen.
        _standbyScreenSettings.NightModeCustomColor = newCustomColor;

        // Color? compares by value, so reselecting the same colour item sends nothing.
        if (oldNightModeValue != _standbyScreenSettings.NightMode || oldCustomColor != _standbyScreenSettings.NightModeCustomColor)
        {
          // set new value in API
          Logging.LogInfo("MainPage.NightModePicker_SelectionChanged(): Night mode selection changed.");

          var errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
          if (errorStatus != StandbyScreenReturnCode.Ok)
          {
            Logging.LogError("MainPage.NightModePicker_SelectionChanged(): Failed to set Glance settings, err = " + errorStatus);
          }
        }
      }
      else
      {
        Logging.LogError("MainPage.NightModePicker_SelectionChanged(): Null item in night mode selection change, hiding control");
        SetTimePanel.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Uses the sender's Tag, set in the constructor, to pick the start or end fields, updates them
    /// only when hour or minute differ, and writes the settings. Unchanged values leave errorStatus
    /// Ok, so nothing is logged; for example picking 22:00 when the stored start is 22:00 sends no
    /// write.
    /// </summary>
    private void NightModeTime_ValueChanged(object sender, TimeValueEventArgs e)
    {
      // set new value in API
      var errorStatus = StandbyScreenReturnCode.Ok;
      TimeType? timeType = (TimeType?)(sender as CustomTimeValueControl).Tag;

      if (timeType != null)
      {
        switch (timeType)
        {
          case TimeType.DarkModeStart:
            {
              if (e.Hour != _standbyScreenSettings.NightModeStartHour || e.Minute != _standbyScreenSettings.NightModeStartMinute)
              {
                Logging.LogInfo("MainPage.NightModeTime_ValueChanged(): night mode start changed. Time:" + e.Hour.ToString() + ":" + e.Minute.ToString());

                _standbyScreenSettings.NightModeStartHour = e.Hour;
                _standbyScreenSettings.NightModeStartMinute = e.Minute;
                errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
              }
            }
            break;
          case TimeType.DarkModeEnd:
            {
              if (e.Hour != _standbyScreenSettings.NightModeEndHour || e.Minute != _standbyScreenSettings.NightModeEndMinute)
              {
                Logging.LogInfo("MainPage.Time_ValueChanged(): night mode end changed. Time:" + e.Hour.ToString() + ":" + e.Minute.ToString());

                _standbyScreenSettings.NightModeEndHour = e.Hour;
                _standbyScreenSettings.NightModeEndMinute = e.Minute;
                errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
              }
            }
            break;
        }

        if (errorStatus != StandbyScreenReturnCode.Ok)
        {
          Logging.LogError("MainPage.NightModeTime_ValueChanged(): Failed to set Glance settings, err = " + errorStatus);
        }
      }
    }

    /// <summary>
    /// Applies a newly selected pinboard item: sets it as the app graphic provider, records the
    /// internal app id in the registry, or -1 for anything not internal, toggles the open button
    /// and opens the chosen app. InitializePinboards attaches it only after setting the initial
    /// selection.
    /// </summary>
    private void PinboardContent_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (e.AddedItems.Count > 0)
      {
        ContentProviderInfo selection = (ContentProviderInfo)e.AddedItems[0];
        try
        {
          // The provider is set first for every selection, including the off entry, whose
          // Guid.Empty clears it.
          var ret = App.StandbyScreenApi.SetCurrentAppGraphicProvider(selection.Guid);
          if (ret != StandbyScreenReturnCode.Ok)
          {
            Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to change pinboard provider, error:" + ret.ToString());
          }

          // disable open app button in When empty
          if (selection.Guid == Guid.Empty)
          {
            OpenAppButton.Visibility = Visibility.Collapsed;
            if (!SBSRegistryWrapper.SaveCurrentInternalGlanceAppId(-1))
            {
              Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to save internal Glance app id");
            }
          }
          else
          {
            OpenAppButton.Visibility = Visibility.Visible;

            if (selection.Guid == StandbyScreen.GetCurrentApplicationGuid())
            {
              // For an internal app, which shares this app's GUID, the current app graphic is
              // cleared and its Tag is saved as the id, so the next list fill can select it again.
              var result = App.StandbyScreenApi.ClearAppGraphic();
              if (result != StandbyScreenReturnCode.Ok)
              {
                Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to clear current app graphic");
              }
              if (!SBSRegistryWrapper.SaveCurrentInternalGlanceAppId((int)selection.Tag))
              {
                Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to save internal Glance app id");
              }
            }
            else if (!SBSRegistryWrapper.SaveCurrentInternalGlanceAppId(-1))
            {
              Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to save internal Glance app id");
            }

            // launch app  
            OpenAppButton_Click(selection, e);
          }
        }
        catch (Exception ex)
        {
          Logging.LogError("MainPage.PinboardContent_SelectionChanged(): failed to change pinboard provider", ex);
        }
      }
    }

    /// <summary>
    /// Sets AlwaysOnInCharger to true, updates the label and writes the settings only when the
    /// stored value is false; when IsChecked is set to match the loaded value, the guard makes the
    /// event do nothing.
    /// </summary>
    private void AlwaysOnCharging_Checked(object sender, RoutedEventArgs e)
    {
      // just to handle initialization events, which are ignored
      if (_standbyScreenSettings.AlwaysOnInCharger == false)
      {
        Logging.LogInfo("MainPage.AlwaysOnCharging_Checked().");

        AlwaysOnCharging.Content = AppResources.NwwpDisplaytouchsettingsChargingOnText;
        _standbyScreenSettings.AlwaysOnInCharger = true;

        var errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
        if (errorStatus != StandbyScreenReturnCode.Ok)
        {
          Logging.LogError("MainPage.AlwaysOnCharging_Checked(): Failed to set Glance settings, err = " + errorStatus);
        }
      }
    }


    /// <summary>
    /// Same as AlwaysOnCharging_Checked for false. GlanceModePicker_SelectionChanged also calls it
    /// directly with null arguments, which this method does not read.
    /// </summary>
    private void AlwaysOnCharging_Unchecked(object sender, RoutedEventArgs e)
    {
      // just to handle initialization events, which are ignored
      if (_standbyScreenSettings.AlwaysOnInCharger == true)
      {
        Logging.LogInfo("MainPage.AlwaysOnCharging_Unchecked().");

        AlwaysOnCharging.Content = AppResources.NwwpDisplaytouchsettingsChargingOffText;
        _standbyScreenSettings.AlwaysOnInCharger = false;

        var errorStatus = App.StandbyScreenApi.SetStandbyScreenSettings(_standbyScreenSettings);
        if (errorStatus != StandbyScreenReturnCode.Ok)
        {
          Logging.LogError("MainPage.AlwaysOnCharging_Unchecked(): Failed to set Glance settings, err = " + errorStatus);
        }
      }
    }

    /// <summary>
    /// Opens the app behind the selected pinboard item, only when the API reports a non-empty
    /// current provider and an item is selected. Internal apps navigate to their own page by Tag;
    /// other providers are started through LaunchAppProviderApp. Each open is reported as an
    /// analytics event carrying the id or GUID.
    /// </summary>
    private void OpenAppButton_Click(object sender, RoutedEventArgs e)
    {
      Logging.LogInfo("MainPage.OpenAppButton_Click().");

      try
      {
        var currentGraphicProvider = App.StandbyScreenApi.GetCurrentAppGraphicProvider();
        if (currentGraphicProvider != Guid.Empty && PinboardContentList.SelectedItem != null)
        {
          if ((PinboardContentList.SelectedItem as ContentProviderInfo).Guid == StandbyScreen.GetCurrentApplicationGuid())
          {
            var tag = (int)(PinboardContentList.SelectedItem as ContentProviderInfo).Tag;
            AppAnalytics.Instance.ReportEvent(String.Format("{0}_{1}", AppAnalytics.AnalyticsKey.OpenAppButton, tag.ToString()));

            // Any id without a case below only logs a warning and does not navigate.
            switch (tag)
            {
              case (int)Common.InternalGlanceAppId.LockScreen:
                NavigationService.Navigate(new Uri("/Pages/LockScreenPage.xaml", UriKind.Relative));
                break;
              case (int)Common.InternalGlanceAppId.HelloWorld:
                NavigationService.Navigate(new Uri("/Pages/MyTextPage.xaml", UriKind.Relative));
                break;
              default:
                Logging.LogWarning("MainPage.OpenAppButton_Click(): unrecognized internal app id");
                break;
            }
          }
          else
          {
            AppAnalytics.Instance.ReportEvent(String.Format("{0}_{1}", AppAnalytics.AnalyticsKey.OpenAppButton, (PinboardContentList.SelectedItem as ContentProviderInfo).Guid.ToString()));
            var errorStatus = App.StandbyScreenApi.LaunchAppProviderApp();
            if (errorStatus != StandbyScreenReturnCode.Ok)
            {
              Logging.LogError("MainPage.OpenAppButton_Click(): Failed to launch pinboard provider, error:" + errorStatus.ToString());
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logging.LogError("MainPage.OpenAppButton_Click(): Failed to launch graphic provider", ex);
      }
    }

    /// <summary>
    /// Compares the OS build number with GDR3_MINIMUM_AK_VERSION: build 10491 or higher returns
    /// true and 10211 returns false. Any exception while reading the version is logged and also
    /// gives false.
    /// </summary>
    private static bool IsGDR3()
    {
        try
        {
            // get OS software version
            int buildNumber = Environment.OSVersion.Version.Build;

            // we support AKA upgrade now
            if (buildNumber >= GDR3_MINIMUM_AK_VERSION)
            {
                // supported GDR build
                return true;
            }

            Logging.LogInfo("MainPage.IsGDR3(): AK version less than required");
            return false;
        }
        catch
        {
            // fails to access OS version data
            Logging.LogInfo("MainPage.IsGDR3(): failed to retrieve AK version");
        }

        // if not found we assume it is not a GDR device
        return false;
    }

    /// <summary>
    /// Stored in the time controls' Tag so the shared ValueChanged handler knows which fields to
    /// update.
    /// </summary>
    protected enum TimeType
    {
      DarkModeStart,
      DarkModeEnd
    };

    /// <summary>
    /// Picker values for night mode, finer than NightMode: Scheduled and the three colour entries
    /// all map to NightMode.Scheduled and differ only in the colour written.
    /// </summary>
    private enum AppNightMode
    {
      Off,
      Scheduled,
      ScheduledRed,
      ScheduledGreen,
      ScheduledBlue
    };
  }
}
