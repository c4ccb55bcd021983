/*
 * Code-behind that only builds this control from XAML.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class GuideView : UserControl
    {
        public GuideView()
        {
            InitializeComponent();
        }
    }
}
