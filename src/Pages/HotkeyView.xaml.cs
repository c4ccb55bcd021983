/*
 * Code-behind that only loads this view's XAML.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class HotkeyView : UserControl
    {
        public HotkeyView()
        {
            InitializeComponent();
        }
    }
}
