using System.Windows.Media;
using GifMake.Util;

namespace GifMake.Model
{
    /// <summary>
    /// What one save asks of the encoder: the output, what happens after it, and the settings of
    /// its export type.
    /// </summary>
    public class Parameters
    {
        public Export Type { get; set; }

        public string Filename { get; set; }

        public bool CopyToClipboard { get; set; }

        public CopyType CopyType { get; set; }

        public bool ExecuteCommands { get; set; }

        public string PostCommands { get; set; }

        public bool Watermark { get; set; }

        public GifEncoderType EncoderType { get; set; }

        public bool DetectUnchangedPixels { get; set; }

        public Color? DummyColor { get; set; }

        public int Quality { get; set; }

        public bool UseGlobalColorTable { get; set; }

        public int MaximumNumberColors { get; set; }

        /// <summary>
        /// 0 loops forever, -1 plays once.
        /// </summary>
        public int RepeatCount { get; set; }

        public string Command { get; set; }

        public string ExtraParameters { get; set; }

        public int VideoQuality { get; set; }

        public bool FlipVideo { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        public int Framerate { get; set; }

        public bool Compress { get; set; }

        public bool SaveTimeline { get; set; }
    }
}
