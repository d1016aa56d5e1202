/*
 * Maps a PMPlayerError to a message for the user. Show puts that message in a warning box over the
 * owner window, captioned with the product name, while LoginCodeDialog uses Text alone to fill its
 * own message line.
 */
using System.Windows;
using PeerMedia;

namespace PMPlayerWPF
{
    /// <summary>
    /// Tells the user why a connection to a receiver did not come about.
    /// </summary>
    internal static class ConnectionErrorText
    {
        public static void Show(Window owner, PMPlayerError error)
        {
            MessageBox.Show(owner, Text(error), ProductBrand.Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        internal static string Text(PMPlayerError error)
        {
            switch (error)
            {
                case PMPlayerError.PMP_Error_Invalid_Login_Code:
                    return "The login code is incorrect.";
                case PMPlayerError.PM_PLAYER_ERROR_PBC_WINDOW_INVALID:
                    return "The video window is not ready. Please try again.";
                case PMPlayerError.Cancelled:
                    return "The connection attempt was cancelled.";
                case PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT:
                    return "Unable to connect to the receiver. Please make sure it is on and try again.";
                default:
                    // Any other value lands here, NoError included, and shows the enum's number,
                    // so a value of 7 reads "Unable to connect to the receiver (error 7)."
                    return "Unable to connect to the receiver (error " + (int)error + ").";
            }
        }
    }
}
