namespace GifMake.Util
{
    /// <summary>
    /// What a finished save puts on the clipboard.
    /// </summary>
    public enum CopyType
    {
        File,
        FolderPath,
        FilePath
    }
}
