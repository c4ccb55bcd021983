/*
 * Receives EncoderEvent messages and turns each save into an EncoderItem at the top of Items. Each
 * item is then encoded on a thread-pool task. InternalAddItem prepares a temp work folder and an
 * optional watermark PNG on the calling thread. Encode then runs the exporter for the chosen type,
 * records the size and status, and may copy the output to the clipboard and run post commands. It
 * removes the work folder in its finally block. The public commands act on SelectedItem: they open
 * the file or its folder, cancel the job, or remove it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GifMake.ImageUtil;
using GifMake.Model;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages
{
    /// <summary>
    /// The encoder window: each save becomes an EncoderItem that encodes on a background task.
    /// </summary>
    public class EncoderViewModel : Screen, IHandle<EncoderEvent>
    {
        /// <summary>
        /// Pre-incremented when an item is built, so ids start at 1 and rise by one per job.
        /// </summary>
        private int _lastId;
        private bool _closed;
        private EncoderItem _selectedItem;

        /// <summary>
        /// After subscribing, every published EncoderEvent reaches Handle.
        /// </summary>
        public EncoderViewModel(IEventAggregator events)
        {
            events.Subscribe(this);
        }

        public BindableCollection<EncoderItem> Items { get; } = new BindableCollection<EncoderItem>();

        public EncoderItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // No equality check, so assigning the same item still raises a change
                // notification.
                _selectedItem = value;
                NotifyOfPropertyChange();
            }
        }

        public void Handle(EncoderEvent message)
        {
            // A closed window stays subscribed; only the open one takes the save.
            if (!_closed)
            {
                InternalAddItem(message.Frames, message.Param);
            }
        }

        protected override void OnClose()
        {
            _closed = true;
        }

        /// <summary>
        /// Returns as soon as the background task is started. Later failures show only through the
        /// item's Status and Text. An exception from creating the folder or the watermark reaches
        /// the caller before any encoding starts.
        /// </summary>
        public void InternalAddItem(List<FrameInfo> frames, Parameters param)
        {
            // FullName keeps the whole path for OpenFile, OpenFolder and Exists. The name and
            // directory are split out only for display. The token source is what Cancel and Remove
            // signal.
            var item = new EncoderItem
            {
                Id = ++_lastId,
                Status = Status.Processing.ToString(),
                FrameCount = frames.Count,
                FullName = param.Filename,
                OutputFilename = Path.GetFileName(param.Filename),
                OutputPath = Path.GetDirectoryName(param.Filename),
                OutputType = param.Type.ToString(),
                Command = param.PostCommands,
                TokenSource = new CancellationTokenSource()
            };
            // Items is bound to the view, so it is changed on the UI thread. The newest job goes
            // first and becomes the selection.
            Execute.OnUIThread(() =>
            {
                Items.Insert(0, item);
                SelectedItem = item;
            });

            // Each job works in a folder of its own. The mark is drawn here, on the calling (UI)
            // thread; the frames get it in the background.
            string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GifMake", Guid.NewGuid().ToString())).FullName;
            string mark = param.Watermark ? WriteWatermark(Path.Combine(work, "mark.png")) : null;
            // The task is discarded on purpose: Encode catches its own exceptions and reports them
            // on the item.
            _ = Task.Run(() => Encode(frames, param, item, work, mark));
        }

        private static void Encode(List<FrameInfo> frames, Parameters param, EncoderItem item, string work, string mark)
        {
            CancellationToken token = item.TokenSource.Token;
            try
            {
                // Parallel lists: entry k of paths and of delays both describe frame k.
                List<string> paths = frames.Select(f => f.Path).ToList();
                List<int> delays = frames.Select(f => f.Delay).ToList();
                if (mark != null)
                {
                    // All later steps use the list Stamp returns in place of the original frame
                    // paths.
                    paths = FrameEncoder.Stamp(paths, mark, work);
                }

                switch (param.Type)
                {
                    case Export.Gif:
                        // The callback moves CurrentFrame forward as frames are written. The token
                        // lets Cancel stop the job midway.
                        FrameEncoder.Gif(paths, delays, param.Filename, param.RepeatCount, param.MaximumNumberColors,
                            param.EncoderType, param.UseGlobalColorTable, i => item.CurrentFrame = i, token);
                        break;

                    case Export.Apng:
                    case Export.Video:
                        // No progress callback is passed to the ffmpeg run, so the item shows an
                        // indeterminate bar while it runs.
                        item.IsIndeterminate = true;
                        string list = Path.Combine(work, "list.txt");
                        FrameEncoder.WriteConcatList(paths, delays, list);
                        // Command is a format string. For APNG the slots are list, extra
                        // parameters, repeat count and output file, and a negative RepeatCount
                        // becomes 1 (for example, -1 gives 1). For video the slots are list,
                        // VideoArguments and output file.
                        string arguments = param.Type == Export.Apng
                            ? string.Format(param.Command, list, param.ExtraParameters, param.RepeatCount < 0 ? 1 : param.RepeatCount, param.Filename)
                            : string.Format(param.Command, list, VideoArguments(param), param.Filename);
                        FrameEncoder.Ffmpeg(Config.Instance.FfmpegLocation, arguments, token);
                        item.IsIndeterminate = false;
                        break;

                    case Export.Photoshop:
                        FrameEncoder.Psd(paths, param.Filename, param.Compress, i => item.CurrentFrame = i, token);
                        break;
                }

                // The size is read from the written file. If the file is missing, FileInfo.Length
                // throws and the job ends in the general catch as Error.
                item.SizeInBytes = new FileInfo(param.Filename).Length;
                item.Status = Status.Completed.ToString();
                item.Percentage = 100;

                // The clipboard copy and the commands run only after a successful encode. Each
                // catches its own exceptions, so a failure there leaves the status at Completed.
                if (param.CopyToClipboard)
                {
                    CopyToClipboard(item, param);
                }

                if (param.ExecuteCommands && !string.IsNullOrWhiteSpace(param.PostCommands))
                {
                    RunCommands(item, param.PostCommands);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not logged and leaves Text unchanged.
                item.Status = Status.Canceled.ToString();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and its message shown on the item.
                LogWriter.Log(ex, "Encoding", param.Filename);
                item.Status = Status.Error.ToString();
                item.Text = ex.Message;
            }
            finally
            {
                item.IsIndeterminate = false;
                // Runs whatever the outcome and deletes everything written into the work folder,
                // including the watermark and the concat list.
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// MPEG-4 in AVI; quality 100 gives the best quantiser (1), 0 the worst (31).
        /// </summary>
        private static string VideoArguments(Parameters param)
        {
            // Integer arithmetic. Quality 100 gives 31-30=1, 50 gives 31-15=16 and 75 gives
            // 31-22=9. Values outside 0..100 are clamped, so 150 gives -14, which becomes 1.
            int q = Math.Clamp(31 - param.VideoQuality * 30 / 100, 1, 31);
            // The vertical flip joins the same filter chain after the scale.
            return $"-c:v mpeg4 -q:v {q} -r {param.Framerate} -vf scale={param.Width}:{param.Height}{(param.FlipVideo ? ",vflip" : "")} -pix_fmt yuv420p";
        }

        private static void CopyToClipboard(EncoderItem item, Parameters param)
        {
            try
            {
                // The WPF clipboard needs the UI (STA) thread. Stylet runs this delegate
                // synchronously, so an exception inside it reaches the catch below.
                Execute.OnUIThread(() =>
                {
                    var data = new DataObject();
                    switch (param.CopyType)
                    {
                        case CopyType.File:
                            data.SetText(param.Filename, TextDataFormat.Text);
                            // The output is offered both as path text and as a file-drop list, so
                            // it pastes as text or as a file.
                            data.SetFileDropList(new StringCollection { param.Filename });
                            break;

                        case CopyType.FolderPath:
                            // GetDirectoryName returns null for a root path, so the file name is
                            // used instead.
                            data.SetText(Path.GetDirectoryName(param.Filename) ?? param.Filename, TextDataFormat.Text);
                            break;

                        default:
                            data.SetText(param.Filename, TextDataFormat.Text);
                            break;
                    }

                    // Passing true keeps the data on the clipboard after the application exits.
                    Clipboard.SetDataObject(data, true);
                });
                item.CopiedToClipboard = true;
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Copying the output to the clipboard");
                // The exception is stored on the item, and its status stays Completed.
                item.CopyTaskException = ex;
            }
        }

        /// <summary>
        /// Runs each line through cmd and keeps what they print.
        /// </summary>
        private static void RunCommands(EncoderItem item, string commands)
        {
            try
            {
                string output = "";
                // Splitting on '\n' and trimming removes the '\r' from CRLF lines and skips blank
                // lines.
                foreach (string line in commands.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    // The 2>&1 sends stderr into stdout, so one redirected stream holds both.
                    var info = new ProcessStartInfo("cmd.exe", "/c " + line + " 2>&1")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    };
                    using Process process = Process.Start(info);
                    // Reading to the end before WaitForExit keeps a full output pipe from stalling
                    // the child process.
                    output += process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }

                // The output of all lines is joined in order. It is stored only if every line ran;
                // a failure to start one skips the rest.
                item.CommandOutput = output;
                item.CommandExecuted = true;
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Running the post commands");
                item.CommandTaskException = ex;
            }
        }

        /// <summary>
        /// Draws the mark that saves without VIP carry and writes it as a PNG.
        /// </summary>
        private static string WriteWatermark(string path)
        {
            // A white 16-unit label; its measured size decides the size of the bitmap.
            var text = new FormattedText("GifMake", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei"), 16, Brushes.White, 1.0);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // A half-transparent black box with 4 units of padding at the sides and 2 above
                // and below, so it is the text size plus 8 by plus 4.
                context.DrawRectangle(new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), null, new Rect(0, 0, text.Width + 8, text.Height + 4));
                context.DrawText(text, new Point(4, 2));
            }

            // Rounded up so fractional text sizes are not clipped. At 96 DPI one unit is one
            // pixel.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(text.Width + 8), (int)Math.Ceiling(text.Height + 4), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (FileStream stream = File.Create(path))
            {
                encoder.Save(stream);
            }

            return path;
        }

        /// <summary>
        /// Opens the file with the shell's default handler, but only for a completed job whose file
        /// still exists.
        /// </summary>
        public void OpenFile()
        {
            if (Exists(SelectedItem))
            {
                Process.Start(new ProcessStartInfo(SelectedItem.FullName) { UseShellExecute = true });
            }
        }

        public void OpenFolder()
        {
            if (Exists(SelectedItem))
            {
                // Starts Explorer with the output file selected.
                Process.Start("explorer.exe", $"/select,\"{SelectedItem.FullName}\"");
            }
        }

        public void Cancel()
        {
            // Only signals the token. Encode sets Canceled once the running encoder throws
            // OperationCanceledException.
            SelectedItem?.TokenSource.Cancel();
        }

        public void Remove()
        {
            if (SelectedItem != null)
            {
                // Cancelling first stops a job still running; Items.Remove only takes it off the
                // list.
                SelectedItem.TokenSource.Cancel();
                Items.Remove(SelectedItem);
            }
        }

        /// <summary>
        /// Has a side effect: a Completed item whose file is gone becomes FileDeletedOrMoved.
        /// Returns true only for a Completed item whose file exists; null gives false.
        /// </summary>
        private static bool Exists(EncoderItem item)
        {
            if (item?.Status == Status.Completed.ToString() && !File.Exists(item.FullName))
            {
                item.Status = Status.FileDeletedOrMoved.ToString();
            }

            return item?.Status == Status.Completed.ToString();
        }
    }
}
