namespace GifMake.Util
{
    public static class Constants
    {
        /// <summary>
        /// Width of the recorder window that is not captured: a 1-unit border on each side.
        /// </summary>
        public const int HorizontalOffset = 2;

        /// <summary>
        /// Height of the recorder window that is not captured: the two 1-unit borders, the 30-unit
        /// title bar and the 40-unit command bar.
        /// </summary>
        public const int VerticalOffset = 72;
    }
}
