/*
 * Shows the receivers reported by the default PMSystem scan as rows, connects the main window's
 * player to the row the user clicks, and stores the HID operations that the operation manager
 * binds for touchback. Scan callbacks are marshalled onto the dispatcher, where
 * UpdateDiscoveredItem gives each Item its own record copy, identity key and web-config link.
 * Button_Click runs one attempt at a time: it probes the receiver, then connects with no code, a
 * remembered code, or a code typed into LoginCodeDialog, each through ConnectItemAsync. A ticket
 * from the attempt gate and a cancellation token let rediscovery, identity changes or shutdown
 * abandon a running attempt. HID bindings are accepted only while the touchback epoch captured at
 * call time is still current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using INIFile;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections;
using NSSModel;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using PeerMedia;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Input;

namespace PMPlayerWPF
{
    /// <summary>
    /// UserControl1.xaml 的互動邏輯
    /// </summary>
    public partial class UserControl1 : System.Windows.Controls.UserControl, BelongingsScanObserver, IPMOperationExecutor
    {
        public static Boolean isLogined = false;
        public bool m_bVideoMode = false;
        PMPBCManaged m_PBC;    //media player engine
        public int index_count = 0;
        public ObservableCollection<Item> Items { get; set; }
        public string PM_NOTIFICATION_DOMAIN_STATUS_CHANGE = "PM_Notification_Domain_Status_Changed";
        public string LIVEDOMAIN_LAN = "LiveDomain_Lan";
        public string PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE = "PM_Notification_JingleDomain_Status_Changed";
        public string PM_NOTIFICATION_BELONGINGS_SCAN_STATUS = "PM_Notification_Belongings_Scan_Status";
        public string LIVEDOMAIN_JINGLE = "LiveDomain_Jingle";
        public string TestUserName = "demo.user@example.com";
        public string TestUserPassword = "<TEST_USER_PASSWORD>";
        public ArrayList ServerRecord = new ArrayList();
        /// <summary>
        /// HID operations keyed by binding ID, written by SetTouchbackOperation and removed by
        /// RemoveTouchbackOperation; m_HIDAttributes below works the same way for attribute
        /// operations.
        /// </summary>
        private Dictionary<uint, Object> m_HIDOperations = new Dictionary<uint, Object>();
        private Dictionary<uint, Object> m_HIDAttributes = new Dictionary<uint, Object>();
        /// <summary>
        /// Begin hands out a ticket for each attempt; IsCurrent checks for that ticket after every
        /// await so that an attempt is dropped once Cancel is called or a newer ticket exists.
        /// </summary>
        private readonly ConnectionAttemptGate attempts = new ConnectionAttemptGate();
        /// <summary>
        /// Remembered records keyed by AuthenticationKey; the store is given CloneRecord to copy
        /// them and a predicate that judges a record by whether its m_Password passes
        /// LoginCodeMemoryPolicy.IsValidCode.
        /// </summary>
        private readonly LoginCodeSessionStore<BelongingsRecordManaged> credentials =
            new LoginCodeSessionStore<BelongingsRecordManaged>(CloneRecord, record => LoginCodeMemoryPolicy.IsValidCode(record.m_Password));
        private readonly TouchbackBindingGate touchbackBindings = new TouchbackBindingGate();
        /// <summary>
        /// These five fields describe the one running attempt; Button_Click sets them and clears
        /// them in its finally, and CancelAndWaitForConnectionAsync and UpdateDiscoveredItem read
        /// them to stop that attempt.
        /// </summary>
        private System.Threading.CancellationTokenSource pendingCancellation;
        private System.Threading.Tasks.Task<PMPlayerError> activeConnection;
        private bool attemptActive;
        private LoginCodeDialog loginDialog;
        private Item attemptItem;

        public UserControl1()
        {
            InitializeComponent();
            PMSystem defaultSys = PMSystem.GetDefaultPMSystem();
            // Items is bound before this control registers as the scan observer, because discovery
            // callbacks add rows to Items and would fail if the collection did not exist yet.
            Items = new ObservableCollection<Item>();
            itemsControl.ItemsSource = this.Items;
            defaultSys.m_BelongingsScanObserver = this;
            defaultSys.StartScanBelongings();
            OperationManagerManaged.defaultOperationManager().RegisterExecutor("GUIHIDExecutor", this);
        }

        /// <summary>
        /// Depth-first search of the visual tree; returns the first descendant of type T with the
        /// given Name in pre-order, or null when none matches or parent is null.
        /// </summary>
        private T FindChild<T>(DependencyObject parent, string childName)
   where T : DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // If the child is of the requested type and name, it is found
                if (child != null && child is T && ((FrameworkElement)child).Name == childName)
                    return (T)child;

                // recursively drill down the tree
                T foundChild = FindChild<T>(child, childName);
                if (foundChild != null)
                    return foundChild;
            }

            return null;
        }

        /// <summary>
        /// Clicking a playing row stops it; clicking any other row starts one connection attempt,
        /// and further clicks are ignored until that attempt finishes.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement source = sender as FrameworkElement;
            MainWindowX mainWindow = Window.GetWindow(this) as MainWindowX;
            Item item = source == null ? null : source.Tag as Item;
            if (item == null || mainWindow == null || attemptActive || mainWindow.IsClosing) return;

            if (item.IsPlaying)
            {
                await mainWindow.StopMediaAsync();
                mainWindow.CloseVideoWindow();
                item.IsPlaying = false;
                RemoveSupersededRows();
                return;
            }

            // The ticket and token are taken before the first await, so any cancel issued during
            // the probe or connection applies to this attempt.
            attemptActive = true;
            long ticket = attempts.Begin();
            attemptItem = item;
            activeConnection = null;
            pendingCancellation = new System.Threading.CancellationTokenSource();
            try
            {
                Boolean State;
                PeerMedia.PMPlayerError error;
                PeerMedia.BelongingsRecordManaged brRecord;
                PeerMedia.BelongingsRecordManaged rememberedRecord;
                Boolean isHdmi;

                try
                {
                    State = false;
                    // The UID and MAC are cleared on the probe copy, so any values it has after
                    // ProbeBelonging were reported by the receiver during this probe.
                    using (PeerMedia.BelongingsRecordManaged probe = CloneRecord(item.Record))
                    {
                        probe.m_UIDLength = 0;
                        probe.m_UID = IntPtr.Zero;
                        probe.m_MACLength = 0;
                        probe.m_MAC = IntPtr.Zero;

                        State = PMSystem.GetDefaultPMSystem().ProbeBelonging(probe);
                        if (State)
                        {
                            // When the receiver returns no UID but the row already has one, the
                            // probe is accepted only if its MAC is non-empty, not all '0'
                            // characters, and equal to the row's MAC; for example "000000000000"
                            // is rejected. The row's UID is then carried over to the probe.
                            if (ReadUid(probe).Length == 0 && ReadUid(item.Record).Length != 0)
                            {
                                String hardware = ReadBytes(probe.m_MAC, probe.m_MACLength);
                                State = hardware.Length != 0
                                    && hardware.Any(c => c != '0')
                                    && hardware == ReadBytes(item.Record.m_MAC, item.Record.m_MACLength);
                                if (State)
                                {
                                    probe.m_UIDLength = item.Record.m_UIDLength;
                                    probe.m_UID = item.Record.m_UID;
                                }
                            }
                            // The row is refreshed only after a successful probe, and this may
                            // change its AuthenticationKey or cancel this attempt.
                            if (State) UpdateDiscoveredItem(item, probe);
                        }
                    }
                    // Stops here if the probe ended this attempt, for example because the row's
                    // identity changed.
                    if (!attempts.IsCurrent(ticket) || pendingCancellation.IsCancellationRequested) return;

                    brRecord = item.Record;
                    String key = item.AuthenticationKey;
                    isHdmi = brRecord.m_DeviceType == 12;
                    // A code is needed unless the device type is 12 or bit 0 of m_Attr is set;
                    // m_Attr 4 needs a code, m_Attr 5 does not.
                    Boolean codeRequired = !isHdmi && (brRecord.m_Attr & 1) == 0;
                    error = PMPlayerError.NoError;
                    rememberedRecord = null;
                    Boolean reuse = !isHdmi && credentials.TryCopy(key, out rememberedRecord);
                    if (isHdmi) rememberedRecord = null;

                    // Connects directly when no code is needed or one is remembered; the
                    // remembered copy is disposed after the connection finishes.
                    if (!codeRequired || reuse)
                    {
                        using (rememberedRecord)
                        {
                            String code = codeRequired && rememberedRecord != null ? rememberedRecord.m_Password : "";
                            activeConnection = ConnectItemAsync(mainWindow, item, brRecord, code, isHdmi,
                                codeRequired && reuse ? LoginCodeCredentialOrigin.Remembered : LoginCodeCredentialOrigin.UserEntered,
                                pendingCancellation.Token, ticket, key);
                            error = await activeConnection;
                        }
                    }
                    if (!attempts.IsCurrent(ticket) || pendingCancellation.IsCancellationRequested || mainWindow.IsClosing) return;
                    // The dialog opens when a code is needed and none is remembered, or when the
                    // code just sent was rejected. Each submit starts a new ConnectItemAsync, the
                    // dialog's cancel action cancels this attempt's token, and the last argument
                    // tells the dialog the previous code failed.
                    if (codeRequired && !reuse || error == PMPlayerError.PMP_Error_Invalid_Login_Code)
                    {
                        loginDialog = new LoginCodeDialog(code =>
                        {
                            activeConnection = ConnectItemAsync(mainWindow, item, item.Record, code, false,
                                LoginCodeCredentialOrigin.UserEntered, pendingCancellation.Token, ticket, key);
                            return activeConnection;
                        }, () => pendingCancellation.Cancel(), error == PMPlayerError.PMP_Error_Invalid_Login_Code);
                        loginDialog.Owner = mainWindow;
                        loginDialog.ShowDialog();
                        loginDialog = null;
                        // The dialog may close while the last submitted connection is still
                        // running, so it is awaited before the attempt state is cleared.
                        if (activeConnection != null) await activeConnection;
                    }
                    else if (error != PMPlayerError.NoError && !pendingCancellation.IsCancellationRequested)
                    {
                        ConnectionErrorText.Show(mainWindow, error);
                    }
                }
                catch (Exception)
                {
                    // Any exception is shown as a generic connect error unless the window is
                    // closing.
                    if (!mainWindow.IsClosing)
                        ConnectionErrorText.Show(mainWindow, PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT);
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the next click is
                // accepted and the token is disposed.
                loginDialog = null;
                attempts.Complete(ticket);
                attemptItem = null;
                pendingCancellation.Dispose();
                pendingCancellation = null;
                attemptActive = false;
            }
        }
        /// <summary>
        /// Re-reads the store for every row, since saving or forgetting one key can affect any row
        /// showing that key.
        /// </summary>
        private void RefreshRememberedStates()
        {
            foreach (var item in Items)
                item.HasRememberedLoginCode = credentials.HasRememberedCode(item.AuthenticationKey);
        }
        /// <summary>
        /// Returns a new record filled by Copy; the caller owns and disposes it.
        /// </summary>
        private static BelongingsRecordManaged CloneRecord(BelongingsRecordManaged source)
        {
            BelongingsRecordManaged clone = new BelongingsRecordManaged();
            clone.Copy(source);
            return clone;
        }
        /// <summary>
        /// Used during shutdown: it drops the web links, cancels the ticket and token, closes any
        /// open code dialog, and then waits for the running connection so playback is settled
        /// before returning.
        /// </summary>
        public async System.Threading.Tasks.Task CancelAndWaitForConnectionAsync()
        {
            foreach (var item in Items)
                if (item.WebLink != null) item.WebLink.Dispose();
            attempts.Cancel();
            if (pendingCancellation != null) pendingCancellation.Cancel();
            if (loginDialog != null) loginDialog.Close();
            if (activeConnection != null) await activeConnection;
        }
        /// <summary>
        /// Disposes the credential store and every row's record and empties Items; rows are
        /// unusable after this.
        /// </summary>
        public void ReleaseConnectionRecords()
        {
            attempts.Cancel();
            credentials.Dispose();
            foreach (Item item in Items)
            {
                if (item.WebLink != null) item.WebLink.Dispose();
                item.Record.Dispose();
            }
            Items.Clear();
        }
        /// <summary>
        /// Returns Cancelled when the attempt is superseded and otherwise the player's result. It
        /// works on a clone so the user name, code and play arguments never reach item.Record, and
        /// it saves the clone as the remembered record only on success.
        /// </summary>
        private async System.Threading.Tasks.Task<PMPlayerError> ConnectItemAsync(MainWindowX mainWindow, Item item, PeerMedia.BelongingsRecordManaged source, string code, Boolean legacyHdmi, LoginCodeCredentialOrigin origin, System.Threading.CancellationToken token, long ticket, string key)
        {
            if (token.IsCancellationRequested || mainWindow.IsClosing) return PMPlayerError.Cancelled;
            using (PeerMedia.BelongingsRecordManaged brRecord = CloneRecord(source))
            {
                await mainWindow.StopMediaAsync();
                mainWindow.CloseVideoWindow();
                // Any current playback is stopped first so only one row is ever marked playing.
                foreach (var row in Items) row.IsPlaying = false;
                RemoveSupersededRows();
                // Checked again because the attempt may have been cancelled while playback was
                // being stopped.
                if (token.IsCancellationRequested || mainWindow.IsClosing || !attempts.IsCurrent(ticket)) return PMPlayerError.Cancelled;
                // Only the code path sets the login; the device-type-12 path sends the record's
                // own credentials.
                if (!legacyHdmi)
                {
                    brRecord.m_UserName = "synremote";
                    brRecord.m_Password = code;
                }
                brRecord.VideoWidth = 1920;
                brRecord.VideoHeight = 1080;
                Dictionary<string, object> PlayArgs = new Dictionary<string, object>()
                {
                    {"PM_Display_UseTxResolution", false},
                    {"PM_Display_Width", brRecord.VideoWidth},
                    {"PM_Display_Height", brRecord.VideoHeight},
                    {"PM_Display_Mode", 0},
                    {"PM_Display_DisplayViewID", 0},
                };
                brRecord.m_PlayArgs = PlayArgs;
                if (legacyHdmi) brRecord.m_DiscoveringState = PeerMedia.BelongingsState.BS_Self;

                // The layout is updated so display_grid's ActualWidth and ActualHeight are current
                // before they size the video window.
                mainWindow.UpdateLayout();

                mainWindow.ShowVideoWindow(mainWindow.display_grid.ActualWidth, mainWindow.display_grid.ActualHeight, 0, 0);
                mainWindow.displaying_video.Owner = mainWindow;
                // The video window stays hidden until playback succeeds, and is shown only in the
                // success branch below.
                mainWindow.displaying_video.Hide();

                PeerMedia.PMPlayerError result = await mainWindow.PlayMediaAsync(brRecord,
                    legacyHdmi ? "PBC_MultiModeRTSP" : "PBC_MultiMode", token);
                // The result is stale if the attempt was cancelled or superseded, the row left
                // Items, or rediscovery changed the row's key since the click.
                Boolean stale = token.IsCancellationRequested || mainWindow.IsClosing || !attempts.IsCurrent(ticket)
                    || !Items.Contains(item) || item.AuthenticationKey != key;
                // LoginCodeMemoryPolicy decides from where the code came from and whether it was
                // rejected if the remembered code is dropped.
                if (!stale && LoginCodeMemoryPolicy.ShouldForget(origin, result == PMPlayerError.PMP_Error_Invalid_Login_Code))
                {
                    credentials.Remove(key);
                    RefreshRememberedStates();
                }
                if (result == PMPlayerError.NoError && !stale)
                {
                    // The saved clone holds the code that just worked, so the next click on this
                    // key can reuse it without the dialog.
                    if (!legacyHdmi)
                        credentials.Save(key, brRecord);
                    RefreshRememberedStates();
                    item.IsPlaying = true;
                    mainWindow.displaying_video.Show();
                }
                else
                {
                    await mainWindow.StopMediaAsync();
                    mainWindow.CloseVideoWindow();
                    // A stale success is reported as Cancelled so callers do not treat it as a
                    // working connection.
                    if (result == PMPlayerError.NoError) result = PMPlayerError.Cancelled;
                }
                return result;
            }
        }

        /// <summary>
        /// Clears every playing flag, drops superseded rows and restarts the scan; from the UI
        /// thread it runs at once, from any other thread it is queued at ApplicationIdle.
        /// </summary>
        public void ResetPlaybackStateAndRefreshDiscovery()
        {
            var resetAndRediscover = new System.Action(() =>
            {
                foreach (var item in Items)
                    item.IsPlaying = false;
                RemoveSupersededRows();
                PMSystem.GetDefaultPMSystem().StartScanBelongings();
            });
            if (Dispatcher.CheckAccess())
            {
                resetAndRediscover();
                return;
            }

            Dispatcher.BeginInvoke(resetAndRediscover, DispatcherPriority.ApplicationIdle);
        }
        private static string ReadUid(BelongingsRecordManaged record)
        {
            return ReadBytes(record.m_UID, record.m_UIDLength);
        }
        /// <summary>
        /// Returns the bytes as lowercase hex without separators, so 0x0A, 0xFF gives "0aff"; a
        /// null pointer or a length below 1 or above 256 gives "".
        /// </summary>
        private static string ReadBytes(IntPtr pointer, int length)
        {
            if (pointer == IntPtr.Zero || length <= 0 || length > 256) return "";
            byte[] value = new byte[length];
            Marshal.Copy(pointer, value, 0, value.Length);
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Compares communication way, address, port and jid; the UID is not compared, so a
        /// different receiver at the same endpoint also matches.
        /// </summary>
        private static Boolean SameEndpoint(BelongingsRecordManaged a, BelongingsRecordManaged b)
        {
            return a.m_CommWay == b.m_CommWay
                && a.m_Address == b.m_Address
                && a.m_Port == b.m_Port
                && a.jid == b.jid;
        }
        private void RemoveSupersededRows()
        {
            // The matches are copied to a list first because Items is changed inside the loop; a
            // superseded row that is still playing is kept until it stops.
            foreach (var stale in Items.Where(x => x.Superseded && !x.IsPlaying).ToList())
            {
                credentials.Remove(stale.AuthenticationKey);
                if (stale.WebLink != null) stale.WebLink.Dispose();
                Items.Remove(stale);
                stale.Record.Dispose();
            }
        }
        /// <summary>
        /// Points the row at a fresh copy of the incoming record and recomputes its key, stable ID
        /// and web link. A change of key forgets the old code and cancels any attempt on this row.
        /// </summary>
        private void UpdateDiscoveredItem(Item item, PeerMedia.BelongingsRecordManaged incoming)
        {
            String incomingUid = ReadUid(incoming);
            String identity = LoginCodeIdentity.Key(incomingUid, (int)incoming.m_CommWay,
                incoming.m_Address, incoming.m_Port, incoming.jid);
            if (item.Record != null && item.AuthenticationKey != identity)
            {
                credentials.Remove(item.AuthenticationKey);
                if (attemptItem == item)
                {
                    attempts.Cancel();
                    if (pendingCancellation != null) pendingCancellation.Cancel();
                    if (loginDialog != null) loginDialog.Close();
                }
            }
            // The old record is disposed only at the end, after the new copy is in place, so the
            // row always has a record.
            PeerMedia.BelongingsRecordManaged previous = item.Record;
            item.Record = CloneRecord(incoming);
            // The row's own copy gets m_WantedFeature 2048, which later clones made for connecting
            // keep.
            item.Record.m_WantedFeature = 2048;
            item.AuthenticationKey = identity;
            item.HasRememberedLoginCode = credentials.HasRememberedCode(identity);
            item.Name = incoming.m_Name;
            item.IP = incoming.m_Address;
            item.StableId = LoginCodeIdentity.StableId(incomingUid, (int)incoming.m_CommWay,
                incoming.m_Address, incoming.m_Port, incoming.jid);

            // The web link is rebuilt only when the row has none or its identity changed, so
            // repeated scan reports keep the same link.
            if (item.WebLink == null || item.WebIdentity != identity) {
                if (item.WebLink != null) item.WebLink.Dispose();
                item.WebIdentity = identity;
                String token = "";
                // A 32-character hex UID becomes 16 bytes and then Base64, for example "0a"
                // becomes byte 10; a UID of any other length gives an empty token.
                if (incomingUid.Length == 32) {
                    byte[] raw = new byte[16];
                    for (int i = 0; i < 16; i++) raw[i] = Convert.ToByte(incomingUid.Substring(i * 2, 2), 16);
                    token = Convert.ToBase64String(raw);
                }
                item.WebLink = new WebConfigLink(incoming.m_Address, incoming.m_Port, token, item.WebChanged,
                    url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }), null, null, null);
                item.WebChanged();
                item.WebLink.Request(false);
            }
            if (previous != null) previous.Dispose();
        }

        void BelongingsScanObserver.addDiscoverBelongingRecord(BelongingsRecordManaged record)
        {
            // Invoke blocks the scan thread until the row update has run on the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                MainWindowX discoveryWindow = Window.GetWindow(this) as MainWindowX;
                if (discoveryWindow != null && discoveryWindow.IsClosing)
                    return;
                // Superseded rows are skipped so a new report never updates a row kept only
                // because it is still playing.
                Item item = Items.FirstOrDefault(x => !x.Superseded && SameEndpoint(x.Record, record));
                String identity = LoginCodeIdentity.Key(ReadUid(record), (int)record.m_CommWay, record.m_Address,
                    record.m_Port, record.jid);
                // A playing row whose receiver now reports a different identity is left as it is
                // but marked superseded, and a new row is added for the new receiver.
                if (item != null && item.IsPlaying && item.AuthenticationKey != identity)
                {
                    // Keep the old active row and details isolated,
                    // then show the newly discovered receiver.
                    credentials.Remove(item.AuthenticationKey);
                    item.HasRememberedLoginCode = false;
                    item.Superseded = true;
                    if (item.WebLink != null) item.WebLink.Dispose();
                    item = null;
                }
                if (item == null)
                {
                    item = new Item();
                    UpdateDiscoveredItem(item, record);
                    Items.Add(item);
                }
                else
                    UpdateDiscoveredItem(item, record);
                RemoveSupersededRows();
            }));
        }

        void BelongingsScanObserver.delDiscoverBelongingRecord(BelongingsRecordManaged record)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Unlike adding, this matches on UID as well as endpoint, and it may match a
                // superseded row.
                Item item = Items.FirstOrDefault(x => SameEndpoint(x.Record, record) && ReadUid(x.Record) == ReadUid(record));
                if (item == null)
                    return;
                // The row stays in the list, marked as no longer present, with its web link
                // dropped.
                item.Record.m_DiscoveringState = PeerMedia.BelongingsState.BS_NotExist;
                if (item.WebLink != null) item.WebLink.Dispose();
                item.WebLink = null;
                item.WebChanged();
            }));
        }

        void BelongingsScanObserver.OnScanEvent(int status)
        {
            // Scan status events are ignored.
            return;
        }

        /// <summary>Mouse and keyboard invoke the same explicit web-link action.</summary>
        private async void WebConfig_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter and Space act; repeats from a held key are marked handled but do not open
            // the page again.
            if (e.Key != System.Windows.Input.Key.Return && e.Key != System.Windows.Input.Key.Space) return;
            e.Handled = true;
            if (!e.IsRepeat) await OpenWebConfigAsync((Hyperlink)sender);
        }

        private void WebConfig_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keep Space/Enter away from the list and tab host.
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space) e.Handled = true;
        }

        private async void WebConfig_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Marked handled before awaiting so the click does not also reach the row behind the
            // link.
            await OpenWebConfigAsync((Hyperlink)sender);
        }
        /// <summary>
        /// Returns a completed task when the row is gone, superseded or has no link, or the window
        /// is closing; discovery calls Request(false), while user actions call Request(true).
        /// </summary>
        private Task OpenWebConfigAsync(Hyperlink link)
        {
            Item item = link.DataContext as Item;
            MainWindowX window = Window.GetWindow(this) as MainWindowX;
            if (item == null || item.Superseded || item.WebLink == null || (window != null && window.IsClosing))
                return Task.FromResult(0);
            return item.WebLink.Request(true);
        }

        private void WebConfig_Cancel(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The Cancel button shares the row's DataContext, so it cancels that row's link
            // request.
            Item item = ((Button)sender).DataContext as Item;
            if (item != null && item.WebLink != null) item.WebLink.Cancel();
        }

        private void WebConfig_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            Item item = link.DataContext as Item;
            // The tooltip is read from WebHelp each time it opens, so it always shows the row's
            // current web-link state.
            if (item != null) link.ToolTip = item.WebHelp;
        }
        /// <summary>
        /// Executor 相关。
        /// </summary>
        bool IPMOperationExecutor.ExecOperation(OperationManaged Operation, bool bWait)
        {
            // Reports false for every operation passed here.
            return false;
        }
        bool IPMOperationExecutor.ExecSelfOperation(String OperationName, Dictionary<string, object> InData, Dictionary<string, object> OutData)
        {
            // Returns true while an Application exists; the data dictionaries are not read or
            // filled.
            if (Application.Current == null)
                return false;
            return true;
        }
        bool IPMOperationExecutor.RemoveOperation(uint BindingID)
        {
            // The epoch is captured on the calling thread before marshalling, so if a new epoch
            // begins before the call runs, the removal is refused and returns false.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return false;
            long epoch = touchbackBindings.Epoch;
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(new Func<bool>(() => RemoveTouchbackOperation(BindingID, epoch)));
            return RemoveTouchbackOperation(BindingID, epoch);
        }
        /// <summary>
        /// Starts a new touchback epoch, after which any bind or unbind captured under an earlier
        /// epoch returns false.
        /// </summary>
        internal void BeginTouchbackEpoch(long epoch)
        {
            touchbackBindings.Begin(epoch);
        }
        private bool RemoveTouchbackOperation(uint BindingID, long epoch)
        {
            if (epoch != touchbackBindings.Epoch)
                return false;
            var window = Window.GetWindow(this) as MainWindowX;
            // The video window's touchback session is invalidated only when this binding is the
            // current one for the current display; the stored operations are removed in every
            // case.
            if (window != null && window.displaying_video != null &&
                touchbackBindings.IsCurrent(epoch, BindingID, App.GetDefaultApp().GetCurrentDisplayID()))
                window.displaying_video.InvalidateTouchbackSession();
            m_HIDOperations.Remove(BindingID);
            m_HIDAttributes.Remove(BindingID);
            return true;
        }
        /// <summary>
        /// Refuses during dispatcher shutdown and otherwise runs on the UI thread with the epoch
        /// captured here, as RemoveOperation does.
        /// </summary>
        bool IPMOperationExecutor.SetOperation(OperationManaged Operation, uint BindingID)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return false;
            long epoch = touchbackBindings.Epoch;
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(new Func<bool>(() => SetTouchbackOperation(Operation, BindingID, epoch)));
            return SetTouchbackOperation(Operation, BindingID, epoch);
        }
        private bool SetTouchbackOperation(OperationManaged Operation, uint BindingID, long epoch)
        {
            if (epoch != touchbackBindings.Epoch)
                return false;
            MainWindowX window = Window.GetWindow(this) as MainWindowX;
            if (window == null || window.IsClosing || Operation == null) return false;
            // Only these two operation names are stored; any other name is ignored but still
            // returns true.
            if (Operation.GetOperationName() == "PMDT_OP_SendHIDEvent")
            {
                m_HIDOperations[BindingID] = Operation;
                // The operation is stored even when it is not forwarded, so it stays recorded
                // under its binding ID.
                if (window.displaying_video != null && touchbackBindings.IsCurrent(epoch, BindingID, App.GetDefaultApp().GetCurrentDisplayID()))
                    window.displaying_video.SetHIDOperation(Operation, epoch);
            }
            if (Operation.GetOperationName() == "PMDT_OP_SendHIDEvent_Attribute")
            {
                m_HIDAttributes[BindingID] = Operation;
                if (window.displaying_video != null && touchbackBindings.IsCurrent(epoch, BindingID, App.GetDefaultApp().GetCurrentDisplayID()))
                    window.displaying_video.SetHIDAttribute(Operation);
            }
            return true;
        }

        /// <summary>
        /// This private enum shares its name with PeerMedia.BelongingsState, so code in this class
        /// that needs the library type writes the qualified name.
        /// </summary>
        private enum BelongingsState
        {
            BS_NotExist = 0,
            BS_Discovered = 1,
            BS_Self = 2,
        }

        private delegate void ConnectStatusDelegate();

        private enum DiscoveryWay
        {
            DC_MANUAL = 0,
            DC_Lan = 1,
            DC_Jingle = 2,
        }

        private delegate void NewVideoDelegate();
    }
}
