/*
 * A transparent Canvas laid over the frame that holds one rectangle showing the Selected region. A
 * press clamps the point to the control and then chooses between drawing a new region and moving
 * the current one. Each move while the mouse is captured assigns a new SelectRegin, so the two-way
 * binding pushes every step to the source. PlaceBox then redraws the rectangle from the
 * property-changed callback. The control also listens to the current region's PropertyChanged, so
 * edits made elsewhere move the box too.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GifMake.Model;

namespace GifMake.Controls
{
    /// <summary>
    /// Crop-area selector laid over the frame: dragging outside the region draws a new one,
    /// dragging inside moves it; both stay within the control. Selected (two-way) is the region.
    /// </summary>
    public class SelectControl : Canvas
    {
        public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(nameof(Selected), typeof(SelectRegin),
            typeof(SelectControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedChanged));

        private readonly Rectangle _rect = new Rectangle
        {
            Stroke = Brushes.DodgerBlue,
            Fill = new SolidColorBrush(Color.FromArgb(40, 30, 144, 255))
        };

        private Point _start;
        private Vector? _grab;

        public SelectControl()
        {
            // A transparent background, unlike none, makes the empty area receive mouse presses.
            Background = Brushes.Transparent;
            Children.Add(_rect);
        }

        public SelectRegin Selected
        {
            get => (SelectRegin)GetValue(SelectedProperty);
            set => SetValue(SelectedProperty, value);
        }

        /// <summary>
        /// The box follows a new region, and the edges of the region when they change in place.
        /// </summary>
        private static void OnSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (SelectControl)d;
            // Unsubscribing means a replaced region no longer moves the box.
            if (e.OldValue is SelectRegin old) old.PropertyChanged -= control.Region_PropertyChanged;
            if (e.NewValue is SelectRegin region) region.PropertyChanged += control.Region_PropertyChanged;
            control.PlaceBox();
        }

        private void Region_PropertyChanged(object sender, PropertyChangedEventArgs e) => PlaceBox();

        private void PlaceBox()
        {
            // Null draws the empty region.
            SelectRegin region = Selected ?? SelectRegin.Empty;
            SetLeft(_rect, region.Left);
            SetTop(_rect, region.Top);
            // A negative width or height is drawn as 0.
            _rect.Width = Math.Max(0, region.Width);
            _rect.Height = Math.Max(0, region.Height);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _start = Inside(e.GetPosition(this));
            SelectRegin region = Selected;
            // Edges count as inside. A press inside sets the grab offset, and anywhere else null
            // means a new region is drawn.
            _grab = region != null && _start.X >= region.Left && _start.X <= region.Right && _start.Y >= region.Top && _start.Y <= region.Bottom
                ? _start - new Point(region.Left, region.Top)
                : null;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves count only between the press and the release, while capture is held.
            if (!IsMouseCaptured) return;

            Point point = Inside(e.GetPosition(this));
            if (_grab == null)
            {
                // Min and max let the drag go in any direction. Example: a start at (100,80) and a
                // point at (40,120) give Left 40, Top 80, Right 100, Bottom 120.
                Selected = new SelectRegin
                {
                    Left = Math.Min(_start.X, point.X),
                    Top = Math.Min(_start.Y, point.Y),
                    Right = Math.Max(_start.X, point.X),
                    Bottom = Math.Max(_start.Y, point.Y)
                };
                return;
            }

            SelectRegin region = Selected;
            // Keeps the whole region inside the control. Example: a control 600 wide, a region 200
            // wide and a wanted left of 500 give 400. The Math.Max keeps the range valid when the
            // region is wider than the control.
            double left = Math.Clamp(point.X - _grab.Value.X, 0, Math.Max(0, ActualWidth - region.Width));
            double top = Math.Clamp(point.Y - _grab.Value.Y, 0, Math.Max(0, ActualHeight - region.Height));
            Selected = new SelectRegin { Left = left, Top = top, Right = left + region.Width, Bottom = top + region.Height };
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }

        private Point Inside(Point point)
        {
            // Clamps the point to the control's bounds, so a drag past an edge stops at that edge.
            return new Point(Math.Clamp(point.X, 0, ActualWidth), Math.Clamp(point.Y, 0, ActualHeight));
        }
    }
}
