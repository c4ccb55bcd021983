/*
 * Keeps a rectangle as four edges and raises change notifications for data binding. Width and
 * Height are never stored but computed from the edges, so a changed edge raises its own name and
 * then Width (for Left or Right) or Height (for Top or Bottom).
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GifMake.Model
{
    /// <summary>
    /// The crop region in frame pixels, given by its four edges. A changed edge is told, then the
    /// width or height it changes.
    /// </summary>
    public class SelectRegin : INotifyPropertyChanged
    {
        private double _left;
        private double _top;
        private double _right;
        private double _bottom;

        /// <summary>
        /// Each read builds a new region with all edges at zero, so no caller can change an empty
        /// region another caller holds.
        /// </summary>
        public static SelectRegin Empty => new SelectRegin();

        public double Left { get => _left; set => SetEdge(ref _left, value); }

        public double Top { get => _top; set => SetEdge(ref _top, value); }

        public double Right { get => _right; set => SetEdge(ref _right, value); }

        public double Bottom { get => _bottom; set => SetEdge(ref _bottom, value); }

        public double Width => Right - Left;

        public double Height => Bottom - Top;

        public event PropertyChangedEventHandler PropertyChanged;

        private void SetEdge(ref double edge, double value, [CallerMemberName] string name = null)
        {
            // An exact double comparison: setting an edge to its current value raises no event at
            // all.
            if (edge == value) return;
            edge = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // The name comes from CallerMemberName, so SetEdge must be called from the edge
            // setters themselves for this choice to work; for example, setting Top raises Top and
            // then Height.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name is nameof(Left) or nameof(Right) ? nameof(Width) : nameof(Height)));
        }
    }
}
