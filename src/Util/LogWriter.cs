using System;
using System.IO;

namespace GifMake.Util
{
    /// <summary>
    /// Appends exceptions to a daily log file under the local app data gifmake\Logs folder; a
    /// failure to write is swallowed.
    /// </summary>
    public static class LogWriter
    {
        public static void Log(Exception ex, string title, string additional = null)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "Logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".txt"),
                    $"{DateTime.Now:HH:mm:ss} {title} {additional}{Environment.NewLine}{ex}{Environment.NewLine}");
            }
            catch
            {
                // ignored
            }
        }
    }
}
