/*
 * Shows video in a window and, once a checkpoint notification with value 5 arrives, turns local
 * mouse, keyboard and touch input into HID dictionaries sent through an OperationManaged instance.
 * The constructor registers the checkpoint handler. showPMVideoWindow then queues ShowVideoAction
 * on the dispatcher, which attaches input handlers, reads the HIDControl3/4/5 flags from the
 * attribute operation and computes coordinate scale factors. Each send goes through TrySendHid,
 * which asks the owner window's Touchback object for permission and records each pressed key,
 * button or touch in heldInputs together with a ready-made release payload. Suspending, changing
 * session or closing releases or drops those held inputs and stops mouse capture, and bindingEpoch
 * and viewGeneration checks make stale callbacks do nothing.
 */
using PeerMedia;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PMPlayerWPF
{
    /// <summary>
    /// ShowVideo.xaml 的交互逻辑
    /// </summary>
    public partial class ShowVideo : Window
    {
        /// <summary>
        /// Bumped by InvalidateTouchbackSession. showPMVideoWindow snapshots it, so a queued
        /// ShowVideoAction is skipped if a session change happened in between. It is accessed
        /// through Interlocked, matching the dispatcher hop in showPMVideoWindow.
        /// </summary>
        private long viewGeneration;
        /// <summary>
        /// Set once by Touchback_Closed. Most entry points check it, so nothing is sent or
        /// re-registered after close.
        /// </summary>
        private bool closed;
        /// <summary>
        /// True while the six mouse and keyboard handlers are subscribed. The touch-frame handler
        /// is tracked separately, by m_BackChannelTouchFrameEventHandler being non-null.
        /// </summary>
        private bool handlersAttached;
        /// <summary>
        /// This instance's registration token for Notification_CheckPoints, kept so
        /// Touchback_Closed removes exactly its own subscription.
        /// </summary>
        private object checkpointHandler;
        /// <summary>
        /// Static links to the newest window and its checkpoint registration. A new window uses
        /// them to remove the previous registration, so only one ShowVideo answers checkpoint
        /// notifications.
        /// </summary>
        public static ShowVideo m_pThis;
        public static object m_pCheckPointsNotificationHandler;

        /// <summary>
        /// Delegates are stored so DetachInputHandlers can unsubscribe the same instances that
        /// ShowVideoAction subscribed.
        /// </summary>
        private MouseEventHandler m_BackChannelMouseMoveHandler;
        private MouseButtonEventHandler m_BackChannelMouseDownHandler;
        private MouseButtonEventHandler m_BackChannelMouseUpHandler;
        private MouseWheelEventHandler m_BackChannelMouseWheelHandler;
        private KeyEventHandler m_BackChannelKeyDownHandler;
        private KeyEventHandler m_BackChannelKeyUpHandler;
        private TouchFrameEventHandler m_BackChannelTouchFrameEventHandler;

        /// <summary>
        /// Pixel-to-HID scale factors, recomputed from imClientArea's size in ShowVideoAction and
        /// Window_SizeChanged. The touch pair multiplies touch positions in
        /// ShowVideoTouchFrameReported.
        /// </summary>
        private float m_BackChannelxConstant;
        private float m_BackChannelyConstant;
        private float m_BackChannelTouchXConstant;
        private float m_BackChannelTouchYConstant;

        /// <summary>
        /// The operation carries the input payloads, while the attribute is only queried for
        /// capability flags in ShowVideoAction. Both are dropped when the session is invalidated.
        /// </summary>
        private OperationManaged m_CurrentHIDOperation;
        private OperationManaged m_CurrentHIDAttribute;

        /// <summary>
        /// Capability flags read from the attribute response. Control3 turns on touch forwarding,
        /// Control4 switches touch scaling to the 0 to 65535 range, and Control5 enables mouse
        /// forwarding. They start false and are reset whenever the session or attribute is cleared.
        /// </summary>
        private bool m_CurrentHIDControl3_Enable = false;
        private bool m_CurrentHIDControl4_Enable = false;
        private bool m_CurrentHIDControl5_Enable = false;

        /// <summary>
        /// The last cursor position that relative mouse deltas are measured from.
        /// </summary>
        private Point m_LastPointInShowVideo;
        private bool m_LastPointInit = false;
        /// <summary>
        /// True from StartMouseCapture until StopMouseCapture. Mouse buttons, wheel and moves are
        /// forwarded only while it is set.
        /// </summary>
        private bool m_MouseCaptureActive = false;
        /// <summary>
        /// Re-entry guard for StopMouseCapture: releasing capture raises LostMouseCapture, whose
        /// handler would otherwise suspend input again.
        /// </summary>
        private bool stoppingCapture = false;
        /// <summary>
        /// One-shot flags that swallow the left button-up of the click that started capture, the
        /// synthetic move caused by SetCursorPos, and the Escape key-up after Escape ended capture.
        /// </summary>
        private bool m_SuppressActivationMouseUp = false;
        private bool m_SuppressNextMouseMove = false;
        private bool m_SuppressNextEscKeyUp = false;
        /// <summary>
        /// Cursors saved by StartMouseCapture and restored by StopMouseCapture.
        /// </summary>
        private Cursor m_PreviousCursor;
        private Cursor m_PreviousOverrideCursor;

        /// <summary>
        /// Last measured imClientArea size, used as the divisor for the scale factors.
        /// </summary>
        private double m_window_width;
        private double m_window_height;

        /// <summary>
        /// Lets the owner supply its own foreground test. When it is unset, IsTouchbackForeground
        /// falls back to the window's IsActive.
        /// </summary>
        internal Func<bool> TouchbackForeground { get; set; }
        private bool IsTouchbackForeground => TouchbackForeground?.Invoke() ?? IsActive;
        /// <summary>
        /// Message of the last exception from sending or releasing input; it is cleared after a
        /// successful ReleaseHeldInputs. SetHIDOperation keeps the old operation if this is set
        /// after a suspend.
        /// </summary>
        internal string TouchbackError { get; private set; }
        /// <summary>
        /// Pressed inputs keyed as "key:&lt;vk&gt;", "mouse:left", "mouse:right", "mouse:middle" or
        /// "touch:&lt;id&gt;", each with a release action built in RememberRelease.
        /// </summary>
        private readonly TouchbackInputState heldInputs = new TouchbackInputState();
        /// <summary>
        /// Session epoch this window is bound to, where -1 means unbound. Sends and releases are
        /// allowed only while it equals the owner's TouchbackSessionEpoch.
        /// </summary>
        private long bindingEpoch = -1;

        public ShowVideo()
        {
            InitializeComponent();

            this.Loaded += OnLoaded;

            //获取全局通知管理类
            NotificationManagerManaged pNotificationManager = NotificationManagerManaged.defaultNotificationManager();

            // A previous ShowVideo may still hold the static registration, so it is removed first.
            // The previous window's own token is cleared so its later close does not remove the
            // same registration again.
            if (ShowVideo.m_pCheckPointsNotificationHandler != null)
            {
                pNotificationManager.RemoveNotification("Notification_CheckPoints",
                    ShowVideo.m_pCheckPointsNotificationHandler);
                if (m_pThis != null && m_pThis.checkpointHandler == ShowVideo.m_pCheckPointsNotificationHandler)
                {
                    m_pThis.checkpointHandler = null;
                }
                ShowVideo.m_pCheckPointsNotificationHandler = null;
            }

            // Registration happens in the constructor, so a checkpoint may arrive before Loaded.
            // Its handling still goes through the dispatcher.
            this.checkpointHandler =
                pNotificationManager.AddNotification("Notification_CheckPoints", new NotificationHandler(this.ConnectShowVideo));
            ShowVideo.m_pCheckPointsNotificationHandler = this.checkpointHandler;
            ShowVideo.m_pThis = this;
            this.Title = string.Empty;
            // PreviewKeyDown runs before the KeyDown handler that forwards keys, so HandleEsc sees
            // Escape first.
            this.PreviewKeyDown += HandleEsc;

            // These handlers suspend forwarded input when the window loses activation, capture or
            // visibility, and tear everything down on close. Touchback_Closed unsubscribes all of
            // them.
            this.imClientArea.SizeChanged += Window_SizeChanged;
            this.Deactivated += Touchback_Deactivated;
            this.LostMouseCapture += Touchback_LostMouseCapture;
            this.IsVisibleChanged += Touchback_VisibilityChanged;
            this.Closed += Touchback_Closed;
        }

        //键盘处理控件
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // During capture, Escape only ends capture and releases held inputs. Marking it
                // handled keeps the bubbling KeyDown from sending it, and the flag swallows the
                // matching key-up.
                if (m_MouseCaptureActive)
                {
                    SuspendTouchbackInput();
                    m_SuppressNextEscKeyUp = true;
                    e.Handled = true;
                    return;
                }

                // Without capture, Escape makes the owner leave full screen and restores this
                // window. The event stays unhandled, so KeyDown still sees it.
                MainWindowX main_pointer = TouchbackOwner;
                if (main_pointer != null)
                {
                    main_pointer.ExitFullScreen();
                }

                SystemCommands.RestoreWindow(this);
                return;
            }
        }

        public void SetSize(double width, double height)
        {
            // Fits a 16:9 box inside width by height. Example: 1600 by 1000 gives 1600 by 900
            // because 900 is at most 1000. For 1920 by 1000 the height would need 1080, which is
            // more than 1000, so the height stays 1000 and the width becomes about 1777.8.
            if (width * 9 / 16 <= height)
            {
                this.Width = width;
                this.Height = this.Width * 9 / 16;
            }
            else
            {
                this.Height = height;
                this.Width = this.Height * 16 / 9;
            }
            Console.WriteLine("ShowVideo SetSize W = {0} H = {1} m_w_w = {2} m_w_h = {3} x = {4} y = {5}!!!", this.Width, this.Height, m_window_width, m_window_height, this.Left, this.Top);
        }

        public void SetPosition(double x, double y)
        {
            this.Left = x;
            this.Top = y;
            Console.WriteLine("ShowVideo SetPosition W = {0} H = {1} m_w_w = {2} m_w_h = {3} x = {4} y = {5}!!!", this.Width, this.Height, m_window_width, m_window_height, this.Left, this.Top);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        const int GWL_STYLE = (-16);
        const int WS_SYSMENU = 0x00080000;
        /// <summary>
        /// Zero until OnLoaded runs, so GetWindowHandle returns IntPtr.Zero before the window is
        /// loaded.
        /// </summary>
        private IntPtr WindowHandle = System.IntPtr.Zero;

        public string NOTIFICATION_RENDER_MOVE = "Notification_Render_Move";
        public string NOTIFICATION_RENDER_RESIZE = "Notification_Render_Resize";

        public IntPtr GetWindowHandle()
        {
            return WindowHandle;
        }

        //窗体加载初始加载
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Clears WS_SYSMENU from the window style, which removes the title-bar system menu and
            // its caption buttons.
            SetWindowLong(WindowHandle, GWL_STYLE, GetWindowLong(WindowHandle, GWL_STYLE) & ~WS_SYSMENU);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Releases held inputs when closing starts, while the operation is still bound;
        /// Touchback_Closed later drops the binding.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SuspendTouchbackInput();
        }

        /// <summary>
        /// Center of imClientArea in its own coordinates; the hidden cursor is parked here between
        /// relative moves.
        /// </summary>
        private Point GetCaptureCenterPoint()
        {
            return new Point(imClientArea.ActualWidth / 2, imClientArea.ActualHeight / 2);
        }

        private void MoveCursorToCaptureCenter()
        {
            // Before layout the client area has no size, so there is no center to park the cursor
            // on.
            if (imClientArea.ActualWidth <= 0 || imClientArea.ActualHeight <= 0)
            {
                return;
            }

            Point centerInVideoWindow = GetCaptureCenterPoint();
            Point centerOnScreen = imClientArea.PointToScreen(centerInVideoWindow);
            // SetCursorPos produces a mouse move of its own, and this flag keeps
            // ShowVideoMouseMove from sending it as user motion.
            m_SuppressNextMouseMove = true;
            SetCursorPos((int)Math.Round(centerOnScreen.X), (int)Math.Round(centerOnScreen.Y));
            // The parked position becomes the reference for the next delta.
            m_LastPointInShowVideo = Mouse.GetPosition(this);
            m_LastPointInit = true;
        }

        private void StartMouseCapture()
        {
            // Only one capture runs at a time, and only while mouse forwarding is currently
            // permitted.
            if (m_MouseCaptureActive || !CanUseTouchback(PMHIDType.HID_MOUSE)) return;
            this.Focus();
            m_PreviousCursor = this.Cursor;
            // Both the window cursor and the global override are saved and set to none, so the
            // pointer stays hidden over every element while captured.
            m_PreviousOverrideCursor = Mouse.OverrideCursor;
            this.Cursor = Cursors.None;
            imClientArea.Cursor = Cursors.None;
            Mouse.OverrideCursor = Cursors.None;
            // SubTree capture keeps mouse events routed to this window even when the pointer
            // leaves it.
            Mouse.Capture(this, CaptureMode.SubTree);
            m_MouseCaptureActive = true;
            // The button-up of the click that started capture must not be sent, since its
            // button-down never was.
            m_SuppressActivationMouseUp = true;
            MoveCursorToCaptureCenter();
        }

        private void StopMouseCapture()
        {
            if (!m_MouseCaptureActive || stoppingCapture) return;
            stoppingCapture = true;
            try
            {
                // Capture is released only if this window still holds it. Releasing it raises
                // LostMouseCapture, which the stoppingCapture flag makes its handler ignore.
                if (Mouse.Captured == this) Mouse.Capture(null);
                this.Cursor = m_PreviousCursor;
                imClientArea.Cursor = null;
                Mouse.OverrideCursor = m_PreviousOverrideCursor;
                m_PreviousCursor = null;
                m_PreviousOverrideCursor = null;
                m_MouseCaptureActive = false;
                // Clearing the reference point means the first move of a later capture only sets
                // the reference.
                m_SuppressActivationMouseUp = m_SuppressNextMouseMove = m_LastPointInit = false;
            }
            finally { stoppingCapture = false; }
        }

        /// <summary>
        /// Lets other classes end capture without suspending or releasing held inputs.
        /// </summary>
        internal void StopTouchbackCapture() => StopMouseCapture();

        /// <summary>
        /// The application's main window if it is a MainWindowX. Otherwise null, including when
        /// there is no application object.
        /// </summary>
        private MainWindowX TouchbackOwner => Application.Current == null ? null :
            Application.Current.MainWindow as MainWindowX;

        /// <summary>
        /// Release callbacks may send only while this window is open, the owner plays this window's
        /// video in the same epoch, and an operation is bound. Unlike CurrentTouchbackSession it
        /// does not look at the owner's IsClosing.
        /// </summary>
        private bool ValidReleaseSession()
        {
            var owner = TouchbackOwner;
            return !closed && owner != null && owner.isPlaying() &&
                owner.displaying_video == this && bindingEpoch == owner.TouchbackSessionEpoch &&
                m_CurrentHIDOperation != null;
        }

        /// <summary>
        /// Sends each remembered release, gated by ValidReleaseSession. The finally block ends
        /// capture and clears the one-shot flags even when a release throws.
        /// </summary>
        internal void ReleaseHeldInputs()
        {
            try { heldInputs.ReleaseAll(ValidReleaseSession); TouchbackError = null; }
            finally { StopMouseCapture(); ResetLocalInput(); }
        }
        /// <summary>
        /// Clears the reference point and every suppress flag, so no swallowed event carries over
        /// into a later capture.
        /// </summary>
        private void ResetLocalInput()
        {
            m_LastPointInit = m_SuppressActivationMouseUp = m_SuppressNextMouseMove = m_SuppressNextEscKeyUp = false;
        }
        /// <summary>
        /// Passes ReleaseHeldInputs to the owner's Touchback.Suspend as the release step. Calls
        /// during an owner transition are ignored. Without an owner, held inputs are forgotten
        /// without sending releases. Exceptions become TouchbackError instead of reaching the event
        /// handlers.
        /// </summary>
        internal void SuspendTouchbackInput()
        {
            var owner = TouchbackOwner;
            if (owner != null && owner.Touchback.TransitionInProgress) return;
            try
            {
                if (owner != null) owner.Touchback.Suspend(ReleaseHeldInputs);
                else { heldInputs.Clear(); StopMouseCapture(); ResetLocalInput(); }
            }
            catch (Exception e) { TouchbackError = e.Message; }
        }
        /// <summary>
        /// Drops every link to the current session without sending releases. Bumping viewGeneration
        /// cancels queued ShowVideoAction calls, and clearing the operations and flags leaves
        /// CanUseTouchback with no operation or capability to report.
        /// </summary>
        internal void InvalidateTouchbackSession()
        {
            Interlocked.Increment(ref viewGeneration);
            heldInputs.Clear();
            m_CurrentHIDOperation = null;
            m_CurrentHIDAttribute = null;
            bindingEpoch = -1;
            m_CurrentHIDControl3_Enable = m_CurrentHIDControl4_Enable = m_CurrentHIDControl5_Enable = false;
            DetachInputHandlers();
            StopMouseCapture();
            ResetLocalInput();
        }
        /// <summary>
        /// Starts clean, then binds the new epoch; SetHIDOperation and SetHIDAttribute ignore calls
        /// for any other epoch.
        /// </summary>
        internal void BeginTouchbackSession(long epoch)
        {
            InvalidateTouchbackSession();
            bindingEpoch = epoch;
        }
        /// <summary>
        /// Switching to another window suspends forwarding, so held inputs get their releases.
        /// </summary>
        private void Touchback_Deactivated(object sender, EventArgs e) => SuspendTouchbackInput();
        /// <summary>
        /// Losing capture to something else suspends input, but a loss caused by StopMouseCapture
        /// itself is ignored.
        /// </summary>
        private void Touchback_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (m_MouseCaptureActive && !stoppingCapture)
                SuspendTouchbackInput();
        }
        private void Touchback_VisibilityChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // NewValue false means the window was hidden.
            if (!(bool)e.NewValue) SuspendTouchbackInput();
        }
        private void Touchback_Closed(object sender, EventArgs e)
        {
            // Setting closed before the teardown makes callbacks raised during it, such as a
            // queued ShowVideoAction, return early.
            if (closed) return;
            closed = true;
            InvalidateTouchbackSession();
            Loaded -= OnLoaded; PreviewKeyDown -= HandleEsc;
            imClientArea.SizeChanged -= Window_SizeChanged;
            Deactivated -= Touchback_Deactivated;
            IsVisibleChanged -= Touchback_VisibilityChanged;
            Closed -= Touchback_Closed;
            LostMouseCapture -= Touchback_LostMouseCapture;
            var notifier = NotificationManagerManaged.defaultNotificationManager();
            if (checkpointHandler != null) notifier.RemoveNotification("Notification_CheckPoints", checkpointHandler);
            // The static token is cleared only if it still belongs to this window, so a newer
            // window's registration survives.
            if (m_pCheckPointsNotificationHandler == checkpointHandler) m_pCheckPointsNotificationHandler = null;
            checkpointHandler = null;
            // The same rule applies to the static instance pointer.
            if (m_pThis == this)
                m_pThis = null;
        }
        private void DetachInputHandlers()
        {
            // Mouse and keyboard handlers are removed only when attached. The touch handler has
            // its own test, because ShowVideoAction subscribes it separately.
            if (handlersAttached)
            {
                MouseMove -= m_BackChannelMouseMoveHandler;
                MouseDown -= m_BackChannelMouseDownHandler;
                MouseUp -= m_BackChannelMouseUpHandler;
                MouseWheel -= m_BackChannelMouseWheelHandler;
                KeyDown -= m_BackChannelKeyDownHandler;
                KeyUp -= m_BackChannelKeyUpHandler;
            }
            if (m_BackChannelTouchFrameEventHandler != null) Touch.FrameReported -= m_BackChannelTouchFrameEventHandler;
            m_BackChannelTouchFrameEventHandler = null;
            handlersAttached = false;
        }
        /// <summary>
        /// Keyboard needs only a bound operation, mouse needs HIDControl5 and touch needs
        /// HIDControl3; any other type reports false.
        /// </summary>
        private bool HidCapability(PMHIDType type)
        {
            if (type == PMHIDType.HID_MOUSE) return m_CurrentHIDControl5_Enable;
            if (type == PMHIDType.HID_KEYBOARD) return m_CurrentHIDOperation != null;
            return type == PMHIDType.HID_TOUCH && m_CurrentHIDControl3_Enable;
        }
        /// <summary>
        /// True while this open window is the owner's displayed video, the owner is playing and not
        /// closing, and the epochs match.
        /// </summary>
        private bool CurrentTouchbackSession(MainWindowX main)
        {
            return !closed && main != null && !main.IsClosing && main.isPlaying() &&
                bindingEpoch == main.TouchbackSessionEpoch && main.displaying_video == this;
        }
        /// <summary>
        /// All gating is delegated to TouchbackPolicy.CanSend, given the owner's AllowsNewInput and
        /// modal state plus this window's session, operation, capability and foreground state.
        /// </summary>
        private bool CanUseTouchback(PMHIDType type)
        {
            var main = Application.Current == null ? null : Application.Current.MainWindow as MainWindowX;
            return main != null && TouchbackPolicy.CanSend(main.Touchback.AllowsNewInput,
                CurrentTouchbackSession(main), m_CurrentHIDOperation != null,
                HidCapability(type), IsTouchbackForeground, main.TouchbackModalOpen);
        }
        /// <summary>
        /// Sends one payload through the owner's Touchback.TrySend, which gets the same gate inputs
        /// as CanUseTouchback and runs the lambda to do the send. Returns false when there is no
        /// owner, or for a button-up or key-up whose press is not in heldInputs, so releases of
        /// presses that were never sent do not go out.
        /// </summary>
        private bool TrySendHid(Dictionary<string, object> args)
        {
            var main = Application.Current == null ? null : Application.Current.MainWindow as MainWindowX;
            if (main == null) return false;
            PMHIDType type = (PMHIDType)(int)args["HIDType"];
            string upId = UpInputId(args, type);
            if (upId != null && !heldInputs.Contains(upId)) return false;
            // Operation and epoch are captured now, so release callbacks registered inside the
            // lambda stay tied to this binding even if the fields change later.
            var operation = m_CurrentHIDOperation; long epoch = bindingEpoch;
            try
            {
                return main.Touchback.TrySend(CurrentTouchbackSession(main),
                    m_CurrentHIDOperation != null, HidCapability(type),
                    IsTouchbackForeground, main.TouchbackModalOpen, () =>
                    {
                        // Presses are recorded before sending, so a release is on record even if
                        // ExecOperation throws afterwards.
                        if (upId == null) TrackSentInput(args, type, operation, epoch, true);
                        Dictionary<string, object> res = null;
                        if (!operation.ExecOperation(args, ref res))
                            throw new InvalidOperationException("HID operation rejected input");
                        // A release clears its held entry only after the operation accepted it.
                        if (upId != null) heldInputs.Up(upId);
                        // For touch frames, pointers whose packet was an up are removed after a
                        // successful send.
                        if (type == PMHIDType.HID_TOUCH) TrackSentInput(args, type, operation, epoch, false);
                        return;
                    });
            }
            catch (Exception e)
            {
                // Any failure latches the owner's input failure and ends capture, and the caller
                // gets false rather than an exception.
                main.Touchback.LatchInputFailure();
                TouchbackError = e.Message; StopMouseCapture(); ResetLocalInput(); return false;
            }
        }
        /// <summary>
        /// Maps a release payload to its heldInputs key. It returns null for presses, moves, wheel
        /// and touch frames, which carry HIDAction only per packet. Example: a keyboard KEYUP with
        /// Symbol 65 gives "key:65".
        /// </summary>
        private string UpInputId(Dictionary<string, object> args, PMHIDType type)
        {
            object actionObject;
            if (!args.TryGetValue("HIDAction", out actionObject)) return null;
            int action = (int)actionObject;
            if (type == PMHIDType.HID_KEYBOARD && action == (int)HIDKeyboardAction.HID_KEYBOARD_KEYUP)
                return "key:" + args["Symbol"]?.ToString();
            if (type == PMHIDType.HID_MOUSE)
            {
                if (action == (int)HIDMouseAction.HID_MOUSE_LUP) return "mouse:left";
                if (action == (int)HIDMouseAction.HID_MOUSE_RUP) return "mouse:right";
                if (action == (int)HIDMouseAction.HID_MOUSE_MUP) return "mouse:middle";
            }
            return null;
        }
        /// <summary>
        /// Stores, under id, a callback that sends payload through operation. The callback does
        /// nothing if the session, epoch or operation changed since the press, and throws if the
        /// operation rejects the release.
        /// </summary>
        private void RememberRelease(string id, Dictionary<string, object> payload,
            OperationManaged operation, long epoch)
        {
            heldInputs.Down(id, () =>
            {
                if (!ValidReleaseSession() || bindingEpoch != epoch ||
                    m_CurrentHIDOperation != operation) return;
                Dictionary<string, object> response = null;
                if (!operation.ExecOperation(payload, ref response))
                    throw new InvalidOperationException("HID release was rejected");
            });
        }
        /// <summary>
        /// Called around a send: with beforeSend true to record releases for new presses, and with
        /// beforeSend false (touch only) to drop pointers that just lifted.
        /// </summary>
        private void TrackSentInput(Dictionary<string, object> args, PMHIDType type,
            OperationManaged operation, long epoch, bool beforeSend)
        {
            if (type == PMHIDType.HID_TOUCH)
            {
                object countObject;
                // A touch frame lists its packets under the keys "0", "1" and so on, up to Count
                // minus 1.
                if (!args.TryGetValue("Count", out countObject)) return;
                for (int index = 0; index < (int)countObject; index++)
                {
                    var packet = (Dictionary<string, object>)args[index.ToString()];
                    string id = "touch:" + packet["ID"]?.ToString();
                    // Up packets are never recorded as held, and after the send they clear the
                    // pointer's entry.
                    if ((int)packet["HIDAction"] == (int)HIDTouchAction.HID_TOUCH_UP)
                    { if (!beforeSend) heldInputs.Up(id); continue; }
                    if (!beforeSend) continue;
                    // Down and move packets register a one-packet frame that lifts the same
                    // pointer ID at the same coordinates. A move for an ID that is already held
                    // registers it again under the same key.
                    var release = new Dictionary<string, object>(packet);
                    release["HIDAction"] = (int)HIDTouchAction.HID_TOUCH_UP;
                    var frame = new Dictionary<string, object>();
                    frame["HIDType"] = (int)PMHIDType.HID_TOUCH; frame["Count"] = 1; frame["0"] = release;
                    RememberRelease(id, frame, operation, epoch);
                }
                return;
            }
            string releaseId = UpInputId(args, type);
            // An up payload clears its entry instead of recording one.
            if (releaseId != null) { heldInputs.Up(releaseId); return; }
            // Mouse moves and wheel have no matching up action and reach the final return, so they
            // are never held. A left double-click counts as a left press.
            int action = (int)args["HIDAction"], upAction;
            string pressedId;
            // Any keyboard action other than KEYUP counts as a press.
            if (type == PMHIDType.HID_KEYBOARD)
            {
                pressedId = "key:" + args["Symbol"]?.ToString();
                upAction = (int)HIDKeyboardAction.HID_KEYBOARD_KEYUP;
            }
            else if (action == (int)HIDMouseAction.HID_MOUSE_LDOWN || action == (int)HIDMouseAction.HID_MOUSE_LDBLCLK)
            { pressedId = "mouse:left"; upAction = (int)HIDMouseAction.HID_MOUSE_LUP; }
            else if (action == (int)HIDMouseAction.HID_MOUSE_RDOWN)
            { pressedId = "mouse:right"; upAction = (int)HIDMouseAction.HID_MOUSE_RUP; }
            else if (action == (int)HIDMouseAction.HID_MOUSE_MDOWN)
            { pressedId = "mouse:middle"; upAction = (int)HIDMouseAction.HID_MOUSE_MUP; }
            else return;
            // The release copies the press payload, including its parameters, and swaps in the up
            // action.
            var payload = new Dictionary<string, object>(args);
            payload["HIDAction"] = upAction;
            RememberRelease(pressedId, payload, operation, epoch);
        }
        /// <summary>
        /// Builds a mouse payload in which param1 and param2 hold the relative move or the wheel
        /// count, and zero for buttons. Returns false without an operation or when HIDControl5 is
        /// off.
        /// </summary>
        private bool SendTouchPadEvent(int action, int param1, int param2)
        {
            if (m_CurrentHIDOperation == null || !m_CurrentHIDControl5_Enable) return false;

            Dictionary<string, object> theData = new Dictionary<string, object>();
            theData["HIDType"] = (int)PMHIDType.HID_MOUSE;
            theData["HIDAction"] = action;
            theData["MouseParam1"] = param1;
            theData["MouseParam2"] = param2;

            return TrySendHid(theData);
        }

        private delegate void ShowVideoDelegate();
        /// <summary>
        /// Runs on the UI thread after checkpoint 5, and again from SetHIDAttribute once handlers
        /// exist. It attaches handlers, recomputes scale factors from the current client size, and
        /// refreshes the capability flags.
        /// </summary>
        private void ShowVideoAction()
        {
            if (closed || !CurrentTouchbackSession(TouchbackOwner)) return;
            // Handlers are attached once per session. DetachInputHandlers clears handlersAttached,
            // so the next checkpoint attaches fresh delegates.
            if (!handlersAttached)
            {
            m_BackChannelMouseMoveHandler = new MouseEventHandler(ShowVideoMouseMove);
            m_BackChannelMouseDownHandler = new MouseButtonEventHandler(ShowVideoMouseDown);
            m_BackChannelMouseUpHandler = new MouseButtonEventHandler(ShowVideoMouseUp);
            m_BackChannelMouseWheelHandler = new MouseWheelEventHandler(ShowVideoMouseWheel);
            m_BackChannelKeyDownHandler = new KeyEventHandler(ShowVideoKeyDown);
            m_BackChannelKeyUpHandler = new KeyEventHandler(ShowVideoKeyUp);

            this.MouseMove += m_BackChannelMouseMoveHandler;
            this.MouseDown += m_BackChannelMouseDownHandler;
            this.MouseUp += m_BackChannelMouseUpHandler;
            this.KeyDown += m_BackChannelKeyDownHandler;
            this.KeyUp += m_BackChannelKeyUpHandler;
            this.MouseWheel += m_BackChannelMouseWheelHandler;
            handlersAttached = true;
            }

            m_window_width = imClientArea.ActualWidth;
            m_window_height = imClientArea.ActualHeight;
            // Mouse factors map client pixels to 0 to 65535, and touch factors default to a 5760
            // by 3240 space. Example: a 1280 by 720 client gives about 51.2 and 91.0 for the mouse
            // pair, and 4.5 and 4.5 for touch.
            m_BackChannelxConstant = (float)(65535f / m_window_width);
            m_BackChannelyConstant = (float)(65535f / m_window_height);
            m_BackChannelTouchXConstant = (float)(5760 / m_window_width);
            m_BackChannelTouchYConstant = (float)(3240 / m_window_height);

            Dictionary<string, object> theData_ShowVideo = new Dictionary<string, object>();
            Dictionary<string, object> theResponse_ShowVideo = null;
            if (m_CurrentHIDAttribute != null)
            {
                m_CurrentHIDAttribute.ExecOperation(theData_ShowVideo, ref theResponse_ShowVideo);
                // A null response leaves the previous flags and touch subscription as they were.
                if (null == theResponse_ShowVideo)
                {
                    return;
                }
                m_CurrentHIDControl3_Enable = false;    //重置是否作为触屏设备
                m_CurrentHIDControl4_Enable = false;    //重置是否支持触屏坐标为屏幕分辨率支持
                m_CurrentHIDControl5_Enable = false;    //重置是否支持触控板

                // Flags absent from the response stay false after the reset above.
                if (theResponse_ShowVideo.ContainsKey("HIDControl3"))
                {
                    m_CurrentHIDControl3_Enable = (bool)theResponse_ShowVideo["HIDControl3"];   //获取是否作为触控设备
                }
                if (theResponse_ShowVideo.ContainsKey("HIDControl4"))
                {
                    m_CurrentHIDControl4_Enable = (bool)theResponse_ShowVideo["HIDControl4"];   //获取是否支持坐标转换为屏幕分辨率    
                }
                if (theResponse_ShowVideo.ContainsKey("HIDControl5"))
                {
                    m_CurrentHIDControl5_Enable = (bool)theResponse_ShowVideo["HIDControl5"];   //获取是否支持触控板
                }
            }

            //根据按键支持更改触控转化
            if (m_CurrentHIDControl4_Enable)
            {
                // With HIDControl4, the touch pair uses the same 0 to 65535 scale as the mouse
                // pair.
                m_BackChannelTouchXConstant = (float)(65535f / m_window_width);
                m_BackChannelTouchYConstant = (float)(65535f / m_window_height);
            }

            // The touch-frame handler exists only while HIDControl3 is on. Touch.FrameReported is
            // a static event, so the handler must be removed explicitly when touch forwarding
            // ends.
            if (m_CurrentHIDControl3_Enable)
            {
                if (m_BackChannelTouchFrameEventHandler == null)
                {
                    m_BackChannelTouchFrameEventHandler = new TouchFrameEventHandler(ShowVideoTouchFrameReported);
                    Touch.FrameReported += m_BackChannelTouchFrameEventHandler;
                }
            }
            else
            {
                if (m_BackChannelTouchFrameEventHandler != null)
                {
                    Touch.FrameReported -= m_BackChannelTouchFrameEventHandler;
                    m_BackChannelTouchFrameEventHandler = null;
                }
            }
        }

        /// <summary>
        /// 窗体大小改变时被回调，
        /// </summary>
        private void Window_SizeChanged(object sender, EventArgs e)
        {
            // Recomputes the same factors as ShowVideoAction and keeps the current HIDControl4
            // choice, so coordinates stay scaled to the new client size.
            m_window_width = imClientArea.ActualWidth;
            m_window_height = imClientArea.ActualHeight;

            m_BackChannelxConstant = (float)(65535f / m_window_width);
            m_BackChannelyConstant = (float)(65535f / m_window_height);

            m_BackChannelTouchXConstant = (float)(5760 / m_window_width);
            m_BackChannelTouchYConstant = (float)(3240 / m_window_height);

            //根据按键支持更改触控转化
            if (m_CurrentHIDControl4_Enable)
            {
                m_BackChannelTouchXConstant = (float)(65535f / m_window_width);
                m_BackChannelTouchYConstant = (float)(65535f / m_window_height);
            }

            Console.WriteLine("ShowVideo Window_SizeChangede W = {0} H = {1} m_w_w = {2} m_w_h = {3} x = {4} y = {5}!!!", this.Width, this.Height, m_window_width, m_window_height, this.Left, this.Top);
            Console.WriteLine("ShowVideo Window_SizeChanged xConstant = {0} yConstant = {1} TouchXConstant = {2} TouchYConstant = {3}!!!", m_BackChannelxConstant, m_BackChannelyConstant, m_BackChannelTouchXConstant, m_BackChannelTouchYConstant);
        }

        //check point 改回调
        private void ConnectShowVideo(Dictionary<string, object> theData)
        {
            // Only a CHECKPOINT entry equal to 5 triggers the HID setup; other values and missing
            // or null data are ignored.
            if (closed || theData == null || !theData.TryGetValue("CHECKPOINT", out object checkpointValue))
            {
                return;
            }

            int checkpointInt = Convert.ToInt32(checkpointValue);
            if (checkpointInt == 5)
            {
                showPMVideoWindow();
            }
        }

        public void showPMVideoWindow()
        {
            // The generation is read before queuing. If InvalidateTouchbackSession runs before the
            // queued action, the numbers differ and the stale action is skipped.
            long generation = Interlocked.Read(ref viewGeneration);
            // No work is queued once the window is closed or its dispatcher is shutting down.
            if (closed || this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished)
            {
                return;
            }
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!closed && generation == Interlocked.Read(ref viewGeneration))
                {
                    ShowVideoAction();
                }
            }));
        }

        //鼠标移动事件
        private void ShowVideoMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are forwarded only during capture. Stylus-promoted mouse events are dropped
            // while touch forwarding is on, since touch frames are sent on their own path.
            if (!m_MouseCaptureActive || !CanUseTouchback(PMHIDType.HID_MOUSE)) return;
            if (m_CurrentHIDControl3_Enable && e.StylusDevice != null)
            {
                return;
            }

            Point point = Mouse.GetPosition(this);
            if (m_SuppressNextMouseMove)
            {
                m_SuppressNextMouseMove = false;
                m_LastPointInShowVideo = point;
                m_LastPointInit = true;
                e.Handled = true;
                return;
            }
            if (!m_LastPointInit)
            {
                m_LastPointInShowVideo = point;
                m_LastPointInit = true;
                return;
            }
            // Deltas are truncated toward zero and sent doubled. Example: moving 3.7 px right and
            // 1.2 px up gives dx 3 and dy -1, sent as 6 and -2.
            int dx = (int)(point.X - m_LastPointInShowVideo.X);//客户端显示video有偏移量此处处理
            int dy = (int)(point.Y - m_LastPointInShowVideo.Y);
            // Sub-pixel motion is not sent and the reference is not moved, so slow movement
            // accumulates until it reaches a whole pixel.
            if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1) return;

            SendTouchPadEvent((int)HIDMouseAction.HID_MOUSE_MOVE, dx * 2, dy * 2);
            // Recentering after each send leaves room for further motion in every direction while
            // the cursor is hidden.
            MoveCursorToCaptureCenter();
        }

        //MouseUP 回调函数
        private void ShowVideoMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Buttons are forwarded only during capture.
            if (!m_MouseCaptureActive) return;
            // The left-up of the click that started capture is swallowed once.
            if (m_SuppressActivationMouseUp && e.ChangedButton == MouseButton.Left)
            {
                m_SuppressActivationMouseUp = false;
                e.Handled = true;
                return;
            }
            if (m_CurrentHIDControl3_Enable && e.StylusDevice != null)
            {
                //this mouse up note received from touch device.
                return;
            }

            int HidAction = 0;
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    HidAction = (int)HIDMouseAction.HID_MOUSE_LUP;
                    break;
                case MouseButton.Right:
                    HidAction = (int)HIDMouseAction.HID_MOUSE_RUP;
                    break;
                // Any button other than left and right, including the X buttons, is sent as the
                // middle button.
                default:
                    HidAction = (int)HIDMouseAction.HID_MOUSE_MUP;
                    break;
            }
            SendTouchPadEvent(HidAction, 0, 0);
            e.Handled = true;
        }

        //MouseDOWN 回调函数
        private void ShowVideoMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While not captured, a left click starts capture and is consumed, and other buttons
            // do nothing.
            if (!CanUseTouchback(PMHIDType.HID_MOUSE)) return;
            if (!m_MouseCaptureActive)
            {
                if (e.ChangedButton == MouseButton.Left) { StartMouseCapture(); e.Handled = true; }
                return;
            }
            if (m_CurrentHIDControl3_Enable && e.StylusDevice != null)
            {
                //this mouse down note received from touch device.
                return;
            }

            int HidAction = 0;
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    // A second click within the double-click time is sent as a double-click
                    // instead of a down, and TrackSentInput still treats it as holding the left
                    // button.
                    if (e.ClickCount == 2)
                    {
                        HidAction = (int)HIDMouseAction.HID_MOUSE_LDBLCLK;
                    }
                    else
                    {
                        HidAction = (int)HIDMouseAction.HID_MOUSE_LDOWN;
                    }
                    break;
                case MouseButton.Right:
                    HidAction = (int)HIDMouseAction.HID_MOUSE_RDOWN;
                    break;
                default:
                    HidAction = (int)HIDMouseAction.HID_MOUSE_MDOWN;
                    break;
            }
            SendTouchPadEvent(HidAction, 0, 0);
            e.Handled = true;
        }

        //MouseWheel 回调函数
        private void ShowVideoMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!m_MouseCaptureActive) return;
            if (m_CurrentHIDControl3_Enable && e.StylusDevice != null)
            {
                //this mouse wheel note received from touch device.
                return;
            }

            // Delta comes in units of 120 per notch and integer division truncates: 240 gives 2,
            // -120 gives -1, and 60 gives 0, which is still sent.
            int nRolCount = e.Delta / 120;

            SendTouchPadEvent((int)HIDMouseAction.HID_MOUSE_WHEEL, nRolCount, 0);
            e.Handled = true;
        }

        //键盘按下事件回调函数
        private void ShowVideoKeyDown(object sender, KeyEventArgs e)
        {
            // Escape during capture ends capture locally and is not forwarded.
            if (m_MouseCaptureActive && e.Key == Key.Escape)
            {
                StopMouseCapture();
                m_SuppressNextEscKeyUp = true;
                e.Handled = true;
                return;
            }
            if (!CanUseTouchback(PMHIDType.HID_KEYBOARD)) return;

            //============begin port cross-platform hid data,20151219============
            if (e.IsRepeat && !heldInputs.Contains("key:" + KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key)))
            {
                //此判断是当持续按下不放手时，会走到此回调函数中，需去除（当多次keydown事件不是由
                //KeyUp事件触发的时候，服务器端也会接收很多的按下事件，此判断是区分是否是按下不动的事件）
                return;
            }

            // Auto-repeat downs were skipped above unless the key's first down was sent and is
            // still held. Alt combinations arrive as Key.System, so the real key comes from
            // SystemKey and is sent as a Windows virtual-key code.
            int nVirtualCode = -1;

            //对功能按键部分进行键值重新映射，客户端一般使用标准键盘按键
            if (e.Key == Key.System) // Alt key
            {
                nVirtualCode = KeyInterop.VirtualKeyFromKey(e.SystemKey);
            }
            else
            {
                nVirtualCode = KeyInterop.VirtualKeyFromKey(e.Key);
            }
            //============end port cross-platform hid data,20151219============

            Dictionary<string, object> theData = new Dictionary<string, object>();
            theData["HIDType"] = (int)PMHIDType.HID_KEYBOARD;
            theData["HIDAction"] = (int)HIDKeyboardAction.HID_KEYBOARD_KEYDOWN;
            theData["Symbol"] = nVirtualCode;//新ios virtual key传值形式
            // The result is ignored, because failures surface through TouchbackError and the
            // owner's latched failure.
            TrySendHid(theData);

            e.Handled = true;
        }

        //键盘释放事件回调函数
        private void ShowVideoKeyUp(object sender, KeyEventArgs e)
        {
            if (m_SuppressNextEscKeyUp && e.Key == Key.Escape) // releasing the capture-mode Escape key is already released
            { m_SuppressNextEscKeyUp = false; e.Handled = true; return; }
            // Key-ups use the same virtual-key mapping as key-downs, so TrySendHid finds the
            // matching "key:" entry and drops the up if the press was never sent.
            if (!CanUseTouchback(PMHIDType.HID_KEYBOARD)) return;
            //============begin port cross-platform hid data,20151219============
            int nVirtualCode = -1;

            if (e.Key == Key.System) // Alt key
            {
                nVirtualCode = KeyInterop.VirtualKeyFromKey(e.SystemKey);
            }
            else
            {
                nVirtualCode = KeyInterop.VirtualKeyFromKey(e.Key);
            }
            //============end port cross-platform hid data,20151219============

            Dictionary<string, object> theData = new Dictionary<string, object>();
            theData["HIDType"] = (int)PMHIDType.HID_KEYBOARD;
            theData["HIDAction"] = (int)HIDKeyboardAction.HID_KEYBOARD_KEYUP;
            theData["Symbol"] = nVirtualCode;//新ios virtual key传值形式
            TrySendHid(theData);

            e.Handled = true;
        }

        //多点输入回调函数
        private void ShowVideoTouchFrameReported(object sender, TouchFrameEventArgs e)
        {
            // Touch points are taken relative to this window and offset by its Margin.
            if (!CanUseTouchback(PMHIDType.HID_TOUCH)) return;

            TouchPointCollection tpc = e.GetTouchPoints(this);
            Dictionary<string, object> theShowVideoSendData = new Dictionary<string, object>();

            Dictionary<string, object> subBody = null;

            double dpiWidthFactor = 0d;
            double dpiHeightFactor = 0d;
            // GetDpiFactor sets both factors to 1, so the touch constants alone decide the scale.
            GetDpiFactor(this, ref dpiWidthFactor, ref dpiHeightFactor);

            theShowVideoSendData["HIDType"] = (int)PMHIDType.HID_TOUCH;
            theShowVideoSendData["Count"] = tpc.Count;
            double touchX = 0;
            double touchY = 0;

            // Bounds use the window's Width and Height, not imClientArea's size.
            double marginTop = this.Margin.Top;
            double marginLeft = this.Margin.Left;
            double windowHeight = this.Height;
            double windowWidth = this.Width;

            int packetCount = 0;
            for (int i = 0; i < tpc.Count; i++)
            {
                touchX = tpc[i].Position.X - marginLeft;
                touchY = tpc[i].Position.Y - marginTop;

                string touchId = "touch:" + tpc[i].TouchDevice.Id.ToString();
                // A point is included only if it is a new press or its ID is already held, so
                // moves of touches that began outside are ignored.
                if (tpc[i].Action == TouchAction.Down || heldInputs.Contains(touchId))
                {
                    // A point outside the window is not sent. If it lifts there, its held entry is
                    // released on its own through the stored release payload.
                    if (touchX < 0 || touchX > windowWidth
                    || touchY < 0 || touchY > windowHeight)
                    {
                        if (tpc[i].Action == TouchAction.Up)
                        {
                            try { heldInputs.ReleaseOne(touchId, ValidReleaseSession); }
                            catch (Exception ex) { TouchbackOwner.Touchback.LatchInputFailure(); TouchbackError = ex.Message; }
                        }
                        continue;
                    }
                    subBody = new Dictionary<string, object>();
                    // The touch device ID identifies the pointer across frames and forms the
                    // "touch:" key in heldInputs.
                    subBody["ID"] = tpc[i].TouchDevice.Id;

                    if (tpc[i].Action == TouchAction.Down)
                    {
                        subBody["HIDAction"] = (int)HIDTouchAction.HID_TOUCH_DOWN;
                    }
                    else
                    {
                        if (tpc[i].Action == TouchAction.Move)
                        {
                            subBody["HIDAction"] = (int)HIDTouchAction.HID_TOUCH_MOVE;

                        }
                        else
                        {
                            if (tpc[i].Action == TouchAction.Up)
                            {
                                subBody["HIDAction"] = (int)HIDTouchAction.HID_TOUCH_UP;
                            }
                        }
                    }

                    //将坐标系转换成同接收端一致

                    subBody["TouchParam1"] = (int)((tpc[i].Position.X - marginLeft) * m_BackChannelTouchXConstant * dpiWidthFactor);
                    // Example: with the default touch constants on a 1280 by 720 client, a point
                    // at (640, 360) is sent as (2880, 1620).
                    subBody["TouchParam2"] = (int)((tpc[i].Position.Y - marginTop) * m_BackChannelTouchYConstant * dpiHeightFactor);

                    theShowVideoSendData[packetCount.ToString()] = subBody;
                    packetCount += 1;
                }

            }
            // Count is rewritten to the number of packets actually added, since skipped points
            // leave no key, and an empty frame is not sent.
            theShowVideoSendData["Count"] = packetCount;
            if (packetCount != 0)
                TrySendHid(theShowVideoSendData);

        }

        //接收传入的操作
        public void SetHIDOperation(OperationManaged CurrentHIDOperation)
        {
            // The public form binds to the owner's current epoch and does nothing without an
            // owner.
            var main = TouchbackOwner;
            if (main == null) return;
            SetHIDOperation(CurrentHIDOperation, main.TouchbackSessionEpoch);
        }

        internal void SetHIDOperation(OperationManaged operation, long epoch)
        {
            var main = TouchbackOwner;
            // Calls for another epoch or while another window is displayed are ignored, as is a
            // repeat of the current binding.
            if (closed || main == null || epoch != main.TouchbackSessionEpoch ||
                main.displaying_video != this) return;
            if (operation == m_CurrentHIDOperation && epoch == bindingEpoch) return;
            // Replacing one operation with another in the same epoch first sends releases through
            // the old one. If TouchbackError is set afterwards, the old binding is kept.
            if (operation != null && m_CurrentHIDOperation != null && bindingEpoch == epoch)
            {
                SuspendTouchbackInput();
                if (TouchbackError != null) return;
            }
            else
            {
                // In other cases, such as a first binding, a new epoch or clearing to null, held
                // inputs are forgotten without sending releases.
                heldInputs.Clear(); StopMouseCapture(); ResetLocalInput();
            }
            m_CurrentHIDOperation = operation;
            bindingEpoch = epoch;
        }

        /// <summary>
        /// Accepts an attribute only for the bound epoch of the displayed window. Changing the
        /// attribute while handlers are attached suspends input first, since the new flags may
        /// change which inputs are allowed.
        /// </summary>
        public void SetHIDAttribute(OperationManaged CurrentHIDAttribute)
        {
            var main = TouchbackOwner;
            if (closed || main == null || main.displaying_video != this ||
                bindingEpoch != main.TouchbackSessionEpoch) return;
            if (m_CurrentHIDAttribute != CurrentHIDAttribute && handlersAttached) SuspendTouchbackInput();
            m_CurrentHIDAttribute = CurrentHIDAttribute;
            // A null attribute turns every capability off and unhooks touch frames immediately,
            // without waiting for ShowVideoAction.
            if (CurrentHIDAttribute == null)
            {
                m_CurrentHIDControl3_Enable = false;    //重置是否作为触屏设备
                m_CurrentHIDControl4_Enable = false;    //重置是否支持触屏坐标为屏幕分辨率支持
                m_CurrentHIDControl5_Enable = false;    //重置是否支持触控板

                if (m_BackChannelTouchFrameEventHandler != null)
                {
                    Touch.FrameReported -= m_BackChannelTouchFrameEventHandler;
                }
                m_BackChannelTouchFrameEventHandler = null;
            }
            // Rerunning ShowVideoAction re-reads the flags. Before the first checkpoint no
            // handlers exist, so the flags are read when ShowVideoAction first runs.
            if (handlersAttached) ShowVideoAction();
        }

        /// <summary>
        /// 获取窗体DPI
        /// </summary>
        /// <param name="window">窗体</param>
        /// <param name="DpiWidthFactor">宽度比例因子</param>
        /// <param name="DpiHeightFactor">高度比例因子</param>
        public static void GetDpiFactor(Window window, ref double DpiWidthFactor, ref double DpiHeightFactor)
        {
            PresentationSource source = PresentationSource.FromVisual(window);
            Matrix matrix = source.CompositionTarget.TransformToDevice;
            DpiWidthFactor = 1;
            DpiHeightFactor = 1;
        }

    }
}
