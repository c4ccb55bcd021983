using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace GifMake.Controls
{
    /// <summary>
    /// An InkCanvas whose eraser size and tip can be bound (InkCanvas.EraserShape is a plain
    /// property).
    /// </summary>
    public class InkCanvasExtended : InkCanvas
    {
        public static readonly DependencyProperty EraserWidthProperty = DependencyProperty.Register(nameof(EraserWidth), typeof(double),
            typeof(InkCanvasExtended), new PropertyMetadata(10d, OnEraserChanged));

        public static readonly DependencyProperty EraserHeightProperty = DependencyProperty.Register(nameof(EraserHeight), typeof(double),
            typeof(InkCanvasExtended), new PropertyMetadata(10d, OnEraserChanged));

        public static readonly DependencyProperty EraserTipProperty = DependencyProperty.Register(nameof(EraserTip), typeof(StylusTip),
            typeof(InkCanvasExtended), new PropertyMetadata(StylusTip.Rectangle, OnEraserChanged));

        public double EraserWidth
        {
            get => (double)GetValue(EraserWidthProperty);
            set => SetValue(EraserWidthProperty, value);
        }

        public double EraserHeight
        {
            get => (double)GetValue(EraserHeightProperty);
            set => SetValue(EraserHeightProperty, value);
        }

        public StylusTip EraserTip
        {
            get => (StylusTip)GetValue(EraserTipProperty);
            set => SetValue(EraserTipProperty, value);
        }

        /// <summary>
        /// A new eraser shape takes effect only when the editing mode is set again. A size of 0 or
        /// less (a setting not yet chosen) keeps the current shape.
        /// </summary>
        private static void OnEraserChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (InkCanvasExtended)d;
            if (canvas.EraserWidth <= 0 || canvas.EraserHeight <= 0)
                return;
            canvas.EraserShape = canvas.EraserTip == StylusTip.Rectangle
                ? new RectangleStylusShape(canvas.EraserWidth, canvas.EraserHeight)
                : new EllipseStylusShape(canvas.EraserWidth, canvas.EraserHeight);

            InkCanvasEditingMode mode = canvas.EditingMode;
            canvas.EditingMode = InkCanvasEditingMode.None;
            canvas.EditingMode = mode;
        }
    }
}
