/*
 * Code-behind that only loads this control's XAML layout.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class ContactView : UserControl
    {
        public ContactView()
        {
            InitializeComponent();
        }
    }
}
