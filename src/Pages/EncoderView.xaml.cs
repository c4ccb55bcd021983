/*
 * Window code-behind that only builds its XAML-defined content.
 */
using MahApps.Metro.Controls;

namespace GifMake.Pages
{
    public partial class EncoderView : MetroWindow
    {
        public EncoderView()
        {
            InitializeComponent();
        }
    }
}
