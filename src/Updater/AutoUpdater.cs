/*
 * Fetches an installer from a URL and launches it without blocking the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using GifMake.Util;

namespace GifMake.Updater
{
    public static class AutoUpdater
    {
        /// <summary>
        /// Downloads the installer at url into the temp folder in the background and starts it.
        /// A failure is logged.
        /// </summary>
        public static void DownloadUpdate(string url)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The extension comes from the URL path, so a query string is ignored:
                    // ".../setup.msi?x=1" gives ".msi". A path with no extension falls back to
                    // ".exe".
                    string extension = Path.GetExtension(new Uri(url).LocalPath);
                    string file = Path.Combine(Path.GetTempPath(), "GifMake_Setup" + (extension == "" ? ".exe" : extension));

                    using var http = new HttpClient();
                    // The whole file is buffered in memory and overwrites an earlier download with
                    // the same name.
                    File.WriteAllBytes(file, await http.GetByteArrayAsync(url));

                    // Shell execute picks the handler from the extension, so non-exe installers
                    // also start.
                    Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogWriter.Log(ex, "Downloading the update", url);
                }
            });
        }
    }
}
