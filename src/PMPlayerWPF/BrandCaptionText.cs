using System.Windows.Controls;
using System.Windows.Media;

namespace PMPlayerWPF
{
    /// <summary>
    /// The title shown in the main window's caption bar.
    /// </summary>
    public class BrandCaptionText : TextBlock
    {
        public BrandCaptionText()
        {
            Text = ProductBrand.Caption;
            Foreground = Brushes.White;
        }
    }
}
