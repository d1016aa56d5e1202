/*
 * Three flags control how the dialog closes: connecting blocks a second OK while connect is
 * awaited, connected is set before a successful Close so that Closing skips cancel, and closed
 * tells the awaited continuation that the window went away in the meantime. Codes are checked by
 * LoginCodeMemoryPolicy.IsValidCode before connect is called.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PeerMedia;

namespace PMPlayerWPF
{
    /// <summary>
    /// Asks for a receiver's login code. Each valid code entered starts connect and waits for it:
    /// success closes the dialog, a wrong code or another error is shown and the user may try
    /// again. Dismissing the dialog in any other way calls cancel.
    /// </summary>
    public partial class LoginCodeDialog : Window
    {
        private readonly Func<string, Task<PMPlayerError>> connect;
        private readonly Action cancel;
        private bool connecting;
        private bool connected;
        private bool closed;

        public LoginCodeDialog(Func<string, Task<PMPlayerError>> connect, Action cancel, bool invalidCode)
        {
            InitializeComponent();
            this.connect = connect;
            this.cancel = cancel;
            if (invalidCode)
                ShowMessage("The login code was refused. Please enter the login code again.");
            Loaded += delegate { CodeBox.Focus(); };
            // Closing runs for every way of closing, including the Cancel button and the success
            // path, so cancel is called unless connected was set first.
            Closing += delegate { if (!connected) this.cancel(); };
            Closed += delegate { closed = true; };
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so without this check a click during the await would
            // start a second connect.
            if (connecting) return;
            string code = CodeBox.Text;
            if (!LoginCodeMemoryPolicy.IsValidCode(code))
            {
                ShowMessage("Please enter a four-digit login code (1000 to 9999).");
                return;
            }
            connecting = true;
            OkButton.IsEnabled = false;
            CodeBox.IsEnabled = false;
            PMPlayerError error;
            try
            {
                error = await connect(code);
            }
            catch (Exception)
            {
                // Any exception from connect is treated as Cancelled and shown with the cancelled
                // text.
                error = PMPlayerError.Cancelled;
            }
            connecting = false;
            // If the user closed the dialog during the await, Closing has already called cancel,
            // and returning here avoids setting DialogResult on or touching the controls of a
            // closed window.
            if (closed) return;
            if (error == PMPlayerError.NoError)
            {
                // This must come before Close, or the Closing handler would call cancel after a
                // successful connect.
                connected = true;
                DialogResult = true;
                Close();
                return;
            }
            OkButton.IsEnabled = true;
            CodeBox.IsEnabled = true;
            // A refused code gets a retry prompt instead of ConnectionErrorText's message, and the
            // code is then selected so it can be retyped.
            ShowMessage(error == PMPlayerError.PMP_Error_Invalid_Login_Code
                ? "The login code is incorrect. Please try again."
                : ConnectionErrorText.Text(error));
            CodeBox.SelectAll();
            CodeBox.Focus();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowMessage(string message)
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }

        private void CaptionBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
