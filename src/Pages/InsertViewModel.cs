/*
 * Holds the state of a dialog that splices one frame list into another. The caller sets
 * ActualList, NewList, InsertAt and After, then Insert changes ActualList in place and closes the
 * dialog with a true result. Each setter raises a change notification only when the value actually
 * differs.
 */
namespace GifMake.Pages
{
    /// <inheritdoc />
    public class InsertViewModel : Stylet.Screen
    {
        private System.Collections.Generic.List<GifMake.Model.FrameInfo> actualList;
        public System.Collections.Generic.List<GifMake.Model.FrameInfo> ActualList
        {
            get
            {
                return actualList;
            }
            set
            {
                // object.Equals compares these lists by reference, so assigning the same list
                // instance raises no notification even if its contents changed.
                if (object.Equals(this.ActualList, value))
                    return;
                actualList = value;
                this.OnPropertyChanged(nameof(ActualList));
            }
        }
        private System.Collections.Generic.List<GifMake.Model.FrameInfo> newList;
        public System.Collections.Generic.List<GifMake.Model.FrameInfo> NewList
        {
            get
            {
                return newList;
            }
            set
            {
                if (object.Equals(this.NewList, value))
                    return;
                newList = value;
                this.OnPropertyChanged(nameof(NewList));
            }
        }
        private int insertAt;
        public int InsertAt
        {
            get
            {
                return insertAt;
            }
            set
            {
                if (insertAt == value)
                    return;
                insertAt = value;
                this.OnPropertyChanged(nameof(InsertAt));
            }
        }
        private bool after;
        public bool After
        {
            get
            {
                return after;
            }
            set
            {
                if (after == value)
                    return;
                after = value;
                this.OnPropertyChanged(nameof(After));
            }
        }
        /// <summary>
        /// Puts NewList into ActualList before or after the frame at InsertAt, and closes the
        /// dialog as confirmed.
        /// </summary>
        public void Insert()
        {
            // After shifts the index by one: InsertAt 2 with After true inserts at index 3, just
            // behind the third frame. InsertRange throws if the index is past the list's count.
            this.ActualList.InsertRange(this.After ? this.InsertAt + 1 : this.InsertAt, this.NewList);
            this.RequestClose(true);
        }
    }
}
