using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GifMake.Controls
{
    /// <summary>
    /// The frame list. Each row's selection is bound two-way to its item's IsSelected, which the
    /// editor reads to find the selected frames.
    /// </summary>
    public class ListViewEx : ListView
    {
        public ListViewEx()
        {
            var style = new Style(typeof(ListViewItem));
            style.Setters.Add(new Setter(ListBoxItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay }));
            ItemContainerStyle = style;
        }
    }
}
