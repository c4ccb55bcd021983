/*
 * Code-behind that only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
