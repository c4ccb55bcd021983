/*
 * Code-behind for a WPF page that handles a menu button, the mouse wheel, image updates and a
 * login popup. At initialization the button's context menu is detached and stored, and later
 * opened below that button on demand. The mouse wheel either scrolls the main scroll viewer or
 * steps through the frame list with wrap-around. A watermark overlay is refreshed when the image
 * binding updates.
 */
using ColorPickerLib;
using GifMake.Controls;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Image = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;
using SIZE = System.Windows.Size;
using ComboBox = System.Windows.Controls.ComboBox;

namespace GifMake.Pages
{
    /// <summary>
    ///     MainView.xaml 的交互逻辑
    /// </summary>
    public partial class MainView
    {
        /// <summary>
        /// Set only by MenuInitialized, so ShowMenu depends on that handler having run first for
        /// the same button.
        /// </summary>
        private ContextMenu contextMenu;

        public MainView()
        {
            InitializeComponent();

        }
        public void ShowMenu(object sender, EventArgs e)
        {
            var button = sender as Button;
            contextMenu.PlacementTarget = button;
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        public void MenuInitialized(object sender, EventArgs e)
        {


            var button = sender as Button;
            // Removing the menu from the button stops right-click from opening it, so it opens
            // only through ShowMenu.
            contextMenu = button.ContextMenu;
            button.ContextMenu = null;
        }

        private void ZoomBoxControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each comparison needs exactly one modifier held, so combinations such as Ctrl+Shift
            // fall through to frame stepping.
            if (Keyboard.Modifiers == ModifierKeys.Alt ||
                Keyboard.Modifiers == ModifierKeys.Shift ||
                Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (sender.GetType() != typeof(ScrollViewer))
                {
                    e.Handled = false;
                    return;
                }

                // Ctrl has no case here, so it returns without scrolling and without setting
                // Handled.
                switch (Keyboard.Modifiers)
                {
                    case ModifierKeys.Alt:
                        // A positive Delta (wheel up) subtracts 10.5, moving the view up, or left
                        // in the Shift case.
                        var verticalStep = e.Delta > 0 ? -10.5d : 10.5d;
                        MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset + verticalStep);
                        break;
                    case ModifierKeys.Shift:
                        var horizontalStep = e.Delta > 0 ? -10.5d : 10.5d;
                        MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset + horizontalStep);
                        break;
                }
                return;
            }

            // With 5 frames, wheel up at index 4 wraps to 0, and wheel down at index 0 wraps to 4.
            // A Delta of 0 counts as wheel down.
            if (e.Delta > 0)
                if (FrameListView.SelectedIndex == -1 || FrameListView.SelectedIndex == FrameListView.Items.Count - 1)
                    FrameListView.SelectedIndex = 0;
                else
                    FrameListView.SelectedIndex++;
            else if (FrameListView.SelectedIndex == -1 || FrameListView.SelectedIndex == 0)
                FrameListView.SelectedIndex = FrameListView.Items.Count - 1;
            else
                FrameListView.SelectedIndex--;
        }

        private void Image_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            WatermarkOverlayCanvas.AdjustContent();
        }

        private void HideLoginPopu_Click(object sender, RoutedEventArgs e)
        {
            LoginPopupConfig.IsOpen = false;
        }

        private void x1_Click(object sender, RoutedEventArgs e)
        {
            LoginPopupConfig.IsOpen = true;
        }
    }
}
