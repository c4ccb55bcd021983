// Stand-in for MahApps.Metro's HotKeyBox: a read-only text box that, while focused, takes the key
// pressed together with the held modifier keys as its HotKey.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    public class HotKeyBox : TextBox
    {
        public static readonly DependencyProperty HotKeyProperty =
            DependencyProperty.Register(nameof(HotKey), typeof(HotKey), typeof(HotKeyBox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((HotKeyBox)d).Text = e.NewValue?.ToString() ?? ""));

        public HotKeyBox()
        {
            IsReadOnly = true;
        }

        public HotKey HotKey
        {
            get => (HotKey)GetValue(HotKeyProperty);
            set => SetValue(HotKeyProperty, value);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers;
            // Tab alone still moves the focus on.
            if (key == Key.Tab && modifiers == ModifierKeys.None)
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            e.Handled = true;
            switch (key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LWin:
                case Key.RWin:
                    return;
            }

            // Backspace or Delete alone clears the shortcut.
            if ((key == Key.Back || key == Key.Delete) && modifiers == ModifierKeys.None)
            {
                HotKey = null;
                return;
            }

            HotKey = new HotKey(key, modifiers);
        }
    }
}
