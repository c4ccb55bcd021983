using System.Collections.Generic;

namespace GifMake.Model
{
    /// <summary>
    /// Hands a save to the encoder window that is already open.
    /// </summary>
    public class EncoderEvent
    {
        public List<FrameInfo> Frames { get; set; }

        public Parameters Param { get; set; }
    }
}
