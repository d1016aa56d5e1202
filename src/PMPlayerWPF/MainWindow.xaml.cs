/*
 * Builds the borderless main window of a single-instance WPF player and draws its own caption bar.
 * The constructor exits the process if another copy is already running, loads the default settings
 * and hides the window. It then queues the loading of the caption button images and the wiring of
 * their mouse handlers on the dispatcher. Each button swaps its picture on enter, leave, press and
 * release, using PNG files read from the img folder next to the executable. Releasing a button
 * minimizes, maximizes or restores, or closes the window, and closing the window shuts down the
 * whole application.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xml = System.Xml;
using DirectShowLib;
using NSSModel;
using System.Net.Sockets;


namespace PMPlayerWPF
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public static int FormWidth = 450;
        public static int FormHeight = 253;
        public static int SetupWidth = 569;
        public static int SetupHeight = 600;
        /// <summary>
        /// Static, so every MainWindow shares one settings object, and each constructor call
        /// replaces it with a fresh default.
        /// </summary>
        static AppSetting m_Setting = null;
        /// <summary>
        /// Registry subkey path with no hive; the code that opens it decides the root key.
        /// </summary>
        public static string RegKey = @"Software\DraraTor Vision\SynRemote";
        /// <summary>
        /// Per-user roaming application data folder, ending in a backslash so that a file name can
        /// be appended directly.
        /// </summary>
        public static string SettingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DraraTor Vision\SynRemote" + @"\";

        private Mutex m;
        public ObservableCollection<Item> Items { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            // Loads the settings before the single-instance check, so a second copy also builds
            // them before it exits.
            m_Setting = AppSetting.GetDefaultSetting();


            //防止重複执行 
            String proName = System.AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            // The list includes the current process, so a count above one means another process
            // with the same name is already running.
            if (Process.GetProcessesByName(proName).Length > 1) //如果可以获取相关进程信息，则说明本例已经在运行，将它关闭 
            {
                // Exit code 0 ends this new copy at once, before any handlers are attached or
                // images are loaded.
                System.Environment.Exit(0); //关闭会自动运行的本进程 
            }

            // Clears any application-wide cursor override so that each element's own cursor is
            // used again.
            System.Windows.Input.Mouse.OverrideCursor = null;

            // Closing this window ends the application through OnWindowClosed rather than relying
            // on the shutdown mode.
            Closed += OnWindowClosed;

            this.Hide();

            // Deferred until after the constructor returns, so the named XAML elements are fully
            // set up before images are assigned and handlers attached.
            this.Dispatcher.BeginInvoke
            (
                new Action(() =>
                {
                    LoadImage();

                    SetupCaptionBarFunctions();
                }
            ) );
        }

        public void LoadImage()
        {
            LoadCaptionBarImage();
        }
        private void imToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The list grid's visibility is the toggle state; the text grid and both column widths
            // are kept in step with it.
            if (tx_lists_grid_main.Visibility == System.Windows.Visibility.Visible)
            {
                tx_list_text_grid_main.Visibility = System.Windows.Visibility.Collapsed;
                tx_lists_grid_main.Visibility = System.Windows.Visibility.Collapsed;
                // Setting both column widths to zero pixels lets the grid give their space to the
                // remaining columns while collapsed.
                tx_list_text_define.Width = new GridLength(0, GridUnitType.Pixel);
                tx_lists_define_main.Width = new GridLength(0, GridUnitType.Pixel);

                // Collapsed shows main-menu.png; expanded (below) shows PrePage.png, so the icon
                // reflects the current panel state.
                ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\main-menu.png"));
                extend.Source = action;
            }
            else
            {
                tx_list_text_grid_main.Visibility = System.Windows.Visibility.Visible;
                tx_lists_grid_main.Visibility = System.Windows.Visibility.Visible;
                // Expanding restores fixed 200-pixel widths, not whatever width the columns had
                // before collapsing.
                tx_list_text_define.Width = new GridLength(200, GridUnitType.Pixel);
                tx_lists_define_main.Width = new GridLength(200, GridUnitType.Pixel);
                ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\PrePage.png"));
                extend.Source = action;
            }

        }


        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Shutdown ends the whole application, including any other windows it still has open.
            System.Windows.Application.Current.Shutdown();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Called once, from the dispatcher callback in the constructor; calling it again would
        /// attach every handler a second time.
        /// </summary>
        private void SetupCaptionBarFunctions()
        {
            imClose.MouseLeftButtonUp += imClose_MouseLeftButtonUp;
            imMax.MouseLeftButtonUp += imMax_MouseLeftButtonUp;
            imMin.MouseLeftButtonUp += imMin_MouseLeftButtonUp;

            imClose.MouseEnter += imClose_MouseEnter;
            imClose.MouseLeave += imClose_MouseLeave;
            imClose.MouseLeftButtonDown += imClose_MouseLeftButtonDown;

            imMax.MouseEnter += imMax_MouseEnter;
            imMax.MouseLeave += imMax_MouseLeave;
            imMax.MouseLeftButtonDown += imMax_MouseLeftButtonDown;

            imMin.MouseEnter += imMin_MouseEnter;
            imMin.MouseLeave += imMin_MouseLeave;
            imMin.MouseLeftButtonDown += imMin_MouseLeftButtonDown;

            // Only one element starts window dragging: the caption image when it is visible,
            // otherwise the border behind it.
            if (imCaption.Visibility == System.Windows.Visibility.Visible)
            {
                imCaption.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.imCaption_MouseLeftButtonDown);
                // Removing with a new delegate works because delegates bound to the same target
                // and method compare equal.
                bdCaption.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.imCaption_MouseLeftButtonDown);
            }
            else
            {
                imCaption.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(this.imCaption_MouseLeftButtonDown);
                bdCaption.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.imCaption_MouseLeftButtonDown);
            }
        }

        /// <summary>
        /// Every picture is an absolute file URI under the executable's img folder, so a missing
        /// file throws here.
        /// </summary>
        public void LoadCaptionBarImage()
        {
            // One try covers all the files, so a failure on any one leaves the buttons after it
            // with their previous images.
            try
            {
                ImageSource top = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\CaptionBar.png"));

                ImageSource Close = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Exit.png"));
                imClose.Source = Close;

                ImageSource Max = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Max.png"));
                imMax.Source = Max;

                ImageSource Min = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Min.png"));
                imMin.Source = Min;
            }
            catch (Exception ex)
            {
                PMSystem.OutputDebugMessage("ASize image error: " + ex.Message);
                return;
            }
        }

        private void imCaption_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the call is made only while it is
            // pressed.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }


        /// <summary>
        /// Press shows Min_P, hover shows Min_O and leaving restores Min; the close button follows
        /// the same three-state pattern.
        /// </summary>
        private void imMin_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Min_P.png"));
            imMin.Source = action;
        }
        private void imMin_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Min.png"));
            imMin.Source = action;
        }
        private void imMin_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Min_O.png"));
            imMin.Source = action;
        }

        private void imMin_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The hover image is restored before minimizing, because the cursor is still over the
            // button when it is released.
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Min_O.png"));
            imMin.Source = action;
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The max button's picture depends on the window state: the Max set while normal and the
        /// Normal set while maximized, each with plain, _O and _P forms.
        /// </summary>
        private void imMax_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //增加查询是否最大化
            try
            {
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Normal_P.png"));
                    imMax.Source = action;
                }
                else
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Max_P.png"));
                    imMax.Source = action;
                }
            }
            catch (Exception ex)
            {
                PMSystem.OutputDebugMessage("imMax_MouseLeftButtonDown active error: " + ex.Message);
                return;
            }
        }
        private void imMax_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Max.png"));
                    imMax.Source = action;
                }
                else
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Normal.png"));
                    imMax.Source = action;
                }
            }
            catch (Exception ex)
            {
                PMSystem.OutputDebugMessage("imMax_MouseLeave active error: " + ex.Message);
                return;
            }
        }
        private void imMax_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Max_O.png"));
                    imMax.Source = action;
                }
                else
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Normal_O.png"));
                    imMax.Source = action;
                }
            }
            catch (Exception ex)
            {
                PMSystem.OutputDebugMessage("imMax_MouseEnter active error: " + ex.Message);
                return;
            }
        }

        private void imMax_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The state is toggled first and the icon is then chosen from the new state, e.g.
                // Normal becomes Maximized and shows Normal_O.
                this.WindowState = this.WindowState != System.Windows.WindowState.Maximized ?
                    System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
                if (this.WindowState != System.Windows.WindowState.Maximized)
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Max_O.png"));
                    imMax.Source = action;
                }
                else
                {
                    ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Normal_O.png"));
                    imMax.Source = action;
                }
            }
            catch (Exception ex)
            {
                // This message reuses the MouseEnter handler's name, so a logged failure here
                // reads as if it came from imMax_MouseEnter.
                PMSystem.OutputDebugMessage("imMax_MouseEnter active error: " + ex.Message);
                return;
            }
        }

        private void imClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Exit_P.png"));
            imClose.Source = action;
        }

        private void imClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Exit.png"));
            imClose.Source = action;
        }
        private void imClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageSource action = new BitmapImage(new Uri(System.Windows.Forms.Application.StartupPath + @"\img\Exit_O.png"));
            imClose.Source = action;
        }
        private void imClose_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closing raises Closed, which OnWindowClosed turns into an application shutdown.
            this.Close();
        }
    }
}
