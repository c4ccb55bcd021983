namespace GifMake.Model
{
    /// <summary>
    /// A message in the save panel's tip list; Status is "w" for a warning.
    /// </summary>
    public class TipInfo
    {
        public string Info { get; set; }

        public string Status { get; set; }
    }
}
