/*
 * Drives a screen-recorder window: it holds the window geometry, capture rectangle and frame rate
 * as bindable properties, starts, pauses, resumes, stops or discards a recording, and saves each
 * captured frame as a PNG in a project folder. RecordPauseCommand steps Stage from Stopped to
 * Recording to Paused and back to Recording. Starting builds a Windows Forms timer whose Tick
 * handler captures the rectangle at _x/_y of size _size, adds a FrameInfo to Project.Frames and
 * queues AddFrames on the thread pool to write the file. StopCommand persists the project and
 * hands it to ShowMain, while DiscardCommand deletes the files on a background task. Geometry and
 * Fps are read from Config in the constructor and written back in OnClose.
 */
#pragma warning disable CA1416 // 验证平台兼容性

using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GifMake.Model;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages {

    public class RecorderViewModel : Screen {
        /// <summary>
        /// Plain title. The FrameCount setter and the pause and resume branches switch Title
        /// between this and decorated forms.
        /// </summary>
        private readonly string baseTitle = "GIF制作工具 v" + Config.Version;

        public bool IsRecording {
            get => isRecording;
            set {
                if (isRecording == value)
                    return;
                isRecording = value;
                NotifyOfPropertyChange(nameof(IsRecording));
            }
        }

        public int FrameCount {
            get => frameCount;
            set {
                if (frameCount == value)
                    return;
                frameCount = value;
                NotifyOfPropertyChange(nameof(FrameCount));
                // Shows the frame count in the title. For example, 12 frames gives baseTitle + "
                // (12)", and resetting to 0 restores the plain title.
                if (frameCount == 0)
                    Title = baseTitle;
                else
                    Title = string.Format("{0} ({1})", baseTitle, frameCount);
            }
        }

        public bool IsEnabled {
            get => isEnabled;
            set {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                NotifyOfPropertyChange(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Besides Stage, this also raises changes for CanStopCommand and CanDiscardCommand,
        /// because those Stylet guard properties are computed from Stage and would otherwise not
        /// refresh the buttons.
        /// </summary>
        public Stage Stage {
            get => stage;
            set {
                if (stage == value)
                    return;
                stage = value;
                NotifyOfPropertyChange(nameof(CanStopCommand));
                NotifyOfPropertyChange(nameof(CanDiscardCommand));
                NotifyOfPropertyChange(nameof(Stage));
            }
        }

        public ProjectInfo Project {
            get => project;
            set {
                if (object.Equals(project, value))
                    return;
                project = value;
                NotifyOfPropertyChange(nameof(Project));
            }
        }

        public string Title {
            get => title;
            set {
                if (string.Equals(title, value, StringComparison.Ordinal))
                    return;
                title = value;
                NotifyOfPropertyChange(nameof(Title));
            }
        }

        public int Width {
            get => width;
            set {
                if (width == value)
                    return;
                width = value;
                NotifyOfPropertyChange(nameof(Width));
            }
        }

        public int Height {
            get => height;
            set {
                if (height == value)
                    return;
                height = value;
                NotifyOfPropertyChange(nameof(Height));
            }
        }

        public double Top {
            get => top;
            set {
                if (top == value)
                    return;
                top = value;
                NotifyOfPropertyChange(nameof(Top));
            }
        }

        public double Left {
            get => left;
            set {
                if (left == value)
                    return;
                left = value;
                NotifyOfPropertyChange(nameof(Left));
            }
        }

        public int X {
            get => x;
            set {
                if (x == value)
                    return;
                x = value;
                NotifyOfPropertyChange(nameof(X));
            }
        }

        public int Y {
            get => y;
            set {
                if (y == value)
                    return;
                y = value;
                NotifyOfPropertyChange(nameof(Y));
            }
        }

        public int W {
            get => w;
            set {
                if (w == value)
                    return;
                w = value;
                NotifyOfPropertyChange(nameof(W));
            }
        }

        public int H {
            get => h;
            set {
                if (h == value)
                    return;
                h = value;
                NotifyOfPropertyChange(nameof(H));
            }
        }

        public int Fps {
            get => fps;
            set {
                if (fps == value)
                    return;
                fps = value;
                NotifyOfPropertyChange(nameof(Fps));
            }
        }

        public bool RecordClicked {
            get => recordClicked;
            set {
                if (recordClicked == value)
                    return;
                recordClicked = value;
                NotifyOfPropertyChange(nameof(RecordClicked));
            }
        }

        public double Scale {
            get => scale;
            set {
                if (scale == value)
                    return;
                scale = value;
                NotifyOfPropertyChange(nameof(Scale));
            }
        }

        public bool IsFullScreen {
            get => isFullScreen;
            set {
                if (isFullScreen == value)
                    return;
                isFullScreen = value;
                NotifyOfPropertyChange(nameof(IsFullScreen));
            }
        }

        public ResizeMode ResizeMode {
            get => resizeMode;
            set {
                if (resizeMode == value)
                    return;
                resizeMode = value;
                NotifyOfPropertyChange(nameof(ResizeMode));
            }
        }

        public string RecordText {
            get => recordText;
            set {
                if (string.Equals(recordText, value, StringComparison.Ordinal))
                    return;
                recordText = value;
                NotifyOfPropertyChange(nameof(RecordText));
            }
        }

        public bool DiscardVis {
            get => discardVis;
            set {
                if (discardVis == value)
                    return;
                discardVis = value;
                NotifyOfPropertyChange(nameof(DiscardVis));
            }
        }

        public Cursor Cursor {
            get => cursor;
            set {
                if (Equals(cursor, value))
                    return;
                cursor = value;
                NotifyOfPropertyChange(nameof(Cursor));
            }
        }

        private bool isRecording;
        private bool isEnabled = true;
        private int frameCount;
        private Stage stage;
        private ProjectInfo project;
        private string title;
        private int width = 400;
        private int height = 200;
        private double top;
        private double left;
        private int x;
        private int y;
        private int w;
        private int h;
        private int fps;
        private bool recordClicked;
        /// <summary>
        /// Factor that turns the logical window coordinates X, Y, Width and Height into the pixel
        /// values given to the Native capture calls.
        /// </summary>
        private double scale = 1;
        private bool isFullScreen;
        private ResizeMode resizeMode = ResizeMode.CanResize;
        private string recordText;
        private bool discardVis;
        private Cursor cursor;
        /// <summary>
        /// Replaced with a new timer each time a recording starts, so Tick handlers from an earlier
        /// recording are dropped together with the disposed timer.
        /// </summary>
        private System.Windows.Forms.Timer _capture = new System.Windows.Forms.Timer();
        /// <summary>
        /// Last capture started by the async handlers, kept so CursorAsync_Elapsed can wait for it
        /// before starting another.
        /// </summary>
        private Task<Image> _captureTask;

        private System.Windows.Size _size;

        /// <summary>
        /// Set by StopCommand. Only CursorAsync_Elapsed checks it.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Null for timer-driven recordings and 1000 once Snap has run. It is passed to
        /// FrameRate.GetMilliseconds for every frame recorded afterwards.
        /// </summary>
        private int? _snapDelay;
        private static IEventAggregator _events;

        /// <summary>
        /// Window geometry saved on entering full screen. FullScreenCommand and StopCommand restore
        /// it, and OnClose stores it instead of the full-screen values.
        /// </summary>
        private int ow;
        private int oh;
        private double ox;
        private double oy;
        /// <summary>
        /// Capture origin in pixels, computed from X/Y times Scale when a recording starts, so
        /// moving the overlay later does not change it.
        /// </summary>
        private int _x;
        private int _y;

        public RecorderViewModel(IEventAggregator events) {
            _events = events;
            Title = baseTitle;
            Top = Config.Instance.RecorderTop;
            Left = Config.Instance.RecorderLeft;
            Width = Config.Instance.RecorderWidth;
            Height = Config.Instance.RecorderHeight;
            // Clamps the stored size to at least 310 by 227. For example, a saved 300 by 200
            // becomes 310 by 227.
            if (Height < 227)
                Height = 227;
            if (Width < 310)
                Width = 310;
            Fps = Config.Instance.LatestFps;
            // An unset rate of 0 becomes 15, which also keeps 1000 / Fps in RecordPause from
            // dividing by zero.
            if (Fps == 0)
                Fps = 15;
        }

        /// <summary>
        /// Keeps the geometry and Fps for the next recorder; in full screen, the geometry from
        /// before it.
        /// </summary>
        protected override void OnClose() {
            Config.Instance.RecorderTop = IsFullScreen ? oy : Top;
            Config.Instance.RecorderLeft = IsFullScreen ? ox : Left;
            Config.Instance.RecorderWidth = IsFullScreen ? ow : Width;
            Config.Instance.RecorderHeight = IsFullScreen ? oh : Height;
            Config.Instance.LatestFps = Fps;
            Config.Save();
            _capture.Dispose();

            base.OnClose();
        }

        /// <summary>
        /// Toggles full screen. Entering saves the window geometry into ox/oy/ow/oh and then covers
        /// the primary screen from 0,0, with the capture size W/H equal to the window. Leaving
        /// restores the saved window and sets W/H to it, but X/Y stay at 0. The flag flips only
        /// after the geometry changes, and the published message carries the new state.
        /// </summary>
        public void FullScreenCommand() {
            if (IsFullScreen) {
                Left = ox;
                Top = oy;
                Width = ow;
                Height = oh;
                W = ow;
                H = oh;
            } else {
                ox = Left;
                oy = Top;
                ow = Width;
                oh = Height;

                Left = 0;
                Top = 0;
                X = 0;
                Y = 0;
                // PrimaryScreenWidth and PrimaryScreenHeight are in device-independent units and
                // are truncated by the cast.
                Width = (int)SystemParameters.PrimaryScreenWidth;
                Height = (int)SystemParameters.PrimaryScreenHeight;

                W = Width;
                H = Height;
            }
            IsFullScreen = !IsFullScreen;
            _events.Publish(new MsgHandle() {
                Do = "FullScreen",
                Data = IsFullScreen,
            });
        }

        /// <summary>
        /// Locks resizing and sets IsEnabled false before stepping the stage. RecordText is chosen
        /// from the Stage after the step, and the new Stage is published on the UI thread.
        /// </summary>
        public void RecordPauseCommand() {
            ResizeMode = ResizeMode.NoResize;
            IsEnabled = false;
            RecordPause();
            if (Stage == Stage.Recording)
                RecordText = "暂停";
            else
                RecordText = "继续";
            _events.PublishOnUIThread(new MsgHandle() {
                Do = "Stage",
                Data = Stage,
            });
        }

        private void RecordPause() {
            switch (Stage) {
                case Stage.Stopped:
                    Stage = Stage.Recording;
                    _capture.Dispose();
                    // Integer division, so Fps 15 gives a 66 ms interval, slightly faster than 15
                    // frames per second.
                    _capture = new System.Windows.Forms.Timer {
                        Interval = 1000 / Fps,
                    };
                    _snapDelay = null;
                    // Each start makes a fresh project folder and resets the count, so frame file
                    // names begin again at 0.
                    Project = new ProjectInfo().CreateProjectFolder(ProjectByType.ScreenRecorder);
                    FrameCount = 0;
                    // The capture rectangle is fixed here. Width and Height minus the window
                    // offsets are scaled and rounded. For example, X = 10 and Scale 1.25 gives _x
                    // = 13 (12.5 rounded to even).
                    _x = (int)Math.Round(X * Scale);
                    _y = (int)Math.Round(Y * Scale);
                    _size = new System.Windows.Size((int)Math.Round((Width - Constants.HorizontalOffset) * Scale),
                        (int)Math.Round((Height - Constants.VerticalOffset) * Scale));

                    FrameRate.Start(_capture.Interval);
                    // ShowCursor is set to true just before the test, so the Cursor_Elapsed branch
                    // is the one that runs.
                    Config.Instance.ShowCursor = true;
                    if (Config.Instance.ShowCursor) {
                        _capture.Tick += Cursor_Elapsed;
                        _capture.Start();
                        Stage = Stage.Recording;
                    } else {
                        _capture.Tick += Normal_Elapsed;
                        _capture.Start();
                        Stage = Stage.Recording;
                    }
                    break;
                case Stage.Recording:
                    // Pausing stops the same timer and FrameRate but keeps the project and
                    // handler, so resuming continues the numbering.
                    Stage = Stage.Paused;
                    Title = baseTitle + "（已暂停）";
                    DiscardVis = true;
                    _capture.Stop();
                    FrameRate.Stop();
                    break;
                case Stage.Paused:
                    // Resuming restarts the existing timer without recomputing _x, _y or _size.
                    Stage = Stage.Recording;
                    Title = baseTitle;
                    DiscardVis = true;
                    FrameRate.Start(_capture.Interval);
                    _capture.Start();
                    break;
            }
        }

        /// <summary>
        /// Captures one frame immediately instead of on a timer tick. A project is created first
        /// when there is none or it has no frames. _snapDelay is then set to 1000, which
        /// FrameRate.GetMilliseconds receives for this and every later frame.
        /// </summary>
        private void Snap() {
            if (Project == null || Project.Frames.Count == 0) {
                _x = (int)Math.Round(X * Scale);
                _y = (int)Math.Round(Y * Scale);
                _size = new System.Windows.Size((int)Math.Round((Width - Constants.HorizontalOffset) * Scale),
                    (int)Math.Round((Height - Constants.VerticalOffset) * Scale));

                Project = new ProjectInfo().CreateProjectFolder(ProjectByType.ScreenRecorder);
                IsRecording = true;
            }

            _snapDelay = 1000;

            Config.Instance.ShowCursor = true;
            if (Config.Instance.ShowCursor) {
                Cursor_Elapsed(null, null);
            } else {
                Normal_Elapsed(null, null);
            }
        }

        public Action<ProjectInfo> ShowMain {
            get => showMain;
            set {
                if (Equals(ShowMain, value))
                    return;
                showMain = value;
                NotifyOfPropertyChange(nameof(ShowMain));
            }
        }

        public bool CanStopCommand => Stage == Stage.Recording || Stage == Stage.Paused;
        private Action<ProjectInfo> showMain;

        /// <summary>
        /// Sets Stage to Stopped first so the Stop and Discard guards turn off, then stops capture
        /// and persists the project. Any exception, including a null Project, is logged, and the
        /// code after the try block still hides the discard button and publishes the Stopped
        /// message.
        /// </summary>
        public async Task StopCommand() {
            Stage = Stage.Stopped;
            try {
                _capture.Stop();
                FrameRate.Stop();
                _stopRequested = true;
                Project.Persist();
                // Puts back the geometry saved in ox/oy/ow/oh when full screen replaced it.
                if (IsFullScreen) {
                    Left = ox;
                    Top = oy;
                    Width = ow;
                    Height = oh;
                    W = ow;
                    H = oh;
                }
                await Task.Delay(100);
                // The screen is closed before ShowMain receives the project.
                RequestClose();
                ShowMain?.Invoke(Project);
            } catch (NullReferenceException e) {
                LogWriter.Log(e, "NullPointer on the Stop function");
            } catch (Exception e) {
                LogWriter.Log(e, "Error on the Stop function");
            }
            DiscardVis = false;
            // Publishes the stage name as a plain string, unlike the MsgHandle messages sent
            // elsewhere.
            _events.Publish(Stage.Stopped.ToString());
        }

        public bool CanDiscardCommand => Stage == Stage.Recording || Stage == Stage.Paused;

        /// <summary>
        /// Capture stops and the UI state is reset at once on the calling thread. Deletion runs on
        /// a background task: each frame file is deleted with errors ignored, then the folder is
        /// deleted recursively and the frame list is cleared. IsEnabled, DiscardVis and the busy
        /// AppStarting cursor are reset from that task when it finishes.
        /// </summary>
        public void DiscardCommand() {
            _capture.Stop();
            FrameRate.Stop();
            FrameCount = 0;
            Stage = Stage.Stopped;
            IsEnabled = true;
            Cursor = Cursors.AppStarting;
            Task.Factory.StartNew(() => {
                try {
                    foreach (var frame in Project.Frames) {
                        try {

                            System.IO.File.Delete(frame.Path);
                        } catch { }
                    }
                    try {
                        System.IO.Directory.Delete(Project.FullPath, true);
                    } catch (Exception e) {
                        LogWriter.Log(e, "Delete Temp Path");
                    }
                    Project.Frames.Clear();
                } catch (System.IO.IOException e) {
                    LogWriter.Log(e, "Error while trying to Discard the Recording");
                } catch (Exception e) {
                    LogWriter.Log(e, "Error while trying to Discard the Recording");
                }
                IsEnabled = true;
                DiscardVis = false;
                Cursor = Cursors.Arrow;
            });
            ResizeMode = ResizeMode.CanResize;
            RecordText = "开始录屏";
            _events.PublishOnUIThread(new MsgHandle() {
                Do = "Stage",
                Data = Stage.Stopped,
            });
        }

        /// <summary>
        /// Runs the capture on a pool task and awaits it. FrameCount is read after the await, so
        /// the file name uses the count at completion time.
        /// </summary>
        private async void NormalAsync_Elapsed(object sender, EventArgs e) {
            _captureTask = Task.Factory.StartNew(() => Native.Capture(_size, _x, _y));

            var image = await _captureTask;
            if (image == null) return;

            // No separator is inserted, so the name is FullPath followed directly by the number.
            // For example, count 3 gives FullPath + "3.png".
            string filename = Project.FullPath + FrameCount + ".png";
            Project.Frames.Add(new FrameInfo(filename, FrameRate.GetMilliseconds(_snapDelay)));
            ThreadPool.QueueUserWorkItem(a => AddFrames(filename, image));
            FrameCount += 1;
        }

        /// <summary>
        /// Does nothing once a stop was requested. A capture that is still running is waited on
        /// synchronously, blocking the calling thread, so two captures never overlap. The cursor
        /// position is written by the task into the captured locals and read after the await.
        /// </summary>
        private async void CursorAsync_Elapsed(object sender, EventArgs e) {
            if (_stopRequested) return;

            if (_captureTask != null && !_captureTask.IsCompleted) {
                _captureTask.Wait();
            }

            int cursorPosX = 0;
            int cursorPosY = 0;

            _captureTask = Task.Factory.StartNew(() => Native.CaptureWithCursor(_size, _x, _y, out cursorPosX, out cursorPosY), TaskCreationOptions.PreferFairness);

            var image = await _captureTask;
            if (image == null) return;

            string filename = Project.FullPath + FrameCount + ".png";
            Project.Frames.Add(new FrameInfo(filename, FrameRate.GetMilliseconds(_snapDelay), cursorPosX, cursorPosY, RecordClicked));
            ThreadPool.QueueUserWorkItem(a => AddFrames(filename, image));
            FrameCount += 1;
        }

        /// <summary>
        /// Captures on the timer's own thread without the cursor. The frame entry is added before
        /// its file is written by the queued AddFrames.
        /// </summary>
        private void Normal_Elapsed(object sender, EventArgs e) {
            var image = Native.Capture(_size, _x, _y);
            if (image == null) return;

            string filename = Project.FullPath + FrameCount + ".png";
            Project.Frames.Add(new FrameInfo(filename, FrameRate.GetMilliseconds(_snapDelay)));
            ThreadPool.QueueUserWorkItem(a => AddFrames(filename, image));
            FrameCount++;
        }

        /// <summary>
        /// Same flow as Normal_Elapsed, but each FrameInfo also stores the cursor position reported
        /// by the capture and the current RecordClicked value.
        /// </summary>
        private void Cursor_Elapsed(object sender, EventArgs e) {
            int cursorPosX, cursorPosY;
            var image = Native.CaptureWithCursor(_size, _x, _y, out cursorPosX, out cursorPosY);
            if (image == null) return;

            string filename = Project.FullPath + FrameCount + ".png";
            Project.Frames.Add(new FrameInfo(filename, FrameRate.GetMilliseconds(_snapDelay), cursorPosX, cursorPosY, RecordClicked));
            // Ownership of image passes to AddFrames, which disposes it after saving.
            ThreadPool.QueueUserWorkItem(a => AddFrames(filename, image));
            FrameCount += 1;
        }

        /// <summary>
        /// Takes ownership of image: it is copied into a new Bitmap for saving, then disposed.
        /// </summary>
        private void AddFrames(string filename, Image image) {
            // A discard may have deleted the folder before this queued save runs.
            try {
                using (var bitmap = new Bitmap(image))
                    bitmap.Save(filename);
            } catch (Exception e) {
                LogWriter.Log(e, "Saving a recorded frame");
            }
            // Disposal sits outside the try, so the image is released even when the save fails.
            image.Dispose();
        }
    }
}
#pragma warning restore CA1416 // 验证平台兼容性
