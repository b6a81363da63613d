/*
 * Lets the user type a text and pick a text size, then publishes that text as an image to the
 * standby screen through the shared StandbyScreen API object and mirrors it on a live tile. The
 * constructor restores the text, size and style from isolated storage and builds the size selector
 * and pin button. OnNavigatedTo creates the API object on first use and, on a fresh navigation,
 * may prompt to switch the standby screen on and to make this app its graphic provider.
 * OnNavigatedFrom redraws the image and tile, saves the settings and reports changed choices to
 * analytics. UpdateImage renders and sends the image only while this app is the current provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.GamerServices;
using Nokia.StandbySettings.Controls;
using Nokia.StandbySettings.Model;
using StandbySettings.Util;
using ElneVo;

namespace StandbySettings.Pages
{
    public partial class MyTextPage : PhoneApplicationPage
    {
        // Constants

        // Token required to access the Glance Service API
        private const string API_AUTHENTICATION_TOKEN = "YOUR_API_TOKEN";

        /// <summary>
        /// Isolated storage key for the typed text; the size and style keys below also serve as
        /// prefixes of analytics event names, e.g. "MyTextSize_Large".
        /// </summary>
        private const string SETTING_TEXT_CONTENT = "MyTextContent";

        private const string SETTING_TEXT_SIZE = "MyTextSize";
        private const TextSize DEFAULT_TEXT_SIZE = TextSize.Medium;

        private const string SETTING_TEXT_STYLE = "MyTextStyle";
        private const TextStyle DEFAULT_TEXT_STYLE = TextStyle.Note;

        // Private fields
        private string _previousText = string.Empty;
        /// <summary>
        /// Current style, sent with the text to MyTextUtils.CreateTextImage when the image is
        /// drawn.
        /// </summary>
        private TextStyle _textStyle;
        /// <summary>
        /// Current size, kept in step with the size selector by TextSizeSelector_SelectionChanged.
        /// </summary>
        private TextSize _textSize = TextSize.Medium;
        /// <summary>
        /// Snapshot of the size as loaded in the constructor; OnNavigatedFrom compares it with
        /// _textSize to decide whether a change is reported.
        /// </summary>
        private TextSize _originalTextSize = TextSize.Medium;
        /// <summary>
        /// Snapshot of the style as loaded, compared with _textStyle in OnNavigatedFrom for the
        /// same reason.
        /// </summary>
        private TextStyle _originalTextStyle;
        /// <summary>
        /// Set once the StandbyScreen API object is known to exist; while false, OnNavigatedTo
        /// skips its prompts and UpdateImage does nothing.
        /// </summary>
        private bool _initialized;
        private ApplicationBarIconButton _pinToStartButton;
        /// <summary>
        /// Lock object taken by the background worker in UpdateImagesInBackground.
        /// </summary>
        private object _syncObject = new object();

        public enum TextStyle
        {
            Note,
            Wallpaper
        };

        /// <summary>
        /// The numeric values (Small 0, Medium 1, Large 2) are what the size selector items carry
        /// and what TextSizeSelector_SelectionChanged casts back.
        /// </summary>
        public enum TextSize
        {
            Small,
            Medium,
            Large
        };

        public MyTextPage()
        {
            InitializeComponent();

            ListPickerFixer.RectifyListPickerScrollViewerBehavior(this.TextSizeSelector.MultiValue);

            this.TextSizeSelector.HeaderText = L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtTextSizeTitle;
            this.IntroText.Text = L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtInfo;
            this.MyTextLabel.Text = L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtTextTitle;

            // Load settings
            IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;
            // The reads are chained with && so a later read runs only if the earlier ones found
            // their keys; e.g. text found but size missing stops there and falls into the reset
            // below.
            bool success = userSettings.TryGetValue(SETTING_TEXT_CONTENT, out _previousText);
            success = success && userSettings.TryGetValue(SETTING_TEXT_SIZE, out _textSize);
            success = success && userSettings.TryGetValue(SETTING_TEXT_STYLE, out _textStyle);
            // If any one key is missing, all three values go back to their defaults together,
            // discarding any text already read.
            if (!success)
            {
                _previousText = "";
                _textStyle = TextStyle.Note;
                _textSize = TextSize.Medium;
            }
            _textStyle = TextStyle.Note;
            // The originals are taken after loading so that only changes made on this page visit
            // count as changes for analytics.
            _originalTextSize = _textSize;
            _originalTextStyle = _textStyle;

            // Build local ApplicationBar
            ApplicationBar = new ApplicationBar();

            // Create "Pin to start" button
            _pinToStartButton = new ApplicationBarIconButton(new Uri("/Assets/AppBar/pushpin.png", UriKind.Relative));
            _pinToStartButton.Text = L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtIconPinToStart;
            _pinToStartButton.Click += new EventHandler(pinToStart_Click);
            ApplicationBar.Buttons.Add(_pinToStartButton);

            // A pinned tile is found by its navigation URI containing the page name; the pin
            // button stays enabled only while no such tile exists.
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("MyTextPage.xaml"));
            _pinToStartButton.IsEnabled = tile == null;

            // Must run after the settings are loaded, because it seeds the selector's initial
            // value from _textSize.
            InitializeTextSize();
            TextBoxContent.Text = _previousText;
            object resolution;
            // On a 1080x1920 physical screen the intro and label fonts are shrunk; other
            // resolutions, or a failed lookup, keep the XAML sizes.
            bool hasResolution = DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out resolution);
            if (hasResolution && (Size)(resolution) == new Size(1080, 1920))
            {
                ResizeFonts();
            }
        }

        private void ResizeFonts()
        {
            // Scales the current size by 0.8, e.g. a 30 point font becomes 24; calling this twice
            // would shrink it again.
            IntroText.FontSize *= 0.8;
            MyTextLabel.FontSize *= 0.8;
        }

        /// <summary>
        /// Runs on every navigation away, so the standby image, live tile and stored settings
        /// always reflect the text as last typed.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Logging.LogInfo("MyTextPage.OnNavigatedFrom().");

            // Update image and live tile
            UpdateImage();
            // Passing false updates the tile only; it does not create one when the page is not
            // pinned.
            MyTextUtils.UpdateLiveTile(TextBoxContent.Text, false);

            // Save settings
            SaveSettings();

            // Report analytics
            if (e.NavigationMode == NavigationMode.Back)
            {
                List<string> actions = new List<string>();

                if (_originalTextSize != _textSize)
                {
                    actions.Add(string.Format("{0}_{1}", SETTING_TEXT_SIZE, _textSize.ToString()));
                }

                if (_originalTextStyle != _textStyle)
                {
                    actions.Add(string.Format("{0}_{1}", SETTING_TEXT_STYLE, _textStyle.ToString()));
                }

                if (actions.Count > 0)
                {
                    AppAnalytics.Instance.ReportEvents(actions);
                }
            }
        }

        /// <summary>
        /// async void: the awaited message boxes let navigation continue while the prompts are
        /// open, and exceptions after the first await are not seen by the caller.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            Logging.LogInfo("MyTextPage.OnNavigatedTo().");
            Nokia.StandbySettings.Model.AppAnalytics.Instance.CurrentScreen = "MyTextPage";

            // The API object lives on the App class and is shared; it is created here only if no
            // other page has made it yet, and _initialized stays false if creation throws.
            if (!_initialized)
            {
                if (Nokia.StandbySettings.App.StandbyScreenApi == null)
                {
                    try
                    {
                        Nokia.StandbySettings.App.StandbyScreenApi = new ElneVo.StandbyScreen(ElneVo.StandbyScreen.GetCurrentApplicationGuid(), API_AUTHENTICATION_TOKEN);
                        _initialized = true;
                    }
                    catch (StandbyScreenIncompatibleVersionException ex)
                    {
                        Logging.LogError("MyTextPage.OnNavigatedTo(): Glance version incompatible", ex);
                    }
                    catch (ElneVo.StandbyScreenNotAvailableException ex)
                    {
                        Logging.LogError("MyTextPage.OnNavigatedTo(): Glance not available", ex);
                    }
                    catch (Exception ex)
                    {
                        Logging.LogError("MyTextPage.OnNavigatedTo(): Failed to initialize Glance API", ex);
                    }
                }
                else
                {
                    _initialized = true;
                }
            }

            // If first time user, prompt to use MyText
            if (_initialized && e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
            {
                // Ask user if he wants to use MyText
                ElneVo.StandbyScreenSettings settings = new ElneVo.StandbyScreenSettings();
                // The settings object created above is replaced through the out parameter.
                ElneVo.StandbyScreenReturnCode result = Nokia.StandbySettings.App.StandbyScreenApi.GetStandbyScreenSettings(out settings);
                if (result == ElneVo.StandbyScreenReturnCode.Ok)
                {
                    // First prompt: the standby screen is off, so the user is asked whether to
                    // turn it on; a result of 0 means the first button, OK, was chosen.
                    if (settings.Mode == ElneVo.StandbyScreenMode.Off)
                    {
                        int? retVal = await StandbySettings.Util.MessageBoxExtensions.ShowMessageBoxAsync(
                            StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsGlanceOffTitle,
                            StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsGlanceOffText,
                            new string[] {
                                    StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsOKButton,
                                    StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsCancelButton},
                            MessageBoxIcon.None);

                        // Turn on Glance
                        if (retVal.HasValue && retVal.Value == 0)
                        {
                            Nokia.StandbySettings.Model.AppAnalytics.Instance.ReportEvent(
                                String.Format("{0}_{1}", "MyTextSetAsProvider", "yes"));

                            IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;

                            // If the setting exists and the value is not on
                            StandbyScreenMode glanceActiveMode;

                            // Reuses the mode stored under "GlanceActiveMode" when present and not
                            // Off; otherwise AlwaysOn is used, so the mode written below is never
                            // Off.
                            if (!userSettings.TryGetValue<StandbyScreenMode>("GlanceActiveMode", out glanceActiveMode)
                                || glanceActiveMode == StandbyScreenMode.Off)
                            {
                                glanceActiveMode = StandbyScreenMode.AlwaysOn;
                            }

                            settings.Mode = glanceActiveMode;

                            // Any correct mode is good enough
                            result = Nokia.StandbySettings.App.StandbyScreenApi.SetStandbyScreenSettings(settings);

                            if (result == ElneVo.StandbyScreenReturnCode.Ok)
                            {
                                Nokia.StandbySettings.App.UpdateAppTileText(settings);

                                SetAsCurrentProvider();
                            }
                            else
                            {
                                Logging.LogError("MyTextPage.OnNavigatedTo(): Failed to turn on Glance, err = " + result);
                                // Marking the mode Off here makes the check below skip the second
                                // prompt after a failed switch-on.
                                settings.Mode = ElneVo.StandbyScreenMode.Off;
                            }
                        }
                        else
                        {
                            Nokia.StandbySettings.Model.AppAnalytics.Instance.ReportEvent(
                                String.Format("{0}_{1}", "MyTextSetAsProvider", "no"));
                        }
                    }

                    // Second prompt: with the standby screen on, the user is asked to make this
                    // app the provider unless IsCurrentProvider already reports it.
                    if (settings.Mode != ElneVo.StandbyScreenMode.Off)
                    {
                        // Ask user if he wants to use MyText
                        if (!this.IsCurrentProvider())
                        {
                            // Show message dialog box.
                            int? retVal = await StandbySettings.Util.MessageBoxExtensions.ShowMessageBoxAsync(
                                StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsAddMyTextTitle,
                                StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsAddMyTextText,
                                new string[] {
                                    StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsOKButton,
                                    StandbySettings.L10n.Resx.AppResources.NwwpDisplaytouchsettingsCancelButton},
                                MessageBoxIcon.None);

                            // Turn on MyText
                            if (retVal.HasValue && retVal.Value == 0 /*Ok*/)
                            {
                                Nokia.StandbySettings.Model.AppAnalytics.Instance.ReportEvent(
                                    String.Format("{0}_{1}", "MyTextTurnOnGlance", "yes"));
                                SetAsCurrentProvider();
                            }
                            else
                            {
                                Nokia.StandbySettings.Model.AppAnalytics.Instance.ReportEvent(
                                    String.Format("{0}_{1}", "MyTextTurnOnGlance", "no"));
                            }
                        }
                    }
                }
                else
                {
                    Logging.LogError("MyTextPage.OnNavigatedTo(): Failed to get Glance settings, err = " + result);
                }

                // Update image and live tile.
                this.UpdateImagesInBackground(true, true);
            }
        }

        /// <summary>
        /// True only if the API reports this app as the graphic provider and the stored internal
        /// app id equals Common.InternalGlanceAppId.HelloWorld; both are set together by
        /// SetAsCurrentProvider.
        /// </summary>
        private bool IsCurrentProvider()
        {
            return Nokia.StandbySettings.App.StandbyScreenApi.IsCurrentAppGraphicProvider()
                && StandBySettingsRegistryWrapper.SBSRegistryWrapper.GetCurrentInternalGlanceAppId() == (int)Common.InternalGlanceAppId.HelloWorld;
        }

        /// <summary>
        /// The order matters: if becoming the provider fails, the method returns before the old
        /// graphic is cleared or the internal app id is saved, so IsCurrentProvider stays false.
        /// </summary>
        private void SetAsCurrentProvider()
        {
            // Set app as graphic provider
            ElneVo.StandbyScreenReturnCode result =
                Nokia.StandbySettings.App.StandbyScreenApi.SetCurrentAppGraphicProvider(StandbyScreen.GetCurrentApplicationGuid());

            if (result != ElneVo.StandbyScreenReturnCode.Ok)
            {
                Logging.LogError("MyTextPage.SetAsCurrentProvider(): Failed to set Glance app graphic provider, err = " + result);
                return;
            }

            // Clear old content.
            result = Nokia.StandbySettings.App.StandbyScreenApi.ClearAppGraphic();
            if (result != ElneVo.StandbyScreenReturnCode.Ok)
            {
                Logging.LogError("MyTextPage.SetAsCurrentProvider(): Failed to clear app graphic, err = " + result);
            }

            // Reached even when clearing failed; that failure is only logged.
            if (!StandBySettingsRegistryWrapper.SBSRegistryWrapper.SaveCurrentInternalGlanceAppId((int)Common.InternalGlanceAppId.HelloWorld))
            {
                Logging.LogError("MyTextPage.SetAsCurrentProvider(): failed to save internal Glance app id");
            }
        }

        #region Selector events
        /// <summary>
        /// The selected item's integer value is cast back to TextSize, relying on the items built
        /// in InitializeTextSize carrying the enum values.
        /// </summary>
        private void TextSizeSelector_SelectionChanged(object sender, MultiValueEventArgs e)
        {
            if (e.Item != null)
            {
                if ((int)(this._textSize) != e.Item.Value)
                {
                    this._textSize = (TextSize)e.Item.Value;
                }
            }
        }

        /// <summary>
        /// Same pattern as the size handler, casting the item value to TextStyle.
        /// </summary>
        private void TextStyleSelector_SelectionChanged(object sender, MultiValueEventArgs e)
        {
            if (e.Item != null)
            {
                if ((int)(this._textStyle) != e.Item.Value)
                {
                    this._textStyle = (TextStyle)e.Item.Value;
                }
            }
        }
        #endregion

        #region Init functions
        private void InitializeTextSize()
        {
            // Each item's value is the enum's integer, so a selection maps straight back to
            // TextSize.
            TextSizeSelector.Items.Add(new MultiValueItem("Small", L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtTextSizeSmall, (int)TextSize.Small, string.Empty));
            TextSizeSelector.Items.Add(new MultiValueItem("Medium", L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtTextSizeMedium, (int)TextSize.Medium, string.Empty));
            TextSizeSelector.Items.Add(new MultiValueItem("Large", L10n.Resx.AppResources.NwwpDisplaytouchsettingsPBWordArtTextSizeLarge, (int)TextSize.Large, string.Empty));

            // Init selection
            TextSizeSelector.InitItemValue = (int)_textSize;
            TextSizeSelector.Initialize();

            TextSizeSelector.SelectionChanged += new CustomMultiValueControl.SelectionChangedDelegate(TextSizeSelector_SelectionChanged);
        }
        
        private void InitializeTextStyle()
        {    
        }
        #endregion

        #region AppBar functions
        /// <summary>
        /// Checks again for a pinned tile, so a click once a tile exists does nothing.
        /// </summary>
        private void pinToStart_Click(object sender, EventArgs e)
        {
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("MyTextPage.xaml"));

            if (tile == null)
            {
                // Update image and live tile
                UpdateImage();
                // Passing true lets UpdateLiveTile create the tile when it is missing; the button
                // is then disabled to match the check in the constructor.
                MyTextUtils.UpdateLiveTile(TextBoxContent.Text, true);
                _pinToStartButton.IsEnabled = false;
            }
        }
        #endregion

        #region Utils
        /// <summary>
        /// IsolatedStorageSettings.Add throws when the key already exists, so each key is removed
        /// first; Save then writes the values to storage.
        /// </summary>
        private void SaveSettings()
        {
            // Save settings
            IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;
            userSettings.Remove(SETTING_TEXT_CONTENT);
            userSettings.Remove(SETTING_TEXT_STYLE);
            userSettings.Remove(SETTING_TEXT_SIZE);
            userSettings.Add(SETTING_TEXT_CONTENT, TextBoxContent.Text);
            userSettings.Add(SETTING_TEXT_STYLE, _textStyle);
            userSettings.Add(SETTING_TEXT_SIZE, _textSize);
            userSettings.Save();
        }

        /// <summary>
        /// Update app graphic and/or live tile using a background thread.
        /// </summary>
        /// <param name="updateAppGraphic">Update the app graphic or not</param>
        /// <param name="updateLiveTile">Update the live tile or not</param>
        /// <param name="createLiveTileIfMissing">Create the live tile if it is not pinned yet</param>
        private void UpdateImagesInBackground(bool updateAppGraphic, bool updateLiveTile, bool createLiveTileIfMissing = false)
        {
            // With nothing to update, no worker is started.
            if (!updateAppGraphic && !updateLiveTile)
            {
                return;
            }

            // The worker thread only queues the work; BeginInvoke runs UpdateImage and the
            // TextBoxContent read on the UI dispatcher, where those UI elements can be accessed.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate(object sender, DoWorkEventArgs args)
            {
                lock (this._syncObject)
                {
                    Dispatcher dispatcher = Deployment.Current.Dispatcher;
                    dispatcher.BeginInvoke(() =>
                    {
                        if (updateAppGraphic)
                        {
                            // Update image.
                            UpdateImage();
                        }

                        if (updateLiveTile)
                        {
                            // Update live tile
                            MyTextUtils.UpdateLiveTile(TextBoxContent.Text, createLiveTileIfMissing);
                        }
                    });
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Update image using current settings
        /// </summary>
        private void UpdateImage()
        {
            // Without the API object, or when another app or internal id holds the standby screen,
            // nothing is drawn or sent.
            if (!_initialized)
                return;
            if (!IsCurrentProvider())
                return;

            if (Nokia.StandbySettings.App.StandbyScreenApi != null)
            {
                ElneVo.StandbyScreenReturnCode result;

                uint maxWidth = 0;
                uint maxHeight = 0;
                // The image is rendered at the largest size the API reports, so the text layout
                // fits the available area.
                result = Nokia.StandbySettings.App.StandbyScreenApi.GetMaxAppGraphicSize(out maxWidth, out maxHeight);

                if (result == ElneVo.StandbyScreenReturnCode.Ok)
                {
                    // Create image.
                    System.Windows.Media.Imaging.WriteableBitmap image = MyTextUtils.CreateTextImage(maxWidth, maxHeight,
                        TextBoxContent.Text, _textSize, _textStyle);

                    // When CreateTextImage returns null, the previous graphic is cleared.
                    if (image != null)
                    {
                        // Send image to Glance API
                        result = Nokia.StandbySettings.App.StandbyScreenApi.SetAppGraphic(
                            image, //Use native image
                            BitDepth.Depth3BPP,
                            0, //Don't scale
                            GraphicPersistency.Persist,
                            GraphicTransparency.NoTransparency,
                            ElneVo.VerticalAlignment.AlignmentBottom,
                            AppGraphicRefreshOption.ContentOnly);
                    }
                    else
                    {
                        // Nothing to display, delete old content.
                        result = Nokia.StandbySettings.App.StandbyScreenApi.ClearAppGraphic();
                    }

                    // Covers both the send and the clear call; either failure is only logged and
                    // the page continues.
                    if (result != ElneVo.StandbyScreenReturnCode.Ok)
                    {
                        Logging.LogError("MyTextPage.UpdateImage(): Failed to update app graphic, err = " + result);
                    }
                }
                else
                {
                    Logging.LogError("MyTextPage.UpdateImage(): Failed to query graphic max dimensions, err = " + result);
                }
            }
        }
        #endregion
    }
}
