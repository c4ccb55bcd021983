/*
 * Code-behind that only loads the view's XAML content.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
