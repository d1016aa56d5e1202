/*
 * Main window of a WPF player that connects to a PBC for a chosen record and shows its video in a
 * separate owned ShowVideo window kept centred over display_grid. It also runs the sidebar, full
 * screen, snapshots and TouchBack settings. The constructor starts the inform wall manager,
 * registers this window as the display-view controller and posts configuration notifications.
 * PlayMediaAsync acquires a display view, connects and installs an epoch-tagged status delegate.
 * The disconnect status handler clears the PBC and signals m_StopMediaFinishEvent, which
 * StopMediaAsync and StopMedia wait on. connectionEpoch goes up on every connect attempt, and
 * deferred callbacks compare it so work from an older session is dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Threading;

using NSSModel;
using PMPlayerWPF;
using PeerMedia;

namespace PMPlayerWPF
{
    /// <summary>
    /// Interaction logic for MainWindowX.xaml
    /// </summary>


    public partial class MainWindowX : Window, IPMGUIDisplayViewController, IPMPBCGUIDelegate, IInformWall
    {
        /// <summary>
        /// Win32 SetThreadExecutionState imported from kernel32. SetLastError lets
        /// Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint SetThreadExecutionState([In] uint esFlags);

        /// <summary>
        /// Set only while the settings dialog opened from btn_Click is showing. The finally block
        /// there clears it even if the dialog throws.
        /// </summary>
        internal bool TouchbackModalOpen { get; private set; }
        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read. This matters because
        /// OnSnapshotRenderedFrames reads the epoch on the wall's processing thread while
        /// PlayMediaAsync increments it on the UI thread.
        /// </summary>
        internal long TouchbackSessionEpoch => Interlocked.Read(ref connectionEpoch);
        /// <summary>
        /// Stages value as a draft and commits it with three callbacks: one saves value and the
        /// audio flag and then calls saved, one stops capture and reapplies the persisted audio
        /// setting, and one releases held inputs. TouchbackPolicy chooses which of these run.
        /// Afterwards the effective state is reported together with the current session epoch.
        /// </summary>
        internal void CommitTouchbackSettings(bool value, bool audio, Action saved)
        {
            Touchback.BeginEdit();
            Touchback.SetDraft(value);
            Touchback.Commit(v => { TouchbackSettingsStore.Save(v, audio); saved(); },
                v => { displaying_video?.StopTouchbackCapture(); ApplyPersistedAudioSetting(); },
                () => displaying_video?.ReleaseHeldInputs());
            TouchbackObservation.Effective(Touchback.Enabled, TouchbackSessionEpoch);
        }
        /// <summary>
        /// Runs the same draft-and-commit sequence, but the save callback does nothing. The value
        /// therefore takes effect without being persisted, without reapplying audio and without a
        /// TouchbackObservation report.
        /// </summary>
        internal void ApplyTouchbackSetting(bool value)
        {
            Touchback.BeginEdit();
            Touchback.SetDraft(value);
            Touchback.Commit(v => { },
                v => displaying_video?.StopTouchbackCapture(),
                () => displaying_video?.ReleaseHeldInputs());
        }
        /// <summary>
        /// Loaded from TouchbackSettingsStore in the constructor. BeginSession is called after each
        /// successful connect in PlayMediaAsync.
        /// </summary>
        internal readonly TouchbackPolicy Touchback = new TouchbackPolicy();
        NSSModel.AppSetting theSetting = null;
        /// <summary>
        /// The current video host window, or null when there is none. ShareWindow_Closing sets it
        /// back to null, which is why most uses go through ?. or a null check.
        /// </summary>
        public ShowVideo displaying_video = null;

        /// <summary>
        /// The title row is never shorter than 32 DIPs, even when the system caption height is
        /// smaller.
        /// </summary>
        const double CaptionBarMinimumHeight = 32;
        /// <summary>
        /// A 1920x1040 work area gives an initial window of 1280x693.33 DIPs.
        /// </summary>
        const double InitialWindowDesktopRatio = 2.0 / 3.0;
        /// <summary>
        /// The default sidebar is 16% of the available width, but never narrower than
        /// SidebarMinimumWidth. For example, 1280 DIPs gives 204.8.
        /// </summary>
        const double DeviceListDefaultWidthRatio = 0.16;
        const double DeviceListCollapsedWidth = 0;
        const double DeviceListSplitterWidth = 4;
        /// <summary>
        /// Remembers the last expanded sidebar width, so that showing the sidebar again or leaving
        /// full screen restores it.
        /// </summary>
        double m_DeviceListExpandedWidth;
        /// <summary>
        /// Once the user drags the splitter, ApplyDefaultDeviceListWidth stops resizing the sidebar
        /// automatically.
        /// </summary>
        bool m_DeviceListWidthChangedByUser;
        /// <summary>
        /// True while code is writing the column widths, so the splitter drag handlers ignore those
        /// changes and do not mark them as user edits.
        /// </summary>
        bool m_ApplyingDeviceListWidth;
        const string ForceDropAudioPacketNotification =
            "PM_VS_CONFIG_AUDIORENDER_OPTION_ForceDropAudioPacket";

        NSSModel.PMSystem m_System;
        PMPBCManaged m_PBC;
        object m_hPBC;
        object m_DisplayViewHandle;
        int m_DisplayMode;
        int m_DisplayId;
        NSInformWallManagerManaged m_InformWallManager;
        NSInformViewInformManaged m_InformView;
        /// <summary>
        /// Captured in the constructor. ChangeAppearance and ReleaseDisplayView compare against it
        /// to decide whether they must marshal to the UI dispatcher.
        /// </summary>
        Thread m_GuiThread;
        /// <summary>
        /// volatile so reads on any thread see the latest write. It tells a stop that this window
        /// requested apart from a disconnect that came from the receiver side.
        /// </summary>
        volatile bool m_StopMediaRequested;
        /// <summary>
        /// Set through SetCallback. ShareWindow_SizeChanged does nothing until it is set.
        /// </summary>
        NSInformWallCallbackManaged m_WallCall;
        bool sidebarHidden;
        bool fullScreen;
        /// <summary>
        /// Window state and RestoreBounds saved on entering full screen, then restored by
        /// ExitFullScreen.
        /// </summary>
        System.Windows.WindowState beforeFullScreen;
        Rect beforeFullScreenBounds;
        /// <summary>
        /// Small window that shows the sidebar again or leaves full screen. It is created, moved
        /// and hidden by UpdateRestoreOverlay.
        /// </summary>
        SidebarRestoreWindow restoreOverlay;
        /// <summary>
        /// Holds the delegate passed to EnableStatistics, so it stays reachable for as long as the
        /// window lives.
        /// </summary>
        NotificationHandler renderStatistics;



        /// <summary>
        /// The order matters. InitializeComponent must run before anything touches named elements,
        /// and the inform wall manager must exist before SetPreference and InitializeSidebarTools
        /// use it.
        /// </summary>
        public MainWindowX()
        {
            m_GuiThread = Thread.CurrentThread;


            m_System = NSSModel.PMSystem.GetDefaultPMSystem();

            this.InitializeComponent();
            // Restores the saved TouchBack value before any session starts.
            Touchback.Load(TouchbackSettingsStore.ReadTouchback());

            ApplyInitialWindowSize();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);

            this.StateChanged += new EventHandler(MainWindowStateChangeRaised);
            this.SizeChanged += MainWindow_SizeChanged;
            this.ResetUI();
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // Ctrl+T triggers scSelfTestCommand, which is bound to scSelfTest two lines below.
            scSelfTestCommand.InputGestures.Add(new KeyGesture(Key.T, ModifierKeys.Control));
            

            CommandBindings.Add(new System.Windows.Input.CommandBinding(scSelfTestCommand, scSelfTest));
            // Uses the widest frame of the .ico, so the window icon gets the highest resolution it
            // contains.
            Icon = LoadLargestIconFrame("pack://application:,,,/logo.ico");

            this.m_InformWallManager = NSInformWallManagerManaged.GetDefaultInformWallManager();
            if (m_InformWallManager == null)
            {
                Logger.OutputLog(Logger.LS_ERROR, "Create default informwall manager failed!!!");
            }
            // Each startup failure here is only logged, and construction goes on.
            bool bSuc = this.m_InformWallManager.EnableAutoChangeLayout(true);
            if (!bSuc)
            {
                Logger.OutputLog(Logger.LS_ERROR, "Enable auto change layout failed!!!");
            }
            bSuc = this.m_InformWallManager.Start();
            if (!bSuc)
            {
                Logger.OutputLog(Logger.LS_ERROR, "Start informwall manager failed!!!");
            }
            var displayViewManager = PMDisplayViewManagerManaged.defaultDisplayViewManager();
            displayViewManager.SetDisplayMode(-1);
            // Registers this window as IPMGUIDisplayViewController, so the manager can call
            // ChangeAppearance, AcquireDisplayView, ReleaseDisplayView and GetDisplayMode below.
            displayViewManager.SetDisplayViewController(this);


            // Posts the configuration once at startup. PlayMediaAsync posts it again before each
            // connect.
            SetPreference();

            InitializeSidebarTools();
        }
        void ApplyInitialWindowSize()
        {
            Width = SystemParameters.WorkArea.Width * InitialWindowDesktopRatio;
            Height = SystemParameters.WorkArea.Height * InitialWindowDesktopRatio;
        }
        /// <summary>
        /// Actual widths exist only after the first layout, so the bar heights and the default
        /// sidebar width are first computed here.
        /// </summary>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplySystemBarHeights();
            ApplyDefaultDeviceListWidth();
        }
        /// <summary>
        /// In full screen the title row and the WindowChrome caption collapse to zero, so there is
        /// no draggable caption. imFullShowBar keeps the full caption height and serves as the
        /// hover bar used by border_MouseEnter.
        /// </summary>
        void ApplySystemBarHeights()
        {
            double titleHeight = Math.Max(CaptionBarMinimumHeight,
                SystemParameters.CaptionHeight);
            imTitleRow.Height = new GridLength(
                fullScreen ? 0 : titleHeight, GridUnitType.Pixel);
            imFullShowBar.Height = titleHeight;

            WindowChrome chrome = WindowChrome.GetWindowChrome(this);
            if (chrome != null)
                chrome.CaptionHeight = fullScreen ? 0 : titleHeight;
        }
        /// <summary>
        /// Skipped after a user drag, while the sidebar is hidden, or in full screen. It prefers
        /// AppArea's laid-out width and falls back to the window width before AppArea has been
        /// measured.
        /// </summary>
        void ApplyDefaultDeviceListWidth()
        {
            if (m_DeviceListWidthChangedByUser || sidebarHidden || fullScreen)
                return;

            double availableWidth = ActualWidth;
            if (AppArea != null && AppArea.ActualWidth > 0)
                availableWidth = AppArea.ActualWidth;
            ApplyDeviceListExpandedWidth(Math.Max(
                SidebarMinimumWidth(),
                availableWidth * DeviceListDefaultWidthRatio));
        }
        /// <summary>
        /// Clamps the width to the measured minimum and gives both sidebar columns the same width.
        /// The guard flag is up for the whole write.
        /// </summary>
        void ApplyDeviceListExpandedWidth(double width)
        {
            m_ApplyingDeviceListWidth = true;
            m_DeviceListExpandedWidth = Math.Max(SidebarMinimumWidth(), width);
            tx_lists_define_main.MinWidth = SidebarMinimumWidth();
            GridLength expandedWidth = new GridLength(
                m_DeviceListExpandedWidth, GridUnitType.Pixel);
            tx_list_text_define.Width = expandedWidth;
            tx_lists_define_main.Width = expandedWidth;
            m_ApplyingDeviceListWidth = false;
        }
        /// <summary>
        /// BitmapCacheOption.OnLoad decodes all frames at once. The loop keeps the first frame with
        /// the greatest PixelWidth and returns null if the icon has no frames.
        /// </summary>
        System.Windows.Media.ImageSource LoadLargestIconFrame(string iconUri)
        {
            IconBitmapDecoder decoder = new IconBitmapDecoder(
                new Uri(iconUri, UriKind.Absolute),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapFrame largestFrame = null;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                if (largestFrame == null || frame.PixelWidth > largestFrame.PixelWidth)
                    largestFrame = frame;
            }

            return largestFrame;
        }
        /// <summary>
        /// Posts a fixed series of configuration notifications through the default notification
        /// manager. Each post carries a dictionary with a single "VALUE" key. The info dictionary
        /// is reused and cleared between posts, so each post carries only its own value. The method
        /// ends by applying the persisted audio setting.
        /// </summary>
        void SetPreference()
        {
            App.ApplyAndroidRemoteControlPorts();

            var notificationManager = NotificationManagerManaged.defaultNotificationManager();
            int options = 0x00010001;
            options = (2 << 15) | options;

            Dictionary<string, object> toValue = new Dictionary<string, object>();
            toValue["VALUE"] = options;
            notificationManager.PostNotification("PM_LanDomain_Config_AdvProtocol", toValue);
            Dictionary<string, object> info = new Dictionary<string, object>();
            uint featureOptions = 0x0EF76;
            info["VALUE"] = featureOptions;
            notificationManager.PostNotification("PM_Desktop_SupportOptions", info);
            info.Clear();
            info["VALUE"] = "VS_Audio_Receiver_Active";
            notificationManager.PostNotification("PM_VSC_VSAudioReceiver_Name", info);
            info.Clear();
            info["VALUE"] = "Decoder_AAC";
            notificationManager.PostNotification("PM_VSC_VSAudioDecoder_Name", info);

            info.Clear();
            info["VALUE"] = "PM_VS_Mode_Push";
            notificationManager.PostNotification("PM_VS_Audio_Mode", info);
            info.Clear();
            uint features = (1 << 13);
            info["VALUE"] = features;
            notificationManager.PostNotification("PM_Feature_Requirement", info);
            info.Clear();
            
            info["VALUE"] = "Default";
            notificationManager.PostNotification("PM_DESKTOP_CONFIG_AudioRenderName", info);

            info.Clear();
            // These three decoder output settings are posted with a null VALUE.
            info["VALUE"] = null;
            notificationManager.PostNotification("VS_Audio_Decoder_Output_Format", info);
            info.Clear();
            info["VALUE"] = null;
            notificationManager.PostNotification("VS_Audio_Decoder_Output_SampleRate", info);
            info.Clear();
            info["VALUE"] = null;
            notificationManager.PostNotification("VS_Audio_Decoder_Output_Channel_Count", info);

            info.Clear();
            info["VALUE"] = true;
            notificationManager.PostNotification("PM_VS_EnableVideoStreamResize", info);

            // Windows 8 reports version 6.2, so 6.2 and later select D3D11 and earlier systems
            // select D3D9. An application without a manifest can see 6.2 on later Windows, which
            // still selects D3D11.
            Version win8 = new Version(6, 2);
            string informWallRenderName;
            
            if(Environment.OSVersion.Version.CompareTo(win8) >= 0)
            {
                informWallRenderName = "D3D11";
            }
            else
            {
                informWallRenderName = "D3D9";
            }

            info.Clear();
            info["VALUE"] = informWallRenderName;
            notificationManager.PostNotification("InformWall_VideoRender_Name", info);

            info.Clear();
            info["VALUE"] = "Video_Decoder_ffmpeg_RenderingService";
            notificationManager.PostNotification("PM_VSC_VSVideoDecoder_Name", info);

            info.Clear();
            info["VALUE"] = "";
            notificationManager.PostNotification("PM_VSC_VSFilter_Name", info);

            info.Clear();
            info["VALUE"] = "VideoFrame_Render_InformView";
            notificationManager.PostNotification("PM_DESKTOP_CONFIG_FrameRenderName", info);

           

            ApplyPersistedAudioSetting();
        }
        /// <summary>
        /// The stored value means "audio on", so it is inverted: stored true posts
        /// ForceDropAudioPacket false. It is called from SetPreference, after a successful connect,
        /// and from the commit callback in CommitTouchbackSettings.
        /// </summary>
        public void ApplyPersistedAudioSetting()
        {
            bool forceDropAudioPacket = !TouchbackSettingsStore.ReadAudio();
            PMSystem.OutputDebugMessage(
                "UI - MainWindowX, ForceDropAudioPacket:" +
                forceDropAudioPacket.ToString());
            var notificationManager = NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> info = new Dictionary<string, object>();
            info["VALUE"] = forceDropAudioPacket;
            notificationManager.PostNotification(
                ForceDropAudioPacketNotification, info);
        }

        /// <summary>
        /// True from the first close attempt until teardown succeeds. Window_Closing resets it if
        /// teardown throws.
        /// </summary>
        public bool IsClosing { get; private set; }
        /// <summary>
        /// Lets the Close that Window_Closing posts after teardown go through without being
        /// cancelled again.
        /// </summary>
        bool closeApproved;
        /// <summary>
        /// True for the whole of PlayMediaAsync after the display view is acquired. It blocks
        /// snapshots, re-showing the video window, and handling of an unexpected PBC exit.
        /// </summary>
        bool connecting;
        /// <summary>
        /// Incremented once per PlayMediaAsync call, including calls that return early, so
        /// callbacks tied to any earlier attempt fail their epoch check.
        /// </summary>
        long connectionEpoch;
        /// <summary>
        /// Per-connection GUI delegate that remembers the epoch of the connect that created it.
        /// Status changes are posted to the owner's dispatcher and forwarded only if the epoch
        /// still matches. Feature callbacks allow everything and do nothing.
        /// </summary>
        sealed class PlaybackDelegate : IPMPBCGUIDelegate
        {
            readonly MainWindowX owner;
            readonly long epoch;
            public PlaybackDelegate(MainWindowX owner, long epoch)
            { this.owner = owner; this.epoch = epoch; }
            public bool CanFeatureStart(string name) { return true; }
            public void BeforeFeatureStart(string name, object handle) { }
            public void OnFeatureStatusChanged(string name, object handle, int state,
                Dictionary<string, object> info) { }
            public void OnPBCStatusChanged(object handle, int state, Dictionary<string, object> info)
            {
                owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A disconnect from epoch 3 that arrives after a new connect has moved the
                    // epoch to 4 is dropped, so it cannot clear the newer PBC.
                    if (owner.connectionEpoch == epoch)
                        ((IPMPBCGUIDelegate)owner).OnPBCStatusChanged(handle, state, info);
                }));
            }
        }
        /// <summary>
        /// The first call cancels the close and tears down asynchronously. Further calls during
        /// teardown are cancelled and ignored. The final posted Close passes because closeApproved
        /// is set.
        /// </summary>
        private async void Window_Closing(object sender,
            System.ComponentModel.CancelEventArgs e)
        {
            if (closeApproved) return;
            e.Cancel = true;
            if (IsClosing) return;
            IsClosing = true;
            ResetSnapshotAvailability();
            CloseRestoreOverlay();
            try
            {
                // Waits for any in-flight connect to finish first, so teardown does not race
                // PlayMediaAsync.
                await DeviceListControl.CancelAndWaitForConnectionAsync();
                await StopMediaAsync();
                CloseVideoWindow();
                DeviceListControl.ReleaseConnectionRecords();
                closeApproved = true;
                // Posted to the dispatcher, so this Close runs after the handler has returned, and
                // with closeApproved set it is not cancelled.
                Dispatcher.BeginInvoke(new Action(Close));
            }
            catch (Exception)
            {
                // If any teardown step throws, the flags and the overlay and snapshot state are
                // restored and an error is shown. The window stays open so the user can try again.
                IsClosing = false;
                UpdateSnapshotAvailability();
                UpdateRestoreOverlay();
                ConnectionErrorText.Show(this, PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT);
            }
        }
        
        
        public static RoutedCommand scSelfTestCommand = new RoutedCommand();
        public void scSelfTest(object sender, ExecutedRoutedEventArgs e)
        {

        }
        /// <summary>
        /// Applies the base colours, the collapse-glyph state of the sidebar toggle and a visible 4
        /// DIP splitter column.
        /// </summary>
        public void ResetUI()
        {
            imTitle.Background = new SolidColorBrush(Color.FromArgb(255, 51, 51, 51));
            imToolBar.Background = Brushes.Transparent;
            display_grid.Background = new SolidColorBrush(Color.FromArgb(255, 17, 17, 17));

            ExtendButton.Style = (System.Windows.Style)FindResource("FigmaToggleButtonStyle");
            ToggleInGlyph.Visibility = System.Windows.Visibility.Visible;
            ToggleOutGlyph.Visibility = System.Windows.Visibility.Collapsed;
            DeviceListSplitterColumn.Width = new GridLength(DeviceListSplitterWidth, GridUnitType.Pixel);
            DeviceListSplitter.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Shows the video window again on Normal or Maximized. It is the counterpart of the
        /// MinimizeButton branch that hides it, and it is skipped while connecting, closing or not
        /// playing.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == System.Windows.WindowState.Normal ||
                WindowState == System.Windows.WindowState.Maximized)
            {
                if(displaying_video != null && isPlaying() && !connecting && !IsClosing)
                {
                    displaying_video.Show();
                    UpdateRestoreOverlay();
                }
            }
        }
        /// <summary>
        /// Enforces a 500x500 minimum by writing Width and Height back, then recomputes the bar
        /// heights and the default sidebar width for the new size.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var wnd = (Window)sender;
            Console.WriteLine(" MainWinowX,width= {0} and height = {1} ", wnd.Width, wnd.Height);
            if (wnd.Width < 500)
            {
                this.Width = 500;
            }
            if (wnd.Height < 500)
            {
                this.Height = 500;
            }
            ApplySystemBarHeights();
            ApplyDefaultDeviceListWidth();
        }

        /// <summary>
        /// Minimizing suspends TouchBack input on the video window. The maximize and restore
        /// buttons are swapped to match the state.
        /// </summary>
        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Minimized &&
                displaying_video != null)
            {
                displaying_video.SuspendTouchbackInput();
            }
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                // use the only border to let the user know the window is maximized
                this.MainWindowBorder.BorderThickness = new Thickness(fullScreen ? 0 : 8);
                // hide maximized button
                this.RestoreButton.Visibility = Visibility.Visible;
                this.MaximizeButton.Visibility = Visibility.Collapsed;

            }
            else
            {
                this.MainWindowBorder.BorderThickness = new Thickness(0);
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.MaximizeButton.Visibility = Visibility.Visible;
              
            }
        }

        public void SetSliderValue(double value)
        {
            Console.WriteLine("slider value= {0} ",value);   
        }

        /// <summary>
        /// Dispatches on the sender. The close buttons go through SystemCommands.CloseWindow and so
        /// reach Window_Closing and its asynchronous teardown.
        /// </summary>
        private void btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            if (sender == this.CloseButton)
            {
                PMSystem.OutputDebugMessage(
                    "UI - Mainwindow , btn_Click, CloseButton");
                SystemCommands.CloseWindow(this);
            }
            else if (sender == this.MaximizeButton)
            {
                // Moves to the origin before maximizing.
                this.Left = 0;
                this.Top = 0;
                SystemCommands.MaximizeWindow(this);
            }
            else if (sender == this.MinimizeButton)
            {
                if (displaying_video != null)
                {
                    // The video window is a separate window, so it is hidden explicitly here.
                    // MainWindow_StateChanged shows it again.
                    displaying_video.Hide();
                }
                SystemCommands.MinimizeWindow(this);
            }
            else if (sender == this.RestoreButton)
            {
                SystemCommands.RestoreWindow(this);
            }

            else if (sender == this.PinButton)
            {
                if (!this.Topmost)
                {
                    this.Topmost = true;
                }
                else
                {
                    this.Topmost = false;
                }
            }
            else if (sender == CloseButton1)
            {
                PMSystem.OutputDebugMessage(
                    "UI - Mainwindow , btn_Click, CloseButton");
                SystemCommands.CloseWindow(this);
            }

            else if (sender == this.PinButton1)
            {
                if (!this.Topmost)
                {
                    this.Topmost = true;
                }
                else
                {
                    this.Topmost = false;
                }
            }
            else if (sender == FullButton || sender == FullButton1)
            {
                ToggleFullScreen();
            }
            else if (sender == ExtendButton)
            {
                ToggleSidebar();
            }
            else if (sender == SnapshotButton)
            {
                CaptureSnapshot();
            }
            else if (sender == SettingButton)
            {
                // TouchBack input is suspended while the settings dialog is modal.
                // TouchbackModalOpen lets other code see that the dialog is up.
                TouchbackModalOpen = true;
                displaying_video?.SuspendTouchbackInput();
                try
                {
                    var dialog = new SettingsDialog { Owner = this };
                    if (displaying_video?.TouchbackError != null)
                        dialog.ShowSettingsError(
                            "TouchBack input remains paused because release failed. Please retry Ok or reconnect.");
                    dialog.ShowDialog();
                }
                finally { TouchbackModalOpen = false; }
            }
        }


        /// <summary>
        /// Blocks re-entry while the save or result dialogs are open.
        /// </summary>
        bool snapshotBusy;
        /// <summary>
        /// Set only by OnSnapshotRenderedFrames once frames have rendered for the current session.
        /// Every ResetSnapshotAvailability and a failed save clear it.
        /// </summary>
        bool snapshotFrameReady;

        /// <summary>
        /// Flow: check the gate, mark busy, reserve the next numbered path, let the wall manager
        /// write the PNG, then show the result dialog. The finally block always clears busy and
        /// re-evaluates the button.
        /// </summary>
        void CaptureSnapshot()
        {
            if (!CanCaptureSnapshot()) return;
            snapshotBusy = true;
            UpdateSnapshotAvailability();
            string filePath = null;
            try
            {
                string archiveFolder = GetSnapshotArchiveFolder();
                Directory.CreateDirectory(archiveFolder);
                filePath = GetNextSnapshotPath(archiveFolder);
                if (m_InformWallManager == null ||
                    !m_InformWallManager.SaveSnapshotPng(filePath))
                {
                    // Clearing readiness disables the button until the statistics callback reports
                    // another rendered frame.
                    snapshotFrameReady = false;
                    // Remove only the reserved path on failure; completed
                    // successful snapshots must never be deleted here.
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                        File.Delete(filePath);
                    MessageBox.Show(
                        "Unable to capture snapshot. Please make sure video is playing.",
                        "SynCast Remote - View & Control", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                var dialog = new SnapshotCapturedDialog(
                    filePath, GetSnapshotDisplayPath(filePath)) { Owner = this };
                dialog.ShowDialog();
            }
            catch (Exception exception)
            {
                // Any exception, including failures creating the folder or writing the file, is
                // logged and shown as a generic warning.
                Logger.OutputLog(Logger.LS_ERROR,
                    "Capture snapshot failed: " + exception.Message);
                MessageBox.Show("Unable to save snapshot.", "SynCast Remote - View & Control",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                snapshotBusy = false;
                UpdateSnapshotAvailability();
            }
        }
        /// <summary>
        /// Uses the Pictures known folder, or UserProfile\Pictures if that path is empty, with a
        /// SynRemote subfolder.
        /// </summary>
        static string GetSnapshotArchiveFolder()
        {
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(pictures))
                pictures = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            return Path.Combine(pictures, "SynRemote");
        }
        /// <summary>
        /// Scans SNAP_&lt;local date&gt;_*.png and returns one more than the highest numeric
        /// suffix. For example, 001 and 007 give 008, and an empty folder gives 001. Suffixes that
        /// do not parse are ignored. The "000" format pads to at least three digits, so 999 is
        /// followed by 1000.
        /// </summary>
        static string GetNextSnapshotPath(string archiveFolder)
        {
            string date = DateTime.Now.ToString("yyyyMMdd");
            string prefix = "SNAP_" + date + "_";
            int next = 1;
            if (Directory.Exists(archiveFolder))
            {
                foreach (string existing in Directory.GetFiles(archiveFolder, prefix + "*.png"))
                {
                    string name = Path.GetFileNameWithoutExtension(existing);
                    int number;
                    if (name != null && name.StartsWith(prefix) &&
                        int.TryParse(name.Substring(prefix.Length), out number) && number >= next)
                        next = number + 1;
                }
            }
            return Path.Combine(archiveFolder, prefix + next.ToString("000") + ".png");
        }
        /// <summary>
        /// Builds user-facing text from the file name alone. It is shown in the dialog and is not
        /// used for file access.
        /// </summary>
        static string GetSnapshotDisplayPath(string snapshotPath)
        {
            return "This PC/Pictures/SynRemote/" + Path.GetFileName(snapshotPath);
        }
        private void btn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            
        }

        private void btn_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            
        }

        private void btnVideo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("video is pressed");
        }

        private void btnLibrary_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("library is pressed");
        }

        public void ResetPlay(string vidpid)
        {

        }
        /// <summary>
        /// Enters full screen only when not already in it, because ToggleFullScreen would otherwise
        /// leave it.
        /// </summary>
        public void setFull()
        {
            if (!fullScreen)
                ToggleFullScreen();
        }
        public void setNormal()
        {
            ExitFullScreen();
        }
        private void showBorderButton(bool isVisible)
        {
            if (isVisible)
            {
                this.PinButton1.Visibility = System.Windows.Visibility.Visible;
                this.FullButton1.Visibility = System.Windows.Visibility.Visible;
                this.CloseButton1.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.PinButton1.Visibility = System.Windows.Visibility.Collapsed;
                this.FullButton1.Visibility = System.Windows.Visibility.Collapsed;
                this.CloseButton1.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// A zero-height title row means full screen. Hovering the hidden bar darkens it and shows
        /// the pin, full-screen and close buttons.
        /// </summary>
        private void border_MouseEnter(object sender, MouseEventArgs e)
        {
            var height = new GridLength(0);
            if (imTitleRow.Height == height)
            {
                

                this.imFullShowBar.Background = new SolidColorBrush(Colors.Black) { Opacity = 0.5 };

                this.showBorderButton(true);
            }
            Console.WriteLine("border_MouseEnter ----------------------------------------------------> ");
        }

        private void border_MouseLeave(object sender, MouseEventArgs e)
        {
            var height = new GridLength(0);

            if (imTitleRow.Height == height)
            {
                
                // Nearly transparent rather than null. A non-null brush keeps the bar hit-testable
                // in WPF, so MouseEnter can fire again.
                this.imFullShowBar.Background = new SolidColorBrush(Colors.Black) { Opacity = 0.01 };

                this.showBorderButton(false);
            }
            Console.WriteLine("border_MouseLeave ----------------------------------------------------> ");
        }

        private void WindowPositionChanged(object sender, EventArgs e)
        {
            reSizeShowVideoWindow();
        }
        /// <summary>
        /// Called on the UI thread, so both Dispatcher.Invoke calls run synchronously. UpdateLayout
        /// makes ActualWidth and ActualHeight current before the video window is sized to the grid
        /// and centred on it.
        /// </summary>
        private void reSizeShowVideoWindow()
        {
            if (displaying_video != null)
            {
                // Once the target rect of video window is determined, update size and position of video window

                this.display_grid.Dispatcher.Invoke(() =>
                {
                    this.display_grid.UpdateLayout();
                    this.display_grid.Dispatcher.Invoke(() =>
                    {
                        displaying_video.SetSize(display_grid.ActualWidth, display_grid.ActualHeight);
                        Point pointToScreen = display_grid.PointToScreen(new Point(0, 0));
                        var presentationSource = PresentationSource.FromVisual(display_grid);
                        if (presentationSource != null)
                        {
                            // PointToScreen returns device pixels and the window position is set
                            // in DIPs. At 150% scaling, (300,150) becomes (200,100).
                            pointToScreen = presentationSource.CompositionTarget.TransformFromDevice.Transform(pointToScreen);
                        }
                        // Centres whatever size the video window ended up with. A 800-wide grid at
                        // x=100 with a 780-wide window puts it at x=110.
                        var x = pointToScreen.X + (display_grid.ActualWidth - displaying_video.Width) / 2;
                        var y = pointToScreen.Y + (display_grid.ActualHeight - displaying_video.Height) / 2;
                        displaying_video.SetPosition(x, y);
                    });
                });
                
            }
            UpdateRestoreOverlay();
        }
        private void WindowSizeChanged(object sender, EventArgs e)
        {
            reSizeShowVideoWindow();
            UpdateRestoreOverlay();
        }
        /// <summary>
        /// A resize clears snapshot readiness, so the button stays disabled until a frame is
        /// reported after the resize.
        /// </summary>
        void DisplayGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResetSnapshotAvailability();
            reSizeShowVideoWindow();
        }
        /// <summary>
        /// User drag: the splitter's result becomes the remembered width and is mirrored to the
        /// text column. Changes made by code are ignored through the guard flag.
        /// </summary>
        void DeviceListSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (m_ApplyingDeviceListWidth) return;
            m_DeviceListWidthChangedByUser = true;
            m_DeviceListExpandedWidth = tx_lists_define_main.ActualWidth;
            GridLength expandedWidth = new GridLength(
                m_DeviceListExpandedWidth, GridUnitType.Pixel);
            tx_list_text_define.Width = expandedWidth;
            reSizeShowVideoWindow();
        }
        void DeviceListSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (m_ApplyingDeviceListWidth) return;
            m_DeviceListWidthChangedByUser = true;
            m_DeviceListExpandedWidth = tx_lists_define_main.ActualWidth;
            GridLength expandedWidth = new GridLength(
                m_DeviceListExpandedWidth, GridUnitType.Pixel);
            tx_list_text_define.Width = expandedWidth;
            reSizeShowVideoWindow();
        }
        #region PMPlayerWPF.PMPlayerAppWindowController

        /// <summary>
        /// Steps: bump the epoch, validate the video window, acquire a display view, post the
        /// configuration, yield, connect, install an epoch-tagged delegate, yield again, then apply
        /// the audio setting. The epoch is bumped before the early returns, so even a rejected
        /// attempt invalidates earlier callbacks.
        /// </summary>
        public async System.Threading.Tasks.Task<PMPlayerError> PlayMediaAsync(
            BelongingsRecordManaged record, string pbcName,
            System.Threading.CancellationToken token)
        {
            ResetSnapshotAvailability();
            long epoch = Interlocked.Increment(ref connectionEpoch);
            DeviceListControl?.BeginTouchbackEpoch(epoch);
            displaying_video?.BeginTouchbackSession(epoch);
            if (token.IsCancellationRequested || IsClosing)
                return PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;
            if (displaying_video == null || displaying_video.GetWindowHandle() == System.IntPtr.Zero)
                return PMPlayerError.PM_PLAYER_ERROR_PBC_WINDOW_INVALID;
            // Returns WINDOW_INVALID if the wall manager provides no view. The handle is kept so
            // AcquireDisplayView can hand it back.
            object viewHandle = new AcquireDisplayHelper(m_InformWallManager).AcquireDisplayView();
            if (viewHandle == null)
                return PMPlayerError.PM_PLAYER_ERROR_PBC_WINDOW_INVALID;
            m_DisplayViewHandle = viewHandle;
            m_InformView = m_InformWallManager.GetInformViewInform(viewHandle);
            // Links the video window's handle to the view ID for the application.
            App.GetDefaultApp().SetCurrentDisplayView(displaying_video.GetWindowHandle(), (int)m_InformView.ID);
            SetPreference();
            PMPBCManaged playback = null;
            var error = PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;
            connecting = true;
            try
            {
                // Let the connecting page establish and render before the
                // synchronous PBC/session call occupies the shared UI path.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                if (token.IsCancellationRequested || IsClosing)
                    return PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;

                error = m_System.m_PMPlayer.Connect(record, pbcName, ref playback);
                // A SUCCESS result with a null PBC is reported as PBC_CONNECT, so callers never
                // get SUCCESS without a playback object.
                if (error != PMPlayerError.PM_PLAYER_ERROR_SUCCESS || playback == null)
                    return error == PMPlayerError.PM_PLAYER_ERROR_SUCCESS ?
                        PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT : error;

                m_PBC = playback;
                Touchback.BeginSession();
                m_hPBC = m_PBC.GetHandle();
                // The epoch captured above ties this delegate's callbacks to this attempt only.
                m_PBC.SetGUIDelegate(new PlaybackDelegate(this, epoch));

                // Yield once more so the video window receives its first usable
                // layout before the receiver completes PBC and session setup.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Input);
                // If a status callback or a stop replaced or cleared m_PBC during the yield, this
                // attempt is abandoned.
                if (m_PBC != playback)
                    return PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;
                if (token.IsCancellationRequested || IsClosing)
                {
                    // Cancellation after a successful connect must tear down the live PBC, not
                    // just return.
                    await StopMediaAsync();
                    return PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;
                }
                ApplyPersistedAudioSetting();

                return error;
            }
            finally
            {
                // Runs on every exit path. When no PBC remains, the view acquired above is
                // released. execReleaseDisplayView ignores a view that is already gone.
                if (m_PBC == null && m_InformView != null)
                    execReleaseDisplayView((int)m_InformView.ID);
                connecting = false;
            }
         }
        /// <summary>
        /// Shared, so a second StopMediaAsync caller awaits the teardown already in progress
        /// instead of disconnecting again.
        /// </summary>
        Task stopTask = Task.CompletedTask;
        /// <summary>
        /// Set by OnPBCStatusChanged when the current PBC reports 1004 or 1007.
        /// </summary>
        AutoResetEvent m_StopMediaFinishEvent = new AutoResetEvent(false);

        /// <summary>
        /// Disconnects, then waits up to 10 seconds on a pool thread for the status handler's
        /// signal. A timeout throws TimeoutException to the awaiting caller, such as
        /// Window_Closing. m_PBC is cleared only if it is still the object stopped here.
        /// </summary>
        public async Task StopMediaAsync()
        {
            ResetSnapshotAvailability();
            // A concurrent caller only waits. The caller that started the stop does the view
            // release.
            if (!stopTask.IsCompleted) { await stopTask; return; }
            if (m_PBC == null) return;
            PMPBCManaged stopping = m_PBC;
            displaying_video?.SuspendTouchbackInput();
            m_StopMediaRequested = true;
            // Reset comes before Disconnect so only a signal raised for this disconnect ends the
            // wait. Resetting later could discard a fast callback's signal.
            m_StopMediaFinishEvent.Reset();
            m_System.m_PMPlayer.Disconnect(stopping);
            stopTask = Task.Run(() =>
            {
                if (!m_StopMediaFinishEvent.WaitOne(TimeSpan.FromSeconds(10)))
                    throw new TimeoutException("Playback teardown did not complete.");
            });
            try
            {
                await stopTask;
                if (m_PBC == stopping) { m_PBC = null; m_hPBC = null; }
                if (m_InformView != null)
                    execReleaseDisplayView((int)m_InformView.ID);
            }
            finally { m_StopMediaRequested = false; }
        }
        /// <summary>
        /// Synchronous variant used by ShareWindow_Closing. It blocks the calling thread with no
        /// timeout until the status handler signals.
        /// </summary>
        public void StopMedia()
        {
            ResetSnapshotAvailability();
            if (m_PBC == null) { return; }
            displaying_video?.SuspendTouchbackInput();
            m_StopMediaRequested = true;
            // if disconnected by GUI, we should wait for receiver status changing to finish GUI's work
            // otherwise, dead lock maybe happened if GUI's work depend on receiver's work
            m_StopMediaFinishEvent.Reset();
            this.m_System.m_PMPlayer.Disconnect(m_PBC);
            NSSModelUtils.Wait(m_StopMediaFinishEvent, NSSModelUtils.InfiniteTimeout);
            if (m_InformView != null)
                execReleaseDisplayView((int)m_InformView.ID);
            m_StopMediaRequested = false;
        }
        public int GetCurrentDisplayID()
        {
            return m_DisplayId;
        }
        /// <summary>
        /// True whenever a PBC object is held, including the stretch of PlayMediaAsync after
        /// Connect returns.
        /// </summary>
        public bool isPlaying()
        {
            if (m_PBC != null)
            {
                return true;
            }
            else { return false; }
        }







        #endregion
        #region PMPlayerWPF.ShowVideoController
        /// <summary>
        /// Closing an existing window runs ShareWindow_Closing, which stops playback and
        /// unregisters the wall, before the replacement is built. The method then blocks until the
        /// new window has an HWND. The size, closing and wall hooks are attached only after that.
        /// </summary>
        public void ShowVideoWindow(double width, double height, double x, double y)
        {
            if (displaying_video != null)
            {
                displaying_video.Close();
                displaying_video = null;
            }
            displaying_video = new ShowVideo();
            displaying_video.Owner = this;
            reSizeShowVideoWindow();
            displaying_video.Show();
            UpdateRestoreOverlay();
            
            NSSModelUtils.IsSignaledCallback IsSignaled = new NSSModelUtils.IsSignaledCallback(CheckWinLoad);
            NSSModelUtils.Wait(IsSignaled, NSSModelUtils.InfiniteTimeout);


            //Set the size Changed handler
            displaying_video.SizeChanged += (a, b) => { ShareWindow_SizeChanged(); };
            displaying_video.imClientArea.SizeChanged += (a, b) => { ShareWindow_SizeChanged(); };
            displaying_video.Closing += new System.ComponentModel.CancelEventHandler(ShareWindow_Closing);

            // Registered only after the HWND exists, so GetWallWindowHandle returns a real handle.
            m_InformWallManager.SetInformWall(this);
            
        }
        /// <summary>
        /// Close raises ShareWindow_Closing, which stops media and clears displaying_video.
        /// </summary>
        public void CloseVideoWindow()
        {
            ResetSnapshotAvailability();
            CloseRestoreOverlay();
            if (displaying_video == null) { return; }
            displaying_video.Close();
        }
        #endregion
        #region Window events
        /// <summary>
        /// Stops synchronously if a PBC is held, unregisters this window as the inform wall and
        /// drops the reference.
        /// </summary>
        void ShareWindow_Closing(object sender, EventArgs e)
        {
            ResetSnapshotAvailability();
            CloseRestoreOverlay();
            if (isPlaying())
                StopMedia();

            m_InformWallManager.SetInformWall(null);

            displaying_video = null;
        }

        /// <summary>
        /// Reports the client area in device pixels with origin 0,0. The int casts truncate, so
        /// 1199.6 becomes 1199.
        /// </summary>
        void ShareWindow_SizeChanged()
        {
            if (m_WallCall == null) return;

            Size drawingSize = GetElementPixelSize(displaying_video.imClientArea);
            

            NSRectManaged rect = new NSRectManaged(0, 0, (int)drawingSize.Width, (int)drawingSize.Height);
            Console.WriteLine("ShareWindow_SizeChanged W = {0} H = {1} !!!", drawingSize.Width, drawingSize.Height);
            m_WallCall.WallSizeChanged(rect);
           
        }
        /// <summary>
        /// Predicate polled by NSSModelUtils.Wait in ShowVideoWindow until the video window has a
        /// handle.
        /// </summary>
        bool CheckWinLoad()
        {
            if (displaying_video.GetWindowHandle() != IntPtr.Zero)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region IPMGUIDisplayViewController


        /// <summary>
        /// Mode changes requested through the controller are always refused.
        /// </summary>
        bool IPMGUIDisplayViewController.ChangeDisplayMode(int NewModeID)
        {
            return false;
        }

        /// <summary>
        /// Off the GUI thread, Dispatcher.Invoke runs the call synchronously and the result comes
        /// back through the captured noerr.
        /// </summary>
        bool IPMGUIDisplayViewController.ChangeAppearance(int ViewID, Dictionary<string, object> Info)
        {
            bool noerr = true;
            if (Thread.CurrentThread == m_GuiThread)
            {
                return m_InformWallManager.ChangeAppearance(ViewID, Info);
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    noerr = m_InformWallManager.ChangeAppearance(ViewID, Info);
                }
                );
            }

            return noerr;
        }

        /// <summary>
        /// Succeeds only for the single view that PlayMediaAsync acquired, and returns the handle
        /// stored there.
        /// </summary>
        bool IPMGUIDisplayViewController.AcquireDisplayView(int ViewID, ref object ViewHandle)
        {

            if (m_InformView == null) { return false; }
            if (m_InformView.ID != ViewID) { return false; }
            ViewHandle = m_DisplayViewHandle;

            return true;
        }

        /// <summary>
        /// Off-thread release requests are marshalled synchronously onto the dispatcher.
        /// </summary>
        void IPMGUIDisplayViewController.ReleaseDisplayView(int ViewID)
        {
            if (Thread.CurrentThread == m_GuiThread)
            {
                execReleaseDisplayView(ViewID);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new ReleaseDisplayViewInGUIThread(execReleaseDisplayView), ViewID);
            }
        }
        delegate void ReleaseDisplayViewInGUIThread(int ViewID);
        /// <summary>
        /// Returns 0 while auto layout is on, which the constructor enables. Otherwise it returns
        /// the manager's current layout.
        /// </summary>
        int IPMGUIDisplayViewController.GetDisplayMode()
        {
            if (m_InformWallManager.IsAutoChangeLayout())
            {
                return 0;
            }
            else
            {
                return m_InformWallManager.GetCurrentLayout();
            }

        }

        /// <summary>
        /// Releases only the currently held view ID and clears both fields. Repeat calls for the
        /// same ID then return early, so the several release paths can overlap without harm.
        /// </summary>
        void execReleaseDisplayView(int ViewID)
        {
            if (m_InformView == null)
            {
                return;
            }
            if (m_InformView.ID != ViewID)
            {
                return;
            }
            PMSystem.OutputDebugMessage("execReleaseDisplayView enter");

            NSSModel.ReleaseDisplayHelper releaseDisplayHelper = new NSSModel.ReleaseDisplayHelper(m_InformWallManager);
            releaseDisplayHelper.ReleaseDisplayView(ViewID);
            m_InformView = null;
            m_DisplayViewHandle = null;
            
        }
        #endregion

        #region PMPBCGUIDelegate


        bool IPMPBCGUIDelegate.CanFeatureStart(string FeatureName)
        {
            return true;
        }

        void IPMPBCGUIDelegate.BeforeFeatureStart(string FeatureName, object FeatureHandle)
        {


        }

        void IPMPBCGUIDelegate.OnFeatureStatusChanged(string FeatureName, object FeatureHandle, int State, Dictionary<string, object> Info)
        {


        }

        /// <summary>
        /// Calls off the UI thread are re-posted to the dispatcher. Only states 1004 and 1007 are
        /// handled, and only for the handle of the current PBC.
        /// </summary>
        void IPMPBCGUIDelegate.OnPBCStatusChanged(object PBCHandle, int State, Dictionary<string, object> Info)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    ((IPMPBCGUIDelegate)this).OnPBCStatusChanged(
                        PBCHandle, State, Info)));
                return;
            }
            switch (State)
            {
                case 1004:// PM_STATE_PBC_CONFIRM_START_FAILURE
                case 1007: //PM_STATE_PBC_BE_DISCONNECTED);
                    {
                        if (m_hPBC == null) { return; }
                        if (!object.Equals(m_hPBC, PBCHandle)) { return; }
                        // Captured before the state is cleared: a disconnect nobody requested is
                        // treated as an external exit.
                        bool unexpected = !m_StopMediaRequested;
                        displaying_video?.InvalidateTouchbackSession();
                        m_PBC = null;
                        ResetSnapshotAvailability();
                        m_hPBC = null;
                        // Releases StopMediaAsync's wait or StopMedia's wait after the PBC fields
                        // are already cleared.
                        m_StopMediaFinishEvent.Set();
                        // A receiver restart externally terminates the PBC while
                        // this utility still owns its video window. Unwind that
                        // abandoned session and return to the discovery state.
                        if (unexpected)
                        {
                            // The deferred check runs recovery only if no new connect has started
                            // and nothing has reconnected since this exit.
                            long stoppedEpoch = connectionEpoch;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!IsClosing && !connecting && m_PBC == null &&
                                    connectionEpoch == stoppedEpoch)
                                    HandleUnexpectedPBCExit();
                            }));
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Returns to the discovery state: closes the video window, releases the view, unregisters
        /// the wall and tells the device list to reset and refresh.
        /// </summary>
        void HandleUnexpectedPBCExit()
        {
            PMSystem.OutputDebugMessage(
                "UI - MainWindowX, unexpected PBC exit; return to discovery state");
            if (displaying_video != null)
                CloseVideoWindow();
            if (m_InformView != null)
                execReleaseDisplayView((int)m_InformView.ID);
            m_DisplayViewHandle = null;
            m_InformView = null;
            m_InformWallManager.SetInformWall(null);
            if (DeviceListControl != null)
                DeviceListControl.ResetPlaybackStateAndRefreshDiscovery();
        }
        #endregion

        #region IInformWall Member


        /// <summary>
        /// Returns the video window's handle, or zero when there is no video window.
        /// </summary>
        public nint GetWallWindowHandle()
        {
            if (this.displaying_video != null)
            {
                return this.displaying_video.GetWindowHandle();
            }
            else
            {
                return IntPtr.Zero;
            }
        }
        #endregion
        #region IInformWall Member

        public void LayoutDidChanged(int type)
        {
            
        }

        public void ViewAcquired(NSInformViewInformManaged viewInform)
        {
            
        }

        public void ViewRelease(NSInformViewInformManaged viewInform)
        {
            
        }

        public void ViewAppearanceChanged(NSInformViewInformManaged viewInform)
        {
            
        }

        /// <summary>
        /// Reports the video client area in device pixels, or 0x0 when there is no video window.
        /// </summary>
        public NSRectManaged GetWallRect()
        {
            Size size = new Size(0, 0);
            if (displaying_video != null)
            {
                size = this.GetElementPixelSize(displaying_video.imClientArea);
            }

            return new NSRectManaged(0, 0, (int)size.Width, (int)size.Height);
        }

        /// <summary>
        /// Stored for ShareWindow_SizeChanged, which forwards size changes through it.
        /// </summary>
        public void SetCallback(NSInformWallCallbackManaged callback)
        {
            m_WallCall = callback;
        }
        #endregion

        /// <summary>
        /// Converts RenderSize from DIPs to device pixels. If the element has no presentation
        /// source, a temporary HwndSource supplies the transform and is then disposed. 800x450 at
        /// 125% gives 1000x562.5.
        /// </summary>
        public Size GetElementPixelSize(System.Windows.UIElement element)
        {
            Matrix transformToDevice = new Matrix();
            PresentationSource source = PresentationSource.FromVisual(element);
            if (source != null)
            {
                transformToDevice = source.CompositionTarget.TransformToDevice;
            }
            else
            {
                using (HwndSource hwndSource = new HwndSource(new HwndSourceParameters()))
                {
                    transformToDevice = hwndSource.CompositionTarget.TransformToDevice;
                }
            }

            if (element.DesiredSize == new Size())
            {
                element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            }

            Size pixelSize = (Size)transformToDevice.Transform((Vector)element.RenderSize);
            return pixelSize;
        }
        /// <summary>
        /// Measures a copy of the sidebar label in its own font, then adds 16 for the tool columns
        /// and 96 for the rest. A 73.2-wide label gives ceil 74 + 16 + 96 = 186.
        /// </summary>
        double SidebarMinimumWidth()
        {
            TextBlock measuredLabel = new TextBlock
            {
                Text = DeviceListLabel.Text,
                FontFamily = DeviceListLabel.FontFamily,
                FontSize = DeviceListLabel.FontSize,
                FontWeight = DeviceListLabel.FontWeight
            };
            measuredLabel.Measure(new Size(double.PositiveInfinity, 48));
            double toolColumns = Math.Ceiling(measuredLabel.DesiredSize.Width) + 16;
            double sidebarContent = toolColumns + 96;
            return sidebarContent;
        }
        /// <summary>
        /// The snapshot button starts disabled until frames render. Frame statistics are registered
        /// with the wall manager. The Escape handler uses PreviewKeyDown, which tunnels from the
        /// window first, so child controls cannot consume the key before it.
        /// </summary>
        void InitializeSidebarTools()
        {
            SnapshotButton.IsEnabled = false;
            // The SDK exposes this processing thread's native D3D frame count as
            // a Dictionary<string, object>; its key is FrameCount.
            renderStatistics = OnSnapshotRenderedFrames;
            m_InformWallManager.EnableStatistics(true, renderStatistics);
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && fullScreen)
                {
                    ExitFullScreen();
                    e.Handled = true;
                }
            };
            ApplySidebarLayout();
        }
        /// <summary>
        /// Copies m_PBC and the epoch on the processing thread, then compares them again on the
        /// dispatcher. A frame report from a session that has since ended never enables the button.
        /// </summary>
        void OnSnapshotRenderedFrames(Dictionary<string, object> data)
        {
            // This method runs on the wall's D3D processing thread.
            PMPBCManaged playback = m_PBC;
            long epoch = TouchbackSessionEpoch;
            object frames;
            if (playback == null || data == null ||
                !data.TryGetValue("FrameCount", out frames) ||
                Convert.ToInt64(frames) <= 0 || Dispatcher.HasShutdownStarted)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsClosing || epoch != TouchbackSessionEpoch || playback != m_PBC)
                    return;
                snapshotFrameReady = true;
                UpdateSnapshotAvailability();
            }));
        }
        /// <summary>
        /// Every condition must hold: not closing, connecting, stopping or busy, a rendered frame
        /// seen, and a PBC, a view and a visible video window all present.
        /// </summary>
        bool CanCaptureSnapshot()
        {
            return !IsClosing && !connecting && !m_StopMediaRequested && !snapshotBusy &&
                   snapshotFrameReady &&
                   m_PBC != null && m_InformView != null && displaying_video != null &&
                   displaying_video.IsVisible;
        }
        /// <summary>
        /// The automation help text follows the enabled state, so assistive tools say why the
        /// button is unavailable.
        /// </summary>
        void UpdateSnapshotAvailability()
        {
            SnapshotButton.IsEnabled = CanCaptureSnapshot();
            AutomationProperties.SetHelpText(SnapshotButton,
                SnapshotButton.IsEnabled ?
                "Capture the current video frame" :
                "Snapshot requires a rendered video frame");
        }
        /// <summary>
        /// Called on every session, layout or close change, so readiness must be earned again by a
        /// new frame report.
        /// </summary>
        void ResetSnapshotAvailability()
        {
            snapshotFrameReady = false;
            UpdateSnapshotAvailability();
        }
        /// <summary>
        /// The current width is saved before hiding, and only while the sidebar actually has width.
        /// Showing it again reuses that width.
        /// </summary>
        void ToggleSidebar()
        {
            if (!sidebarHidden && tx_lists_define_main.ActualWidth > 0)
                m_DeviceListExpandedWidth = tx_lists_define_main.ActualWidth;
            sidebarHidden = !sidebarHidden;
            displaying_video?.SuspendTouchbackInput();
            ApplySidebarLayout();
        }
        /// <summary>
        /// A width below the minimum is raised, so a remembered 150 with a minimum of 186 gives
        /// 186. UpdateLayout runs before reSizeShowVideoWindow so the grid's new size is already
        /// measured.
        /// </summary>
        void ApplySidebarLayout()
        {
            // Hiding physically leaves the shared layout region and widens the
            // video container.
            bool visible = !sidebarHidden && !fullScreen;
            tx_lists_grid_main.Visibility = visible ?
                Visibility.Visible : Visibility.Collapsed;
            tx_lists_define_main.MinWidth = visible ? SidebarMinimumWidth() : 0;
            tx_lists_define_main.Width = new GridLength(
                visible ? Math.Max(SidebarMinimumWidth(),
                    m_DeviceListExpandedWidth) : DeviceListCollapsedWidth);
            tx_list_text_define.Width = new GridLength(
                visible ? tx_lists_define_main.Width.Value : DeviceListCollapsedWidth);
            DeviceListSplitterColumn.Width = new GridLength(
                visible ? DeviceListSplitterWidth : 0);
            DeviceListSplitter.Visibility = visible ?
                Visibility.Visible : Visibility.Collapsed;
            UpdateLayout();
            reSizeShowVideoWindow();
            UpdateRestoreOverlay();
        }
        /// <summary>
        /// Saves the state and RestoreBounds, then covers the whole monitor the window is on,
        /// taskbar area included. Screen bounds are in device pixels and are converted to DIPs, so
        /// 2560x1440 at 200% gives 1280x720.
        /// </summary>
        void ToggleFullScreen()
        {
            if (fullScreen) { ExitFullScreen(); return; }
            beforeFullScreen = WindowState;
            beforeFullScreenBounds = RestoreBounds;
            fullScreen = true;
            displaying_video?.SuspendTouchbackInput();
            // Full screen occupies the complete display bounds, with no task
            // bar remaining as an obstructing strip at the bottom.
            var displayBounds = System.Windows.Forms.Screen.FromHandle(
                new System.Windows.Interop.WindowInteropHelper(this).Handle).Bounds;
            var source = PresentationSource.FromVisual(this);
            var fromDevice = source == null ?
                Matrix.Identity : source.CompositionTarget.TransformFromDevice;
            Point newLocation = fromDevice.Transform(new Point(
                displayBounds.Left, displayBounds.Top));
            Vector newSize = fromDevice.Transform(new Vector(
                displayBounds.Width, displayBounds.Height));

            // Switches to Normal first, so the bounds written next apply to the visible window
            // rather than only to its restore bounds.
            WindowState = System.Windows.WindowState.Normal;
            Left = newLocation.X;
            Top = newLocation.Y;
            Width = newSize.X;
            Height = newSize.Y;
            MainWindowBorder.BorderThickness = new Thickness(0);
            imTitleRow.Height = new GridLength(0);
            ApplySidebarLayout();
        }
        /// <summary>
        /// Puts back the saved bounds, then the saved state. An empty saved rect leaves the current
        /// bounds unchanged.
        /// </summary>
        internal void ExitFullScreen()
        {
            if (!fullScreen) return;
            fullScreen = false;
            if (!beforeFullScreenBounds.IsEmpty)
            {
                Left = beforeFullScreenBounds.Left;
                Top = beforeFullScreenBounds.Top;
                Width = beforeFullScreenBounds.Width;
                Height = beforeFullScreenBounds.Height;
            }
            WindowState = beforeFullScreen;
            ApplySystemBarHeights();
            ApplySidebarLayout();
        }
        void CloseRestoreOverlay()
        {
            if (restoreOverlay == null) return;
            restoreOverlay.Close();
            restoreOverlay = null;
        }
        /// <summary>
        /// The overlay appears only when the sidebar is hidden or the window is in full screen, and
        /// only when the window is visible, not minimized and not closing. It is rebuilt when its
        /// owner or mode changes. Its action leaves full screen or shows the sidebar again.
        /// </summary>
        void UpdateRestoreOverlay()
        {
            if (IsClosing || !(sidebarHidden || fullScreen) ||
                WindowState == System.Windows.WindowState.Minimized || !IsVisible)
            {
                if (restoreOverlay != null) restoreOverlay.Hide();
                return;
            }

            // Place the overlay over the actual video host.
            Window owner = displaying_video != null &&
                displaying_video.IsVisible ? (Window)displaying_video : this;
            // The video window is owned by this window and sits above it, so the overlay is owned
            // by the video window when that one is visible, which keeps the overlay on top.
            if (restoreOverlay == null || restoreOverlay.Owner != owner ||
                restoreOverlay.FullScreenExit != fullScreen)
            {
                CloseRestoreOverlay();
                restoreOverlay = new SidebarRestoreWindow(
                    fullScreen, () =>
                    {
                        if (fullScreen) ExitFullScreen();
                        else ToggleSidebar();
                    })
                {
                    Owner = owner
                };
            }

            // Anchored at the grid's top-left in sidebar mode and 48 DIPs from its right edge in
            // full screen. A 1280-wide grid puts it at x=1232.
            Point location = display_grid.PointToScreen(new Point(fullScreen ?
                Math.Max(0, display_grid.ActualWidth - 48) : 0, 0));
            var source = PresentationSource.FromVisual(this);
            if (source != null)
                location = source.CompositionTarget.TransformFromDevice.Transform(location);
            restoreOverlay.Left = location.X;
            restoreOverlay.Top = location.Y;
            if (!restoreOverlay.IsVisible) restoreOverlay.Show();
        }
    }
}
