/*
 * Runs a settings window for an account login and an audio input device. The constructor restores
 * the saved account name and password from an INI file and the "save" checkbox state from the
 * registry, then lists the audio input devices. The checkbox handlers write the current fields to
 * the INI file or clear them there, and also record the checkbox state in the registry. Once
 * started, a one-second timer polls the shared static `isLogined` flag, shows "Connected" and
 * stops. Choosing a device other than "None" posts a notification carrying the device name.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using PeerMedia;
using INIFile;
using Microsoft.Win32;

using DirectShowLib;


namespace PMPlayerWPF
{
    public partial class GmailSetting : System.Windows.Window
    {
        /// <summary>
        /// Polls the login flag once a second. It stops itself after the first tick that sees the
        /// flag set.
        /// </summary>
        public DispatcherTimer LoginStatusTimer;
        /// <summary>
        /// Shared across all instances and read by the timer tick.
        /// </summary>
        public static bool isLogined = false;
        /// <summary>
        /// The most recently constructed window, returned by `defaultGmailSetting`.
        /// </summary>
        public static GmailSetting This;

        /// <summary>
        /// Combo item `i` maps to `m_AudioDevices[i - 1]`, because "None" occupies index 0.
        /// </summary>
        private DsDevice[] m_AudioDevices;

        private delegate void OnExecOperationDelegate(OperationManaged Operation);

        public GmailSetting()
        {
            InitializeComponent();

            // Opened writable. A missing key leaves the checkbox at its designer default.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                cbSaveLoginData.IsChecked = Convert.ToBoolean(key.GetValue("SaveGmailAccount", false));
                key.Close();
            }
            // The handlers are attached after `IsChecked` is set from the registry, so restoring
            // the state does not rewrite or clear the INI values.
            cbSaveLoginData.Checked += new RoutedEventHandler(cbSaveLoginData_Checked);
            cbSaveLoginData.Unchecked += new RoutedEventHandler(cbSaveLoginData_Unchecked);

            GetIniFile ini = new GetIniFile(InitWindow.SettingFolder + "setting.ini");
            txGmailUseName.Text = ini.GetStrValue("Gmail", "Account", string.Empty);
            // The password is stored encrypted for the current Windows user. A value that does not
            // decrypt, such as an empty one, leaves the box empty.
            try
            {
                txGmailPasswd.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(ini.GetStrValue("Gmail", "Password", string.Empty)), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
            }

            LoginStatusTimer = new DispatcherTimer();
            LoginStatusTimer.Interval = new TimeSpan(0, 0, 1);
            LoginStatusTimer.Tick += new EventHandler(LoginStatusTimer_Tick);

            // The reader is only needed for the account values, so it is disposed once they are
            // read.
            ini.Dispose();
            SearchDevice();
            // Assigned last, so `defaultGmailSetting` returns null until a window has finished
            // constructing.
            This = this;
        }

        public static GmailSetting defaultGmailSetting()
        {
            return This;
        }

        void LoginStatusTimer_Tick(object sender, System.EventArgs e)
        {
            if (GmailSetting.isLogined)
            {
                lbLoginStatus.Content = "Connected";
                lbLoginStatus.Foreground = System.Windows.Media.Brushes.Blue;
                LoginStatusTimer.Stop();
            }
        }

        void cbSaveLoginData_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetInifile ini = new SetInifile(InitWindow.SettingFolder + "setting.ini");
                // Both values are overwritten with empty strings. On the next launch the password
                // decryption fails and the box stays empty.
                ini.SetStrValue("Gmail", "Account", String.Empty);
                ini.SetStrValue("Gmail", "Password", String.Empty);
                ini.UpdateFile();
            }
            catch
            {
                MessageBox.Show("Delete Account Error!");
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                // Records the new checkbox state so the next constructor restores it. A missing
                // key skips this step silently.
                key.SetValue("SaveGmailAccount", cbSaveLoginData.IsChecked);
                key.Close();
            }
        }

        void cbSaveLoginData_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetInifile ini = new SetInifile(InitWindow.SettingFolder + "setting.ini");
                // This saves the fields as they are at the moment of checking. Later edits are not
                // written by this handler. The password is encrypted for the current Windows user.
                ini.SetStrValue("Gmail", "Account", txGmailUseName.Text);
                ini.SetStrValue("Gmail", "Password", Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(txGmailPasswd.Password), null, DataProtectionScope.CurrentUser)));
                ini.UpdateFile();
            }
            catch
            {
                MessageBox.Show("Save Account Error!");
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                key.SetValue("SaveGmailAccount", cbSaveLoginData.IsChecked);
                key.Close();
            }
        }
        
        private void btnStartService_Click(object sender, RoutedEventArgs e)
        {
            App.GetDefaultApp().StartService();
        }

        /// <summary>
        /// Device name to preselect in `SearchDevice`. If no device name matches, "None" stays
        /// selected.
        /// </summary>
        public String m_AudioDeviceName;
        public void SearchDevice()
        {
            cbAudioDevice.Items.Clear();
            cbAudioDevice.Items.Add("None");
            cbAudioDevice.SelectedIndex = 0;

            m_AudioDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
            for (int i = 0; i < m_AudioDevices.Length; i++)
            {
                cbAudioDevice.Items.Add(m_AudioDevices[i].Name);
            }

            // Compares each item with its device at offset `i - 1`. With devices [A, B] and name
            // B, the items are None, A, B, and `i = 2` matches `m_AudioDevices[1]`, which selects
            // index 2.
            for (int i = 1; i < cbAudioDevice.Items.Count; i++)
            {
                if (m_AudioDevices[i - 1].Name == m_AudioDeviceName)
                {
                    cbAudioDevice.SelectedIndex = i;
                    break;
                }
                cbAudioDevice.SelectedIndex = 0;
            }
        }

        public string PM_CAM_CONFIG_AUDIO_SOURCE = "PM_Cam_Config_Audio_Source";
        public string PM_NOTIFICATION_DOMAIN_STATUS_CHANGE = "PM_Notification_Domain_Status_Changed";
        private void cbAudioDevice_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // An empty list, such as right after `Clear`, posts nothing.
            if (cbAudioDevice.Items.Count > 0)
            {
                int iIndex = cbAudioDevice.SelectedIndex;
                // Index 0 is the "None" entry, which sends no notification.
                if( iIndex == 0 )
                {
                    return;
                }
                String AudioDevName = (String)cbAudioDevice.Items[iIndex];
                NotificationManagerManaged nm = NotificationManagerManaged.defaultNotificationManager();

                System.Collections.Generic.Dictionary<String, object> parameters = new System.Collections.Generic.Dictionary<String, object>();
                parameters.Add("VALUE", AudioDevName);
                nm.PostNotification(PM_CAM_CONFIG_AUDIO_SOURCE, parameters);
            }
        }

    }
}
