using System;
using System.Windows;
using System.Windows.Media;

namespace GifMake.Pages
{
    public partial class RecorderView : Window
    {
        public RecorderView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tells the view model where the captured area is on screen and the display's scale, which
        /// it multiplies into the capture rectangle.
        /// </summary>
        private void Window_Changed(object sender, EventArgs e)
        {
            if (DataContext is not RecorderViewModel viewModel) return;
            viewModel.X = (int)Math.Round(Left) + 1;
            viewModel.Y = (int)Math.Round(Top) + 31;
            viewModel.Scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        }

        /// <summary>
        /// Closing the recorder drops a running recording and hands the main window nothing.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (RecorderViewModel)DataContext;
            if (viewModel.CanDiscardCommand) viewModel.DiscardCommand();
            viewModel.ShowMain?.Invoke(null);
            Close();
        }
    }
}
