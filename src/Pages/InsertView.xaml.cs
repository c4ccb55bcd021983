/*
 * Window code-behind that only loads its XAML content.
 */
using System.Windows;

namespace GifMake.Pages
{
    public partial class InsertView : Window
    {
        public InsertView()
        {
            InitializeComponent();
        }
    }
}
