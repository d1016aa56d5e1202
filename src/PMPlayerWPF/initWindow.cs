/*
 * Code-behind for a custom-chrome window that draws its own caption bar and minimize,
 * maximize/restore and close buttons. It also has a toggle that shows or hides two side panels.
 * Every image is loaded from the img folder under the executable's startup directory and swapped
 * into Image controls as the mouse enters, leaves, presses or releases them. The press and release
 * handlers also change the window state, shut the application down or start a window drag. There
 * is no shared state beyond the controls themselves; the maximize icon is chosen by reading the
 * window's current WindowState each time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;

using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataFormat = System.Windows.DataFormat;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace PMPlayerWPF
{
    public partial class InitWindow : Window
    {
        public static string RegKey = "Software\\DraraTor Vision\\SynRemote";
        /// <summary>
        /// The path is built by plain concatenation and ends in a backslash, so callers can append
        /// a file name directly.
        /// </summary>
        public static string SettingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DraraTor Vision\\SynRemote\\";

        private Mutex m;
        /// <summary>
        /// ObservableCollection raises change notifications, so controls bound to Items update when
        /// entries are added or removed.
        /// </summary>
        public ObservableCollection<Item> Items { get; set; }


        public InitWindow()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Each image path is the startup directory plus a relative path, for example StartupPath +
        /// "\\" + "img\\Exit.png", and is turned into a file Uri for BitmapImage. All four loads
        /// share one try block, so if one file fails to load, for example Exit.png, the later Max
        /// and Min icons are not set and only a debug message is written.
        /// </summary>
        public void LoadCaptionBarImage()
        {
            try
            {
                string imgPath;

                imgPath = "img\\CaptionBar.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.imCaptionInit.Source = img;

                imgPath = "img\\Exit.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.imCloseInit.Source = img;

                imgPath = "img\\Max.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.imMaxInit.Source = img;

                imgPath = "img\\Min.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.imMinInit.Source = img;
            }
            catch (Exception ex)
            {
                NSSModel.PMSystem.OutputDebugMessage("ASize image error: " + ex.Message);
            }
        }

        #region Mouse

        /// <summary>
        /// Whether to collapse or expand is decided only from tx_lists_grid's visibility;
        /// tx_list_text_grid and both column widths are set to match it on each click.
        /// </summary>
        private void imToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.tx_lists_grid.Visibility == Visibility.Visible)
            {
                this.tx_list_text_grid.Visibility = Visibility.Hidden;
                this.tx_lists_grid.Visibility = Visibility.Hidden;
                // Hiding the grids alone would leave their space reserved, so both column
                // definitions are also set to 0 pixels to give the room back to the rest of the
                // layout.
                this.server_list_define.Width = new GridLength(0, GridUnitType.Pixel);
                this.tx_lists_define.Width = new GridLength(0, GridUnitType.Pixel);

                //extend image

                string imgPath;
                imgPath = "img\\main-menu.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                ImageSource img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.extend.Source = img;
            }
            else
            {
                this.tx_list_text_grid.Visibility = Visibility.Visible;
                this.tx_lists_grid.Visibility = Visibility.Visible;
                // Expanding restores both columns to a fixed 200 pixels each, whatever width they
                // had before being collapsed.
                this.server_list_define.Width = new GridLength(200, GridUnitType.Pixel);
                this.tx_lists_define.Width = new GridLength(200, GridUnitType.Pixel);

                ImageSource img;
                string imgPath;
                imgPath = "img\\PrePage.png";
                imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                this.extend.Source = img; 
            }
        }

        #region Minus Button

        /// <summary>
        /// The four minimize handlers form a small state machine on imMinInit: Min_P is shown while
        /// the button is held, Min_O while the pointer hovers or after release, and Min on leave.
        /// </summary>
        private void imMin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Min_P.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;

            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imMinInit.Source = img;
        }

        private void imMin_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Min.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;

            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imMinInit.Source = img;
        }

        private void imMin_MouseEnter(object sender, MouseEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Min_O.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;

            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imMinInit.Source = img;
        }

        /// <summary>
        /// The hover image is set before minimizing, so the button already shows Min_O when the
        /// window is restored while the pointer is still over it.
        /// </summary>
        private void imMin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImageSource img;
            string imgPath;

            imgPath = "img\\Min_O.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imMinInit.Source = img;

            this.WindowState = WindowState.Minimized;
        }

        #endregion

        #region Max/Normal Button

        /// <summary>
        /// The state change happens on press, not release. If the window is not maximized, it shows
        /// Normal_P and maximizes; otherwise it shows Max_P and returns to Normal. Either way, the
        /// icon now offers the opposite action.
        /// </summary>
        private void imMax_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ImageSource img;
                string imgPath;

                if (this.WindowState != WindowState.Maximized)
                {
                    imgPath = "img\\Normal_P.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;

                    this.WindowState = WindowState.Maximized;
                }
                else
                {
                    imgPath = "img\\Max_P.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                    this.WindowState = WindowState.Normal;
                }
            }
            catch (Exception ex)
            {
                NSSModel.PMSystem.OutputDebugMessage("imMax_MouseLeftButtonDown active error: " + ex.Message);
            }
        }

        /// <summary>
        /// On leave, the resting icon is picked from the current state: Max when the window is
        /// normal or minimized, Normal when it is maximized.
        /// </summary>
        private void imMax_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                ImageSource img;
                string imgPath;

                if (this.WindowState != WindowState.Maximized)
                {
                    imgPath = "img\\Max.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }
                else
                {
                    imgPath = "img\\Normal.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }
            }
            catch (Exception ex)
            {
                NSSModel.PMSystem.OutputDebugMessage("imMax_MouseLeave active error: " + ex.Message);
            }
        }

        /// <summary>
        /// Enter uses the same rule as leave but with the _O hover variants.
        /// </summary>
        private void imMax_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                ImageSource img;
                string imgPath;

                if (this.WindowState != WindowState.Maximized)
                {
                    imgPath = "img\\Max_O.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }
                else
                {
                    imgPath = "img\\Normal_O.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }
            }
            catch (Exception ex)
            {
                NSSModel.PMSystem.OutputDebugMessage("imMax_MouseEnter active error: " + ex.Message);
            }
        }

        /// <summary>
        /// Because the press handler has already switched WindowState, this picks the hover icon
        /// for the new state. For example, after maximizing it shows Normal_O.
        /// </summary>
        private void imMax_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ImageSource img;
                string imgPath;

                if (this.WindowState != WindowState.Maximized)
                {
                    imgPath = "img\\Max_O.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }
                else
                {
                    imgPath = "img\\Normal_O.png";
                    imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
                    this.imMaxInit.Source = img;
                }

            }
            catch (Exception ex)
            {
                NSSModel.PMSystem.OutputDebugMessage("imMax_MouseEnter active error: " + ex.Message);
            }
        }
        #endregion

        #region Close Button

        /// <summary>
        /// Shutdown is requested on button press, so the pressed image is set first, but the window
        /// may close before it is drawn. Application.Current.Shutdown goes through WPF's normal
        /// shutdown path, unlike btExit_Click.
        /// </summary>
        private void imClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Exit_P.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imCloseInit.Source = img;

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Restores the resting close icon when the pointer leaves.
        /// </summary>
        private void imClose_MouseLeave(object sender, MouseEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Exit.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imCloseInit.Source = img;
        }

        /// <summary>
        /// Shows the hover close icon when the pointer enters.
        /// </summary>
        private void imClose_MouseEnter(object sender, MouseEventArgs e)
        {
            ImageSource img;
            string imgPath;
            imgPath = "img\\Exit_O.png";
            imgPath = System.Windows.Forms.Application.StartupPath + "\\" + imgPath;
            img = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgPath));
            this.imCloseInit.Source = img;
        }

        private void imClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        #endregion

        #region cross button
        /// <summary>
        /// Environment.Exit ends the process at once with exit code 0, without going through WPF's
        /// Application.Shutdown sequence used by the close image.
        /// </summary>
        private void btExit_Click(object sender, RoutedEventArgs e)
        {
            System.Environment.Exit(0);
        }
        #endregion

        #region Main Window Move

        /// <summary>
        /// DragMove only works while the left mouse button is held, which this MouseLeftButtonDown
        /// handler ensures. It lets the user move the window by dragging brBase.
        /// </summary>
        private void brBase_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        #endregion
    }
}
