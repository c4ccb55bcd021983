/*
 * Builds its template in code: a Canvas holding one Grid box, placed at Left and Top, that
 * contains the content, a dashed frame and a corner resize thumb. A left press on the control
 * records where the pointer grabbed the box and captures the mouse. Each move then sets Left and
 * Top, which bind two-way by default, so the bound source follows the drag, and the release ends
 * it. Thumb drags set the box's own Width and Height, not the control's. AdjustContent works only
 * after OnApplyTemplate has found the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GifMake.Controls
{
    /// <summary>
    /// Shows its content at (Left, Top) over the frame. The user drags the content to move it
    /// (CanMove, which also shows the dashed frame) and drags the corner handle to resize it
    /// (CanResize). The control fills the frame, so a render of it puts the content where it is shown.
    /// </summary>
    public class MoveResizeControl : ContentControl
    {
        /// <summary>
        /// Left and Top bind two-way by default, so a drag writes the new position back to the
        /// bound source.
        /// </summary>
        public static readonly DependencyProperty LeftProperty = DependencyProperty.Register(nameof(Left), typeof(double),
            typeof(MoveResizeControl), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TopProperty = DependencyProperty.Register(nameof(Top), typeof(double),
            typeof(MoveResizeControl), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty CanMoveProperty = DependencyProperty.Register(nameof(CanMove), typeof(bool),
            typeof(MoveResizeControl), new PropertyMetadata(true));

        public static readonly DependencyProperty CanResizeProperty = DependencyProperty.Register(nameof(CanResize), typeof(bool),
            typeof(MoveResizeControl), new PropertyMetadata(true));

        /// <summary>
        /// The template's Grid that gets sized. It is null until OnApplyTemplate runs, which
        /// AdjustContent checks.
        /// </summary>
        private FrameworkElement _box;
        /// <summary>
        /// The pointer's offset from the box's top-left corner at the press, set only while a move
        /// drag lasts. Example: a press at (50,40) with Left 30 and Top 20 gives (20,20), and the
        /// pointer at (100,90) then sets Left 80 and Top 70.
        /// </summary>
        private Vector? _grab;

        public MoveResizeControl()
        {
            // Named so OnApplyTemplate can find it. Its Canvas.Left and Canvas.Top follow Left and
            // Top.
            var box = new FrameworkElementFactory(typeof(Grid), "PART_Box");
            box.SetValue(Canvas.LeftProperty, new TemplateBindingExtension(LeftProperty));
            box.SetValue(Canvas.TopProperty, new TemplateBindingExtension(TopProperty));
            box.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var frame = new FrameworkElementFactory(typeof(Rectangle));
            frame.SetValue(Shape.StrokeProperty, Brushes.DodgerBlue);
            frame.SetValue(Shape.StrokeDashArrayProperty, new DoubleCollection { 3, 3 });
            frame.SetBinding(VisibilityProperty, VisibleWhen(nameof(CanMove)));
            box.AppendChild(frame);

            var handle = new FrameworkElementFactory(typeof(Thumb), "PART_Resize");
            handle.SetValue(WidthProperty, 10d);
            handle.SetValue(HeightProperty, 10d);
            // A margin of half the handle's size centres the 10 by 10 handle on the box's
            // lower-right corner.
            handle.SetValue(MarginProperty, new Thickness(-5));
            handle.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            handle.SetValue(VerticalAlignmentProperty, VerticalAlignment.Bottom);
            handle.SetValue(CursorProperty, Cursors.SizeNWSE);
            handle.SetBinding(VisibilityProperty, VisibleWhen(nameof(CanResize)));
            box.AppendChild(handle);

            // A Canvas root places the box by coordinates and does not stretch it, so the box
            // takes its content's size until Width and Height are set.
            var canvas = new FrameworkElementFactory(typeof(Canvas));
            canvas.AppendChild(box);
            Template = new ControlTemplate(typeof(MoveResizeControl)) { VisualTree = canvas };
        }

        public double Left
        {
            get => (double)GetValue(LeftProperty);
            set => SetValue(LeftProperty, value);
        }

        public double Top
        {
            get => (double)GetValue(TopProperty);
            set => SetValue(TopProperty, value);
        }

        public bool CanMove
        {
            get => (bool)GetValue(CanMoveProperty);
            set => SetValue(CanMoveProperty, value);
        }

        public bool CanResize
        {
            get => (bool)GetValue(CanResizeProperty);
            set => SetValue(CanResizeProperty, value);
        }

        private static Binding VisibleWhen(string property)
        {
            // Shows the part when the control's property is true and collapses it when false.
            return new Binding(property) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _box = (FrameworkElement)GetTemplateChild("PART_Box");
            ((Thumb)GetTemplateChild("PART_Resize")).DragDelta += (s, e) =>
            {
                // Grows from the current rendered size by the drag delta, never below 10 pixels.
                // For example, a width of 120 dragged by -200 becomes 10.
                _box.Width = Math.Max(10, _box.ActualWidth + e.HorizontalChange);
                _box.Height = Math.Max(10, _box.ActualHeight + e.VerticalChange);
            };
        }

        /// <summary>
        /// Sizes the box to the content's natural size, shrunk to fit the control when larger,
        /// e.g. after a new watermark image is loaded.
        /// </summary>
        public void AdjustContent()
        {
            // Does nothing before the template is applied, or when the content is not a UIElement.
            if (_box == null || Content is not UIElement content) return;

            // Measuring with unlimited space gives the content's natural size.
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = content.DesiredSize;
            // The scale is never above 1. Example: a 400 by 300 control with 800 by 200 content
            // gives min(1, min(0.5, 1.5)) = 0.5, so the box is 400 by 100. Before layout, when the
            // actual size is 0, the scale stays 1.
            double scale = ActualWidth > 0 && ActualHeight > 0
                ? Math.Min(1, Math.Min(ActualWidth / size.Width, ActualHeight / size.Height))
                : 1;
            _box.Width = size.Width * scale;
            _box.Height = size.Height * scale;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // With moving off, no grab is recorded and the mouse is not captured.
            if (!CanMove) return;

            _grab = e.GetPosition(this) - new Point(Left, Top);
            // Capture keeps moves arriving when the pointer leaves the control. Marking the press
            // handled stops it reaching parents.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves without a grab, such as plain hovering, change nothing.
            if (_grab == null) return;

            Point position = e.GetPosition(this) - _grab.Value;
            // Left and Top are not clamped, so the content can be dragged partly outside the
            // control.
            Left = position.X;
            Top = position.Y;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _grab = null;
            ReleaseMouseCapture();
        }
    }
}
