namespace GifMake.Util
{
    /// <summary>
    /// A message sent through the event aggregator: Do names the subject, Data carries the value.
    /// In GifMake.Util, which every sender already imports.
    /// </summary>
    public class MsgHandle
    {
        public string Do { get; set; }

        public object Data { get; set; }
    }
}
