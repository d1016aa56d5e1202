/*
 * Borderless dialog that reports a saved snapshot: it shows the display path, with the full path
 * in the tooltip, and it can be dragged by its caption bar. View Archive opens Explorer with the
 * file selected if the file exists, or else the containing folder if that exists, and the dialog
 * closes either way.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace PMPlayerWPF
{
    public partial class SnapshotCapturedDialog : Window
    {
        private readonly string snapshotPath;

        public SnapshotCapturedDialog(string snapshotPath, string displayPath)
        {
            InitializeComponent();
            this.snapshotPath = snapshotPath;
            PathText.Text = displayPath;
            PathText.ToolTip = snapshotPath;
        }

        private void CloseDialogButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ViewArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            string directory = Path.GetDirectoryName(snapshotPath);
            if (File.Exists(snapshotPath))
            {
                Process.Start("explorer.exe", "/select,\"" + snapshotPath + "\"");
            }
            else if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                Process.Start("explorer.exe", "\"" + directory + "\"");
            }
            Close();
        }

        private void CaptionBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only on a press.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
