/*
 * Code-behind that only loads the control's XAML.
 */
using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class FeedbackView : UserControl
    {
        public FeedbackView()
        {
            InitializeComponent();
        }
    }
}
