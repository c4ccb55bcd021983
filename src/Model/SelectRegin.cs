namespace GifMake.Model
{
    /// <summary>
    /// The crop region in frame pixels, given by its four edges.
    /// </summary>
    public class SelectRegin
    {
        public static SelectRegin Empty => new SelectRegin();

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }

        public double Width => Right - Left;

        public double Height => Bottom - Top;
    }
}
