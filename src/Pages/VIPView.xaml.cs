/*
 * Code-behind that only loads the view's XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace GifMake.Pages {

    public partial class VIPView : UserControl {
        public VIPView() {
            InitializeComponent();
        }
    }
}
