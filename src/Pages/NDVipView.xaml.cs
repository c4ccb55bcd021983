using System.Windows.Controls;

namespace GifMake.Pages
{
    public partial class NDVipView : UserControl
    {
        public NDVipView()
        {
            InitializeComponent();
        }
    }
}
