/*
 * Code-behind that only loads the login control's XAML.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
