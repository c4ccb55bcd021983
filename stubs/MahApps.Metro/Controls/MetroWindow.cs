// Stand-in for MahApps.Metro's MetroWindow, WindowCommands, FlyoutsControl and Flyout: a window whose
// template (Themes/Generic.xaml) shows the right window commands in a top strip, the flyouts over the
// content, and the in-window dialogs over everything.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow), new PropertyMetadata(null, OnLogicalChildChanged));

        public static readonly DependencyProperty FlyoutsProperty =
            DependencyProperty.Register(nameof(Flyouts), typeof(FlyoutsControl), typeof(MetroWindow), new PropertyMetadata(null, OnLogicalChildChanged));

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }

        public FlyoutsControl Flyouts
        {
            get => (FlyoutsControl)GetValue(FlyoutsProperty);
            set => SetValue(FlyoutsProperty, value);
        }

        /// <summary>
        /// The dialogs shown in this window, the last one on top.
        /// </summary>
        internal ObservableCollection<BaseMetroDialog> Dialogs { get; } = new ObservableCollection<BaseMetroDialog>();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ((ItemsControl)GetTemplateChild("PART_Dialogs")).ItemsSource = Dialogs;
        }

        // Parts set as properties join the window's logical tree, so they inherit its DataContext
        // and find names in its name scope.
        private static void OnLogicalChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (MetroWindow)d;
            if (e.OldValue != null)
            {
                window.RemoveLogicalChild(e.OldValue);
            }
            if (e.NewValue != null)
            {
                window.AddLogicalChild(e.NewValue);
            }
        }
    }

    public class WindowCommands : ItemsControl
    {
        static WindowCommands()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(typeof(WindowCommands)));
        }
    }

    public class FlyoutsControl : ItemsControl
    {
        static FlyoutsControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlyoutsControl), new FrameworkPropertyMetadata(typeof(FlyoutsControl)));
        }
    }

    /// <summary>
    /// A panel in a FlyoutsControl, shown only while IsOpen.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }
}
