/*
 * Holds one captured frame for data-contract serialization: its image path, display delay, cursor
 * position, click state and pressed keys. Cursor, click and key values equal to their defaults are
 * left out of the output, and Index, Rect, ColorKey and HasArea exist only at run time.
 * Constructors that take keys copy the list, so the caller can change its list later without
 * touching the frame.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using GifMake.Util;


namespace GifMake.Model
{
    [DataContract]
    public class FrameInfo
    {
        /// <summary>
        /// Leaves KeyList null; data-contract deserialization skips constructors too, so a frame
        /// read without a Keys entry has a null KeyList.
        /// </summary>
        public FrameInfo()
        {
        }

        public FrameInfo(string path, int delay)
        {
            Path = path;
            Delay = delay;
            KeyList = new List<SimpleKeyGesture>();
        }

        public FrameInfo(string path, int delay, List<SimpleKeyGesture> keyList)
            : this(path, delay)
        {
            KeyList = keyList != null ? new List<SimpleKeyGesture>(keyList) : new List<SimpleKeyGesture>();
        }

        public FrameInfo(string path, int delay, int cursorX, int cursorY, bool clicked,
            List<SimpleKeyGesture> keyList = null, int index = 0) : this(path, delay)
        {
            CursorX = cursorX;
            CursorY = cursorY;
            WasClicked = clicked;
            KeyList = keyList != null ? new List<SimpleKeyGesture>(keyList) : new List<SimpleKeyGesture>();
            Index = index;
        }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Delay { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int CursorX { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int CursorY { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "Clicked")]
        public bool WasClicked { get; set; }

        [IgnoreDataMember]
        public int Index { get; set; }

        [IgnoreDataMember]
        public Int32Rect Rect { get; set; }

        [IgnoreDataMember]
        public Color ColorKey { get; set; }

        /// <summary>
        /// False for the default Rect, since Int32Rect.HasArea needs a positive width and height.
        /// </summary>
        [IgnoreDataMember]
        public bool HasArea => Rect.HasArea;

        [DataMember(EmitDefaultValue = false, Name = "Keys")]
        public List<SimpleKeyGesture> KeyList { get; set; }
    }
}
