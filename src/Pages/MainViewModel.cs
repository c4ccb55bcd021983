/*
 * Drives the main editor window. The project's frames are image files listed in Project.Frames,
 * and Frames mirrors them as FrameItem entries bound to the list view, with each FrameNumber used
 * as an index back into Project.Frames. Imports, recordings and history loads build a project and
 * fill Frames. Most edits record undo state in ActionStack, rewrite the affected image files in
 * place on a background task, persist the project and call UpdateSelected to refresh the items.
 * Dialogs go through _dialogCoordinator, which is set only between OnInitialActivate and OnClose.
 */
using GifMake.Controls;
using GifMake.ImageUtil;
using GifMake.Model;
using GifMake.Util;
using Gma.System.MouseKeyHook;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Stylet;
using StyletIoC;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using Size = System.Windows.Size;
using Visual = System.Windows.Media.Visual;

namespace GifMake.Pages
{
    public partial class MainViewModel : Screen, IHandle<MsgHandle>
    {
        #region 基础

        /// <summary>
        /// The project being edited. It stays null until a recording, import or history entry first
        /// supplies one, so members that dereference it assume one of those has run.
        /// </summary>
        private ProjectInfo _project;

        /// <summary>
        /// Private, yet it still raises PropertyChanged. Assigning the same instance again does
        /// nothing, which lets callers reassign freely without extra notifications.
        /// </summary>
        private ProjectInfo Project
        {
            get => _project;
            set
            {
                if (Equals(_project, value)) return;
                _project = value;
                OnPropertyChanged();
            }
        }

        private Cursor _cursor = Cursors.Arrow;

        public Cursor Cursor
        {
            get => _cursor;
            set
            {
                if (Equals(_cursor, value)) return;
                _cursor = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Bound to the window. RecorderCmd and RecorderScreenCmd minimise through it while
        /// recording and restore the earlier value when the recorder hands control back.
        /// </summary>
        private WindowState _windowState;

        public WindowState WindowState
        {
            get => _windowState;
            set
            {
                if (_windowState == value) return;
                _windowState = value;
                OnPropertyChanged();
            }
        }

        private bool _showInTaskbar = true;

        public bool ShowInTaskbar
        {
            get => _showInTaskbar;
            set
            {
                if (_showInTaskbar == value) return;
                _showInTaskbar = value;
                OnPropertyChanged();
            }
        }

        #endregion 基础

        #region IsAnyDialogOpen

        private bool _isAnyDialogOpen;

        public bool IsAnyDialogOpen
        {
            get => _isAnyDialogOpen;
            set
            {
                if (_isAnyDialogOpen == value)
                    return;
                _isAnyDialogOpen = value;
                OnPropertyChanged();
            }
        }

        #endregion IsAnyDialogOpen

        #region IsImportVis

        private bool _isImportVis = true;

        /// <summary>
        /// True while no frames are loaded, so the import surface is shown instead of the editor.
        /// The play commands are disabled in that state, so both play guards are notified along
        /// with this property.
        /// </summary>
        public bool IsImportVis
        {
            get => _isImportVis;
            set
            {
                if (_isImportVis == value) return;
                _isImportVis = value;
                OnPropertyChanged(nameof(CanStartPlayFrame));
                OnPropertyChanged(nameof(CanStopPlayFrame));
                OnPropertyChanged();
            }
        }

        #endregion IsImportVis

        #region Loading

        private bool _isIndeterminate;

        /// <summary>
        /// ShowLoading sets either this flag or ProgressVis, depending on its argument. HideLoading
        /// clears both, so one call ends either kind of busy state.
        /// </summary>
        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set
            {
                if (_isIndeterminate == value) return;
                _isIndeterminate = value;
                OnPropertyChanged();
            }
        }

        private int _progressValue;

        public int ProgressValue
        {
            get => _progressValue;
            set
            {
                if (_progressValue == value) return;
                _progressValue = value;
                OnPropertyChanged();
            }
        }

        private bool _progressVis;

        /// <summary>
        /// Undo is disabled while a progress bar is visible. For that reason CanRevokeCmd is
        /// re-evaluated whenever this changes.
        /// </summary>
        public bool ProgressVis
        {
            get => _progressVis;
            set
            {
                if (_progressVis == value) return;
                _progressVis = value;
                OnPropertyChanged(nameof(CanRevokeCmd));
                OnPropertyChanged();
            }
        }

        #endregion Loading

        #region IsPreviewVis

        private bool _isPreviewVis;

        public bool IsPreviewVis
        {
            get => _isPreviewVis;
            set
            {
                if (_isPreviewVis == value) return;
                _isPreviewVis = value;
                OnPropertyChanged();
            }
        }

        #endregion IsPreviewVis

        #region SelectedIndex

        private int _selectedIndex;

        /// <summary>
        /// Index of the frame shown in the preview, with -1 meaning nothing is selected. The apply
        /// guards for image, text, drawing and watermark all test it, so each is notified here.
        /// Playback advances it on every timer tick.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                OnPropertyChanged(nameof(CanImageCmd));
                OnPropertyChanged(nameof(CanFreeTextApply));
                OnPropertyChanged(nameof(CanFreeDrawingApply));
                OnPropertyChanged(nameof(CanWaterMarkImageApply));
                OnPropertyChanged();
            }
        }

        #endregion SelectedIndex

        #region Zoom

        private double _zoom = 100.0;

        /// <summary>
        /// Zoom in percent. ChangePanel saves the current value in lastZoom and forces 100, and
        /// PanelClose puts the saved value back.
        /// </summary>
        public double Zoom
        {
            get => _zoom;
            set
            {
                if (_zoom == value) return;
                _zoom = value;
                OnPropertyChanged();
            }
        }

        #endregion Zoom

        #region ImageSource

        private string _imageSource;

        /// <summary>
        /// Holds the file path of the displayed frame, because GetBitmapImage returns its argument
        /// unchanged. The equality check would swallow a reassignment of the same path. That is why
        /// refresh code first sets it to "" or null to make the view reload a file rewritten in
        /// place.
        /// </summary>
        public string ImageSource
        {
            get => _imageSource;
            set
            {
                if (string.Equals(_imageSource, value, StringComparison.Ordinal)) return;
                _imageSource = value;
                OnPropertyChanged();
            }
        }

        #endregion 图像资源

        #region Frames

        private BindableCollection<FrameItem> _frames;

        /// <summary>
        /// UI-side frame list. Edit code looks items up by FrameNumber and indexes Project.Frames
        /// with it. Positions and numbers can drift apart after removals until UpdateSelected or
        /// LoadSelected renumbers them.
        /// </summary>
        public BindableCollection<FrameItem> Frames
        {
            get => _frames;
            set
            {
                if (Equals(Frames, value)) return;
                _frames = value;
                OnPropertyChanged();
            }
        }

        #endregion Frames

        #region TipInfos

        private BindableCollection<TipInfo> _tipInfos;

        /// <summary>
        /// Warnings shown to the user. AddTipInfo skips a message whose text is already present, so
        /// a repeated validation failure appears once.
        /// </summary>
        public BindableCollection<TipInfo> TipInfos
        {
            get => _tipInfos;
            set
            {
                if (Equals(TipInfos, value)) return;
                _tipInfos = value;
                OnPropertyChanged();
            }
        }

        #endregion 操作提示

        #region Panel

        private PanelType? _panel;

        /// <summary>
        /// The side panel currently open; null means none. PanelClose resets it to null.
        /// </summary>
        public PanelType? Panel
        {
            get => _panel;
            set
            {
                if (Panel == value) return;
                _panel = value;
                OnPropertyChanged();
            }
        }

        #endregion 上方面板

        #region _timerPreview
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that created it, here the one
        /// constructing the view model, so the tick handler can move the selection directly. The 66
        /// ms start value only applies until the first tick, which switches Interval to the shown
        /// frame's delay.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timerPreview = new System.Windows.Forms.Timer { Interval = 66 };

        #endregion 预览

        #region FreeText

        private string _freeText;

        /// <summary>
        /// The text for the free-text overlay. The constructor seeds it from Config and OnClose
        /// writes it back, so it carries over between sessions.
        /// </summary>
        public string FreeText
        {
            get => _freeText;
            set
            {
                if (string.Equals(_freeText, value, StringComparison.Ordinal)) return;
                _freeText = value;
                OnPropertyChanged(nameof(CanFreeTextApply));
                OnPropertyChanged();
            }
        }

        #endregion 文本

        #region Guide

        private bool _guide;

        /// <summary>
        /// Whether the first-run guide is shown. A "Guide"/"Close" message handled in Handle turns
        /// it off.
        /// </summary>
        public bool Guide
        {
            get => _guide;
            set
            {
                if (_guide == value) return;
                _guide = value;
                OnPropertyChanged();
            }
        }
        #endregion 指引

        #region Constructor

        /// <summary>
        /// Assigned in OnInitialActivate and cleared in OnClose. Every dialog call dereferences it,
        /// so none may run before the view is first activated or after it closes.
        /// </summary>
        private IDialogCoordinator _dialogCoordinator;
        private readonly IWindowManager _windowManager;
        private readonly IContainer _ioc;
        private readonly IEventAggregator _events;

        /// <summary>
        /// Dependencies arrive through the Stylet container. The constructor also subscribes this
        /// instance to the event aggregator so Handle receives MsgHandle messages.
        /// </summary>
        public MainViewModel(IWindowManager windowManager, IContainer ioc, IEventAggregator events)
        {
            _windowManager = windowManager;
            _ioc = ioc;

            _events = events;
            _events.Subscribe(this);
            // Background tasks set bound properties throughout this class. Routing change
            // notifications through PostToUIThread delivers them on the UI thread instead of the
            // worker thread.
            PropertyChangedDispatcher = Execute.PostToUIThread;

            Cursor = Cursors.Arrow;
            Frames = new BindableCollection<FrameItem>();
            TipInfos = new BindableCollection<TipInfo>();
            // Assigned through the property rather than the field, so the region's PropertyChanged
            // handler is attached from the start.
            CropRect = SelectRegin.Empty;

            FreeText = Config.Instance.FreeTextText ?? "要填写的文字";

            // StartNew with an async lambda returns a Task<Task>. The outer task finishes at the
            // lambda's first await, and discarding it makes this fire-and-forget, so a failure
            // inside CheckVIP is not observed here.
            _ = Task.Factory.StartNew(async () =>
            {
                await CheckVIP();
            });

            // The update check waits five seconds and then runs on the UI thread, because it may
            // show a dialog through the dialog coordinator.
            _ = Task.Factory.StartNew(async () =>
              {
                  await Task.Delay(5000);
                  Execute.PostToUIThread(async () => await CheckUpdate());
              });
            // The flag is read before it is cleared and saved. The guide therefore shows in this
            // session only, and later sessions start with it off.
            Guide = Config.Instance.Guide;
            if (Config.Instance.Guide)
            {
                Config.Instance.Guide = false;
                Config.Save();
            }

            // Usage statistics request. Its result is discarded, and a failure has no effect on
            // startup.
            _ = Task.Factory.StartNew(async () =>
            {
                _ = await UrlHelp.GetAsync($"{UrlHelp.BaseUrl}?class=System&type=OpenStatistics&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&version={Config.Version}&mac_id={UrlHelp.MacId}");
            });
        }

        /// <summary>
        /// Only runs for a stored user id. It waits one second and then requests the user info,
        /// discarding the returned value.
        /// </summary>
        private static async Task CheckVIP()
        {
            if (string.IsNullOrEmpty(UserConfig.Instance.Uid))
                return;
            await Task.Delay(1000);
            _ = await UrlHelp.GetUserInfonAsync();
        }

        /// <summary>
        /// Non-null while the update dialog is showing. It prevents a second check from stacking
        /// another dialog; each close action resets it to null.
        /// </summary>
        private CustomDialog updateDialog;
        /// <summary>
        /// With show left false, a dialog appears only when the server reports an update. UpdateCmd
        /// passes true so a manual check also shows the dialog when no update is reported.
        /// </summary>
        private async Task CheckUpdate(bool? show = false)
        {
            if (updateDialog != null)
                return;
            var (success, content) = await UrlHelp.GetAsync($"{UrlHelp.BaseUrl}?class=System&type=Upgrade&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&version={Config.Version}&necessary=false");
            if (!success)
                return;
            // Checked again after the network await. Another call may have opened the dialog while
            // this one waited for the response.
            if (updateDialog != null)
                return;
            var updateModel = _ioc.Get<UpdateViewModel>();
            // Clone copies the root element out of the JsonDocument. The copy is still readable
            // after the using disposes the document, which the close action needs when it reads
            // "url" later.
            using var json = JsonDocument.Parse(content);
            var root = json.RootElement.Clone();
            if (root.GetProperty("success").GetBoolean())
            {
                root.GetProperty("necessary").GetBoolean();
                updateModel.NewVer = true;
                updateModel.NewVersion = root.GetProperty("version").GetString();
                updateDialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                // Closing hides the dialog and clears updateDialog so a later check can run. The
                // download starts only when the dialog's result is true.
                updateModel.CloseAction = async () =>
                {
                    await _dialogCoordinator.HideMetroDialogAsync(this, updateDialog);
                    
                    updateDialog = null;
                    GC.Collect();
                    if (updateModel.DialogResult == true)
                        Updater.AutoUpdater.DownloadUpdate(root.GetProperty("url").GetString());
                };
                updateDialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(updateModel);
                await _dialogCoordinator.ShowMetroDialogAsync(this, updateDialog);
            }
            else
            {
                // No update was reported. The dialog is shown with its NewVer left unset, and only
                // for a manual check, so the delayed startup check stays silent.
                if (show == true)
                {
                    updateDialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                    updateModel.CloseAction = async () =>
                    {
                        await _dialogCoordinator.HideMetroDialogAsync(this, updateDialog);
                        updateDialog = null;
                        GC.Collect();
                    };       
                    updateDialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(updateModel);

                    await _dialogCoordinator.ShowMetroDialogAsync(this, updateDialog);
                }
            }
        }

        /// <summary>
        /// Messages are matched on both Do and the string form of Data. Data is converted with
        /// ToString for every test, so each MsgHandle sent here needs a non-null Data.
        /// </summary>
        public void Handle(MsgHandle message)
        {
            if (message.Do == "Guide" && message.Data.ToString() == "Close")
            {
                Guide = false;
            }
            if (message.Do == "KeyHook" && message.Data.ToString() == "ResetReg")
            {
                RegisterHotkeys();
            }
            if (message.Do == "UserInfo" && message.Data.ToString() == "Reload")
            {
                _ = _dialogCoordinator.ShowMessageAsync(this, "", "恭喜您成为示例gif制作工具VIP，软件功能将无限制使用。", MessageDialogStyle.Affirmative, new MetroDialogSettings() { AffirmativeButtonText = "关闭", DefaultButtonFocus = MessageDialogResult.Affirmative });
            }
        }

        /// <summary>
        /// The dialog coordinator is taken when the screen is first activated, the point from which
        /// this view model can host MahApps dialogs.
        /// </summary>
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();

            _dialogCoordinator = MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance;
        }

        /// <summary>
        /// Saves the free text to Config before closing, so the next session starts with the same
        /// overlay text.
        /// </summary>
        protected override void OnClose()
        {
            _dialogCoordinator = null;

            Config.Instance.FreeTextText = FreeText;
            Config.Save();

            base.OnClose();
        }

        #endregion Constructor

        #region Events

        /// <summary>
        /// Replaces the current project with frames imported from the chosen files. It checks the
        /// mix of file kinds, shows an indeterminate busy state and runs ImportFromAsync on a
        /// worker task.
        /// </summary>
        public async Task ImportCmd()
        {
            StopPlay();
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                AddExtension = true,
                CheckFileExists = true,
                Title = $"打开媒体（图像）文件",
                Filter = $"All supported files (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp;*.jpg;*.jpeg;*.png;*.gif|" +
                              $"Image (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp;*.jpg;*.jpeg;*.png;*.gif"

            };

            if (dlg.ShowDialog() != true) return;
            // Path.GetExtension keeps the leading dot, which is dropped to match these lists.
            var extensions = dlg.FileNames.Select(f => Path.GetExtension(f).TrimStart('.').ToLowerInvariant()).ToList();
            var media = new[] { "jpg", "jpeg", "gif", "bmp", "png" };

            // Rejects a selection that mixes project archives (stg or zip) with image files, since
            // they would have to be imported in different ways.
            if (extensions.Count(x => !string.IsNullOrEmpty(x) && (x.Equals("stg") || x.Equals("zip"))) > 0 &&
                extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(x)) > 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "加载无效", "您不能一次导入多个文件。" +
                    "请只选择一个文件");
                return;
            }


            ShowLoading(true);

            // A fresh source per import. Its token is passed both to StartNew and into
            // ImportFromAsync, whose frame loops stop early once cancellation is requested.
            tokenSource = new CancellationTokenSource();
            var fileNames = dlg.FileNames.ToList();
            await Task.Factory.StartNew(async () =>
            {
                // The lambda is awaited only to its first await, so a failure is logged here.
                try
                {
                    await ImportFromAsync(fileNames.ToList(), tokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogWriter.Log(ex, "Import");
                }

                // This runs on the worker thread after ImportFromAsync returns or throws. Even a
                // failed or cancelled import leaves the import surface hidden.
                HideLoading();
                IsImportVis = false;
            }, tokenSource.Token);
        }

        /// <summary>
        /// Starts a screen recording that replaces the whole project. An existing project can first
        /// be kept, discarded or the command cancelled.
        /// </summary>
        public async Task RecorderCmd()
        {
            StopPlay();
            if (Project != null && Project.Any)
            {
                MessageDialogResult result = await _dialogCoordinator.ShowMessageAsync(this, "舍弃项目", "您确定要舍弃此项目吗？",
                   MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary,
                   new MetroDialogSettings()
                   {
                       AffirmativeButtonText = "暂存",
                       NegativeButtonText = "舍弃",
                       FirstAuxiliaryButtonText = "取消",
                       DefaultButtonFocus = MessageDialogResult.FirstAuxiliary
                   });

                // Negative ("discard") deletes the project's files through Discard. Affirmative
                // ("keep") persists the project and clears only the in-memory lists. Any other
                // result, including the default auxiliary button, leaves everything as it was.
                if (result == MessageDialogResult.Negative)
                {
                    Discard(Project);
                    GC.Collect(0);
                }
                else if (result == MessageDialogResult.Affirmative)
                {
                    Project.Persist();
                    ActionStack.Clear();
                    Frames.Clear();
                    Project.Clear();
                    GC.Collect(0);
                }
                else
                    return;
            }

            // The current window state is saved so ShowMainAsync can restore it once the recorder
            // returns.
            _savedWindowState = WindowState;
            WindowState = WindowState.Minimized;
            RecorderViewModel viewModel = _ioc.Get<RecorderViewModel>();
            _recorder = viewModel;
            // The recorder calls ShowMain with its result when it finishes, which hands the new
            // project back to this view model.
            viewModel.ShowMain = async s => await ShowMainAsync(s);

            _windowManager.ShowWindow(viewModel);
        }

        /// <summary>
        /// Receives a recording and makes it the current project. A null or empty recording only
        /// brings back the import surface.
        /// </summary>
        public async Task ShowMainAsync(ProjectInfo projectinfo)
        {
            WindowState = _savedWindowState;

            if (projectinfo?.Any != true)
            {
                IsImportVis = true;
                return;
            }

            ShowLoading(true);

            Frames.Clear();

            IsImportVis = false;

            // The frame list is rebuilt on a worker thread. Each Frames.Add is posted to the UI
            // thread in loop order, so the items arrive in frame order.
            await Task.Run(() =>
            {
                if (projectinfo?.Frames != null || projectinfo.Any == true)
                {

                    ActionStack.Clear();

                    Project = projectinfo;
                    // ActionStack is cleared and pointed at the new project before any frame is
                    // added, so undo state from the previous project cannot be applied to this
                    // one.
                    ActionStack.Project = Project;



                    for (int i = 0; i < Project.Frames.Count; i++)
                    {
                        // A new local is created on every iteration. Each posted lambda therefore
                        // adds its own frame rather than the last one.
                        var frame = new FrameItem
                        {
                            Delay = Project.Frames[i].Delay,
                            FrameNumber = i,
                            Image = Project.Frames[i].Path
                        };
                        Execute.PostToUIThread(() =>
                        {
                            Frames.Add(frame);
                        });
                    }

                }
                Execute.PostToUIThread(() =>
                {
                    HideLoading();
                });

                GC.Collect(0);
            });
        }

        public void TextCmd()
        {
            ChangePanel(PanelType.FreeText, true);
        }

        /// <summary>
        /// Inserting images needs a selected frame, since the insert dialog uses SelectedIndex as
        /// the insertion point.
        /// </summary>
        public bool CanImageCmd => SelectedIndex != -1;
        /// <summary>
        /// Inserts images into the current project at the selection through the insert dialog,
        /// rather than replacing the project as ImportCmd does.
        /// </summary>
        public async Task ImageCmd()
        {

            StopPlay();
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                AddExtension = true,
                CheckFileExists = true,
                Title = $"打开媒体（图像）文件",
                Filter = $"All supported files (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp;*.jpg;*.jpeg;*.png;*.gif|" +
                              $"Image (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp;*.jpg;*.jpeg;*.png;*.gif"

            };

            if (dlg.ShowDialog() != true) return;
            var extensions = dlg.FileNames.Select(Path.GetExtension).ToList();
            var media = new[] { "jpg", "jpeg", "gif", "bmp", "png" };

            if (extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(x)) > 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "加载无效", "您不能一次导入多个文件。" +
                    "请只选择一个文件");
                return;
            }

            ShowLoading(true);
            tokenSource = new CancellationTokenSource();
            var fileNames = dlg.FileNames.ToList();
            // The lambda is synchronous, so awaiting StartNew waits for InsertImportFrom to
            // finish. That includes the insert dialog it shows on the UI thread, and only then is
            // the busy state cleared.
            await Task.Factory.StartNew(() =>
               {
                   InsertImportFrom(fileNames.ToList(), tokenSource.Token);
               }, tokenSource.Token);

            tokenSource = null;
            HideLoading();
        }

        public void HanddrawnCmd()
        {
            ChangePanel(PanelType.FreeDrawing, true);
        }

        public void WatermarkCmd()
        {
            ChangePanel(PanelType.Watermark, true);
        }

        public void RecorderScreenCmd()
        {
            StopPlay();
            var oldState = WindowState;
            WindowState = WindowState.Minimized;
            RecorderViewModel viewModel = _ioc.Get<RecorderViewModel>();
            _recorder = viewModel;
            // A screen recording is inserted at the current selection through the insert dialog.
            // The dialog works on a copy, so cancelling leaves the project as it was.
            // The window state is restored when the recorder hands its recording back.
            viewModel.ShowMain = s =>
            {
                WindowState = oldState;
                if (s?.Frames == null || !s.Any)
                {
                    return;
                }

                InsertViewModel dialog = _ioc.Get<InsertViewModel>();
                // The dialog receives a copy of the project's frames. Project.Frames is replaced
                // only when the dialog returns true.
                dialog.ActualList = Other.CopyList(Project.Frames);
                dialog.InsertAt = SelectedIndex;
                dialog.NewList = s.Frames;
                if (_windowManager.ShowDialog(dialog) != true) return;
                Project.Frames = dialog.ActualList;
                // Starting at 0 re-syncs every FrameItem with the merged list, because the
                // inserted frames shift every later position.
                LoadSelectedStarter(0);
            };
            _windowManager.ShowWindow(viewModel);
        }

        /// <summary>
        /// Opens the crop panel with a box covering 90% of the selected frame, centred. For a
        /// 400×300 frame: w=360, h=270, left=(400-360)/2=20, top=(300-270)/2=15, giving right 380
        /// and bottom 285.
        /// </summary>
        public void CropCmd()
        {
            var projectSize = GetProjectSize(SelectedIndex);
            int w = Convert.ToInt32(projectSize.Width * 0.9);
            int h = Convert.ToInt32(projectSize.Height * 0.9);
            int left = Convert.ToInt32((projectSize.Width - w) / 2);
            int top = Convert.ToInt32((projectSize.Height - h) / 2);

            CropRect = new SelectRegin
            {
                Left = left,
                Top = top,
                Right = left + w,
                Bottom = top + h
            };
            ChangePanel(PanelType.Crop, false);
            // Draws the first preview directly. Later previews come from CropRect_PropertyChanged
            // as the box's width or height changes.
            CropChange();
        }

        /// <summary>
        /// Undo needs a saved state and no running progress operation.
        /// </summary>
        public bool CanRevokeCmd => ActionStack.CanUndo() && !ProgressVis;

        /// <summary>
        /// Restores the previous saved state. ActionStack.Undo receives a copy of the current
        /// frames and returns the list to use.
        /// </summary>
        public void RevokeCmd()
        {
            StopPlay();
            ShowLoading(true);
            try
            {
                Project.Frames = ActionStack.Undo(Other.CopyList(Project.Frames));
                // Undo can restore or drop frames, so the list view is trimmed or extended to match first.
                while (Frames.Count > Project.Frames.Count) Frames.RemoveAt(Frames.Count - 1);
                // Starting at the current count adds FrameItems for any frames the undo brought
                // back. The full UpdateSelected that follows then refreshes images, delays and
                // numbers for every position.
                LoadSelected(Frames.Count, null);
                UpdateSelected(0, Project.Frames.Count - 1);
            }
            catch (Exception)
            {
                // ignored
            }
            // The undo may have used up the last saved state, so the button's availability is
            // re-read.
            NotifyOfPropertyChange(() => CanRevokeCmd);

            HideLoading();
        }

        public void RotateCmd()
        {
            ChangePanel(PanelType.FlipRotate, true);
        }


        /// <summary>
        /// Deletes all selected frames and their image files after confirmation, then renumbers the
        /// rest.
        /// </summary>
        public async Task DeleteFrameCmd()
        {
            StopPlay();

            var result = await _dialogCoordinator.ShowMessageAsync(this, "删除确认", "您确定要删除选中的帧吗？",
                 MessageDialogStyle.AffirmativeAndNegative,
                 new MetroDialogSettings()
                 {
                     NegativeButtonText = "取消",
                     AffirmativeButtonText = "删除",
                     DefaultButtonFocus = MessageDialogResult.Negative
                 });

            // Canceled covers closing the message without choosing, which counts as "no" like the
            // Negative button.
            if (result == MessageDialogResult.Negative || result == MessageDialogResult.Canceled) return;

            var selectedIndexes = Frames.Where(o => o.IsSelected).Select(o => o.FrameNumber).ToList();
            try
            {
                // The removal is recorded before any file is deleted, so undo has the frames to
                // restore. If saving the state fails, the delete still proceeds without an undo
                // point.
                ActionStack.SaveState(ActionStack.EditAction.Remove, Project.Frames, selectedIndexes);
            }
            catch
            {
                // ignored
            }

            var s = SelectedIndex;
            // The FrameInfos to remove are collected in one pass before anything is removed.
            // Computing IndexOf while removing would shift later positions and pick the wrong
            // frames.
            var list = Project.Frames.Where(o => selectedIndexes.Contains(Project.Frames.IndexOf(o))).ToList();
            foreach (var item in list)
            {
                Project.Frames.Remove(item);
                try
                {
                    File.Delete(item.Path);
                }
                catch
                {
                    // ignored
                }
            } 
            // FrameItems are matched by FrameNumber, which still holds the pre-deletion positions
            // at this point. UpdateSelected renumbers them afterwards.
            foreach (int index in selectedIndexes)
            {
                Frames.Remove(Frames.FirstOrDefault(o => o.FrameNumber == index));
            }

            Project.Persist();

            // With no frames left, the editor returns to the import surface and the preview is
            // cleared.
            if (Frames.Count() == 0)
            {
                IsImportVis = true;
                SelectedIndex = 0;
                ImageSource = null;
                return;
            }
            else
            {
                if (s > Frames.Count() - 1)
                {
                    SelectedIndex = Frames.Count() - 1;
                }
                SelectedIndex = s;

            }

            // Refreshes every remaining item, which also rewrites each FrameNumber to its new
            // position.
            UpdateSelected(0, Project.Frames.Count - 1);
            NotifyOfPropertyChange(() => CanRevokeCmd);
        }

        public void ReduceFramesCmd()
        {
            ChangePanel(PanelType.ReduceFrames);
        }

        public void ResetDelayCmd()
        {
            ChangePanel(PanelType.OverrideDelay);
        }

        public void GradationDelayCmd()
        {
            ChangePanel(PanelType.IncreaseDecreaseDelay);
        }

        /// <summary>
        /// Every panel opens with playback stopped and zoom forced to 100%. The zoom before opening
        /// is kept in lastZoom for PanelClose.
        /// </summary>
        private void ChangePanel(PanelType panelType, bool previewVis = false)
        {
            StopPlay();
            Panel = panelType;
            IsPreviewVis = previewVis;
            lastZoom = Zoom;
            Zoom = 100.0;
        }

        /// <summary>
        /// A lastZoom of 0 means no zoom was saved, so the zoom is left unchanged. The reset to 0
        /// keeps a second close from applying the same value again.
        /// </summary>
        public void PanelClose()
        {
            if (IsPreviewVis)
                IsPreviewVis = false;
            if (lastZoom != 0.0)
                Zoom = lastZoom;
            lastZoom = 0.0;
            Panel = null;
        }

        /// <summary>
        /// Opens the save panel and stops playback. The argument is not read.
        /// </summary>
        public void ShowSaveui(string s)
        {
            Panel = PanelType.SaveAs;
            StopPlay();
        }

        /// <summary>
        /// Frame context commands are available only with a selection and no progress operation
        /// running.
        /// </summary>
        private void ListFramesSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SelectedIndex != -1 && !ProgressVis;
        }

        /// <summary>
        /// Opens the selected frame's image with the shell's default program for its file type.
        /// </summary>
        private async Task OpenImage_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Project.Frames[SelectedIndex].Path,
                    UseShellExecute = true
                };
                _ = Process.Start(psi);
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Open Image");
                _ = await _dialogCoordinator.ShowMessageAsync(this, "打开图片", "无法打开图像");
            }
        }

        /// <summary>
        /// The /select switch makes Explorer open the folder with the frame's file highlighted. The
        /// path is quoted so spaces in it survive.
        /// </summary>
        private async Task ExploreFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + Project.Frames[SelectedIndex].Path + "\""
                };
                _ = Process.Start(psi);
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Open Image Folder");
                _ = await _dialogCoordinator.ShowMessageAsync(this, "打开图片", "无法打开图像文件夹");
            }
        }

        /// <summary>
        /// Only file drops are accepted. Any other data shows the no-drop cursor.
        /// </summary>
        public void Control_DragEnter(DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            StopPlay();
        }

        /// <summary>
        /// Dropped files replace the project, using the same rules and background import as
        /// ImportCmd.
        /// </summary>
        public async Task ImportFromByDrop(DragEventArgs e)
        {
            object data = e.Data.GetData(DataFormats.FileDrop);
            if (data is not string[] fileNames) return;

            if (fileNames.Length == 0) return;
            // These extensions keep their leading dot, so they are compared with dotted names.
            // Path.GetExtension applied to ".png" returns ".png" again, so the Contains checks
            // below see the same value.
            var extensions = fileNames.Select(s => Path.GetExtension(s).ToLowerInvariant()).ToList();
            string[] media = new string[] { ".jpg", ".jpeg", ".gif", ".bmp", ".png" };

            if (extensions.Count(x => !string.IsNullOrEmpty(x) && (x.Equals(".stg") || x.Equals(".zip"))) > 0 &&
                extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(Path.GetExtension(x))) > 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "拖放无效", "您无法一次导入多个文件，请只选择一个文件。");
                return;
            }

            // A drop with no supported image and no project archive is rejected. A drop mixing
            // supported and other files passes, and InsertInternal deals with each file.
            if (extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(Path.GetExtension(x))) == 0 &&
                extensions.Count(x => !string.IsNullOrEmpty(x) && (x.Equals(".stg") || x.Equals(".zip"))) == 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "拖放无效", "无法加载文件，由于格式无效，无法加载该文件。");
                return;
            }

            StopPlay();
            ShowLoading(true);
            tokenSource = new CancellationTokenSource();
            _ = await Task.Factory.StartNew(async () =>
            {
                // The lambda is awaited only to its first await, so a failure is logged here.
                try
                {
                    await ImportFromAsync(fileNames.ToList(), tokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogWriter.Log(ex, "Import");
                }

                HideLoading();
                IsImportVis = false;
            }, tokenSource.Token);
        }

        /// <summary>
        /// Runs on the worker task started by ImportCmd or ImportFromByDrop. It builds a new
        /// project from the files and switches to it only if at least one frame was produced.
        /// </summary>
        private async Task ImportFromAsync(List<string> fileList, CancellationToken cancellationToken)
        {

            if (Project != null && Project.Any)
            {
                MessageDialogResult result = await _dialogCoordinator.ShowMessageAsync(this, "舍弃项目", "您确定要舍弃此项目吗？",
                   MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary,
                   new MetroDialogSettings()
                   {
                       AffirmativeButtonText = "暂存",
                       NegativeButtonText = "舍弃",
                       FirstAuxiliaryButtonText = "取消",
                       DefaultButtonFocus = MessageDialogResult.FirstAuxiliary
                   });

                if (result == MessageDialogResult.Negative)
                {
                    // Discard deletes the old project's files as well as clearing it. The keep
                    // branch below persists first and clears only memory.
                    Discard(Project);
                }
                else if (result == MessageDialogResult.Affirmative)
                {
                    Project.Persist();
                    ActionStack.Clear();
                    Frames.Clear();
                    Project.Clear();
                }
                else
                    return;
            }


            // Frames are written into the new project's own folder, which is passed to each
            // importer as its target directory.
            ProjectInfo newProject = new ProjectInfo().CreateProjectFolder(ProjectByType.Editor);

            // Files are imported in order of their names without extension, so that a numbered
            // sequence such as frame1, frame2, frame10 keeps its order no matter what order the
            // dialog returned them in. Numbers are padded with zeros so they sort by value.
            var sortedFiles = fileList.OrderBy(o => Regex.Replace(Path.GetFileNameWithoutExtension(o), @"\d+", m => m.Value.PadLeft(20, '0')));
            foreach (string s in sortedFiles.ToArray())
            {
                newProject.Frames.AddRange(InsertInternal(s, newProject.FullPath) ?? new List<FrameInfo>());
            }

            // Nothing importable: the method returns before touching Project. If "keep" was chosen
            // above, the old project is already cleared in memory by then.
            if (newProject.Frames.Count == 0) return;

            Project?.Clear();

            Project = newProject;
            // The new project is assigned before CreateMutex is called on it.
            Project.CreateMutex();

            int counter = 0;
            // The loop runs over a copy, so missing frames can be removed from the live list
            // without breaking the enumeration.
            foreach (FrameInfo t in Project.Frames.ToArray())
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (!File.Exists(t.Path))
                    Project.Frames.Remove(t);
            }

            // The message is posted to the UI thread and the method carries on. The empty project
            // is still persisted and made current below.
            if (Project.Frames.Count == 0)
                Execute.PostToUIThread(() => _ = _dialogCoordinator.ShowMessageAsync(this, "正在载入帧", "无法加载项目，" +
                                                                                                        "无法加载这些帧，" +
                                                                                                        "因其已经损坏或图片不在预期位置。"));

            Project.IsNew = false;
            Project.Persist();

            ActionStack.Clear();
            ActionStack.Project = Project;

            // Indexes are renumbered from 0 so FrameInfo.Index, FrameItem.FrameNumber and list
            // position agree. Removals above may have left gaps.
            foreach (FrameInfo t in Project.Frames.ToArray())
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                t.Index = counter++;

                var frame = new FrameItem
                {
                    Image = t.Path,
                    Delay = t.Delay,
                    FrameNumber = t.Index
                };

                Frames.Add(frame);
            }


            // Shows and selects the first frame. PanelClose then closes any open panel and
            // restores the zoom saved when it opened.
            if (Project.Any)
            {
                ImageSource = GetBitmapImage(Frames[0].Image);
                SelectedIndex = 0;

            }
            PanelClose();
        }

        /// <summary>
        /// Dropped files are inserted into the current project at the selection, with the same file
        /// checks as ImportFromByDrop.
        /// </summary>
        public async Task InsertImportByDrop(DragEventArgs e)
        {
            object data = e.Data.GetData(DataFormats.FileDrop);
            if (data is not string[] fileNames) return;

            if (fileNames.Length == 0) return;
            var extensions = fileNames.Select(s => Path.GetExtension(s).ToLowerInvariant()).ToList();
            string[] media = new string[] { ".jpg", ".jpeg", ".gif", ".bmp", ".png" };

            if (extensions.Count(x => !string.IsNullOrEmpty(x) && (x.Equals(".stg") || x.Equals(".zip"))) > 0 &&
                extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(Path.GetExtension(x))) > 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "拖放无效", "您无法一次导入多个文件，请只选择一个文件。");
                return;
            }

            if (extensions.Count(x => !string.IsNullOrEmpty(x) && media.Contains(Path.GetExtension(x))) == 0 &&
                extensions.Count(x => !string.IsNullOrEmpty(x) && (x.Equals(".stg") || x.Equals(".zip"))) == 0)
            {
                _ = await _dialogCoordinator.ShowMessageAsync(this, "拖放无效", "无法加载文件，由于格式无效，无法加载该文件。");
                return;
            }

            StopPlay();
            ShowLoading(true);

            tokenSource = new CancellationTokenSource();
            // A synchronous lambda, so the await lasts until the insert, including its dialog, is
            // done. After that PanelClose runs.
            await Task.Factory.StartNew(() =>
            {
                InsertImportFrom(fileNames.ToList(), tokenSource.Token);

                HideLoading();
            }, tokenSource.Token);
            PanelClose();
        }

        /// <summary>
        /// Imports the files into a temporary project folder and lets the user merge them into the
        /// current project through the insert dialog.
        /// </summary>
        private void InsertImportFrom(List<string> fileList, CancellationToken cancellationToken)
        {
            var newProject = new ProjectInfo().CreateProjectFolder(ProjectByType.Editor);

            foreach (string s in fileList)
            {
                newProject.Frames.AddRange(InsertInternal(s, newProject.FullPath) ?? new List<FrameInfo>());
            }

            // Nothing was imported. The mutex is released and the busy state cleared without
            // showing the dialog.
            if (!newProject.Any)
            {
                newProject.ReleaseMutex();
                HideLoading();
                return;
            }

            newProject.ReleaseMutex();
            InsertViewModel dialog = _ioc.Get<InsertViewModel>();
            // Unlike RecorderScreenCmd, the dialog gets the live frame list, not a copy.
            dialog.ActualList = Project.Frames;
            dialog.NewList = newProject.Frames;
            dialog.InsertAt = SelectedIndex;

            try
            {
                // ShowDialog must run on the UI thread, and OnUIThread blocks this worker until
                // the dialog closes. The return inside only leaves the lambda, so the refresh
                // below runs on every path.
                Execute.OnUIThread(() =>
                {
                    if (_windowManager.ShowDialog(dialog) == true)
                    {
                        // The undo entry records where the frames went and how many there are.
                        // With 3 selected, "after" chosen and 5 new frames, it records Add at
                        // index 4 with count 5.
                        ActionStack.SaveState(ActionStack.EditAction.Add, dialog.After ? SelectedIndex + 1 : SelectedIndex, newProject.Frames.Count);
                        Project.Frames = dialog.ActualList;
                        // Items are re-synced from the selection to the end, since every frame
                        // after the insertion point moved.
                        LoadSelectedStarter(SelectedIndex, Project.Frames.Count - 1);
                        HideLoading();
                        return;
                    }
                });
            }
            catch (Exception)
            {
                // ignored
            }

            // ImageSource is cleared first so the same path still counts as a change and the
            // preview reloads.
            if (SelectedIndex != -1)
            {
                Zoom = 100.0;
                ImageSource = null;
                ImageSource = GetBitmapImage(Project.Frames[SelectedIndex].Path);
            }

        }

        /// <summary>
        /// Persisting starts on a background task and is not awaited, so the UI refresh below does
        /// not wait for the save.
        /// </summary>
        private void LoadSelectedStarter(int start, int? end = null)
        {
            _ = Task.Factory.StartNew(() =>
            {
                Project.Persist();
            }, TaskCreationOptions.PreferFairness);

            LoadSelected(start, end);
        }

        /// <summary>
        /// Brings Frames[start..end] in line with Project.Frames, with end defaulting to the last
        /// frame. Existing items are updated in place and missing ones appended, and each
        /// FrameInfo.Index is written back. With 5 items, 7 frames and start 5, items 5 and 6 are
        /// added. Any exception is logged and reported as false.
        /// </summary>
        private bool LoadSelected(int start, int? end)
        {
            end = end ?? Project.Frames.Count - 1;

            try
            {
                for (int i = start; i <= end; i++)
                {
                    if (i <= Frames.Count - 1)
                    {
                        FrameItem item = Frames[i];

                        item.FrameNumber = i;
                        item.Delay = Project.Frames[i].Delay;
                        // Image is cleared before being set again, so an unchanged path still
                        // raises a change and the rewritten file is reloaded.
                        item.Image = null;
                        item.Image = Project.Frames[i].Path;
                        Project.Frames[i].Index = i;
                    }
                    else
                    {
                        var frame = new FrameItem
                        {
                            FrameNumber = i,
                            Image = Project.Frames[i].Path,
                            Delay = Project.Frames[i].Delay
                        };
                        Frames.Add(frame);
                        Project.Frames[i].Index = i;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Frame Loading Error");
                return false;
            }
        }

        /// <summary>
        /// Called when the list's selection changes. The index is clamped to the last item before
        /// the preview path is read from Frames.
        /// </summary>
        public void FrameListView_SelectionChanged(SelectionChangedEventArgs e)
        {
            if (SelectedIndex == -1) ImageSource = null;
            if (SelectedIndex >= Frames.Count) SelectedIndex = Frames.Count - 1;
            if (SelectedIndex >= 0) ImageSource = GetBitmapImage(Frames[SelectedIndex].Image);
        }

        /// <summary>
        /// Picks an importer by extension. Archives and video files return empty lists, so they add
        /// no frames, and every other extension is read as a single image. Any exception is logged
        /// and becomes an empty list, so one unreadable file does not stop the rest of the import.
        /// </summary>
        private List<FrameInfo> InsertInternal(string fileName, string pathTemp)
        {

            try
            {
                switch (Path.GetExtension(fileName).ToLowerInvariant())
                {
                    case ".stg":
                    case ".zip":

                        return new List<FrameInfo>();

                    case ".gif":

                        return ImportFromGif(fileName, pathTemp);

                    case ".mp4":
                    case ".wmv":
                    case ".avi":

                        return new List<FrameInfo>();

                    default:

                        return ImportFromImage(fileName, pathTemp);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Import Error");
                return new List<FrameInfo>();
            }
        }

        /// <summary>
        /// Writes each frame of a GIF as a PNG in pathTemp, named with its frame number and the
        /// current time.
        /// </summary>
        private List<FrameInfo> ImportFromGif(string sourceFileName, string pathTemp)
        {
            var listFrames = new List<FrameInfo>();
            using var gifImage = Image.FromFile(sourceFileName);
            int frameCount = gifImage.GetFrameCount(FrameDimension.Time);
            byte[] times = gifImage.GetPropertyItem(20736).Value;

            for (int i = 0; i < frameCount; i++)
            {
                string framePath = Path.Combine(pathTemp, $"{i} {DateTime.Now:hh-mm-ss-ffff}.png");
                // The delay is read as a 4-byte integer per frame and multiplied by 10 to give
                // milliseconds, so a stored 5 becomes 50 ms. The modulo wraps the offset when
                // there are fewer values than frames: with 3 frames and 8 bytes the offsets are 0,
                // 4 and 0.
                var duration = TimeSpan.FromMilliseconds(BitConverter.ToInt32(times, 4 * i % times.Length) * 10);
                // The active frame must be selected before copying, because the Bitmap constructor
                // copies whichever frame is active.
                gifImage.SelectActiveFrame(FrameDimension.Time, i);

                using (var bitmap = new Bitmap(gifImage))
                {
                    // The copy keeps the GIF's resolution instead of the default one.
                    bitmap.SetResolution(gifImage.HorizontalResolution, gifImage.VerticalResolution);
                    bitmap.Save(framePath);
                }

                var frame = new FrameInfo(framePath, (int)duration.TotalMilliseconds);
                listFrames.Add(frame);
            }

            return listFrames;
        }

        /// <summary>
        /// Saves an image as a PNG frame, scaled down so its longer side is at most 1024 pixels
        /// with the aspect ratio kept. 2048×1536 becomes 1024×768. A square image takes the height
        /// branch, so 2000×2000 becomes 1024×1024.
        /// </summary>
        private List<FrameInfo> ImportFromImage(string sourceFileName, string pathTemp)
        {
            string framePath = Path.Combine(pathTemp, $"0 {DateTime.Now:hh-mm-ss-ffff}.png");

            using (var bitmap = new Bitmap(sourceFileName))
            {
                int w = bitmap.Width;
                int h = bitmap.Height;
                if (bitmap.Width > 1024 || bitmap.Height > 1024)
                {
                    if (bitmap.Width > bitmap.Height)
                    {
                        w = 1024;
                        h = Convert.ToInt32(bitmap.Height * 1024f / bitmap.Width);
                    }
                    else
                    {
                        h = 1024;
                        w = Convert.ToInt32(bitmap.Width * 1024f / bitmap.Height);
                    }
                }

                // The image is redrawn into a new bitmap of the target size. The source Bitmap is
                // disposed after the using block, which releases the original file.
                using (var b = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.DrawImage(bitmap, new RectangleF(0f, 0f, w, h));
                    }

                    b.Save(framePath, ImageFormat.Png);
                }
            }
            GC.Collect();
            // Each single image gets a fixed 66 ms delay.
            return new List<FrameInfo> { new FrameInfo(framePath, 66) };
        }

        /// <summary>
        /// Discard the Project
        /// </summary>
        /// <param name="project"> Project to Discard</param>
        private void Discard(ProjectInfo project)
        {
            try
            {
                int x = 0;
                // Every frame file is deleted first. A file that cannot be deleted ends the
                // cleanup through the catches below.
                foreach (string framePath in from frame in project.Frames
                                              let framePath = frame.Path
                                              select framePath)
                {
                    File.Delete(framePath);
                    x++;
                }

                List<string> collection =
                    new DirectoryInfo(project.FullPath)
                        .EnumerateDirectories()
                        .Select(dir => dir.FullName).ToList();

                x = 0;
                foreach (string folder in collection)
                {
                    // Subfolders whose path contains "Encode " are skipped by this loop.
                    if (!folder.Contains("Encode "))
                        Directory.Delete(folder, true);

                    x++;
                }

                if (File.Exists(project.ProjectPath))
                    File.Delete(project.ProjectPath);
                Directory.Delete(project.FullPath, true);
            }
            catch (IOException ex)
            {
                LogWriter.Log(ex, "Error while trying to Discard the Project");
            }
            catch (Exception ex)
            {
                _ = _dialogCoordinator.ShowMessageAsync(this, "Discard Error",
                    "Error while trying to discard the project;" + ex.Message);

                LogWriter.Log(ex, "Error while trying to Discard the Project");
            }

            // The in-memory state is cleared even when deleting files failed.
            Frames.Clear();
            ActionStack.Clear();
            Project.Clear();
        }

        public void Zoom100()
        {
            Zoom = 100;
        }

        public void FileOpenCmd()
        {

        }

        #endregion Events

        #region Preview

        /// <summary>
        /// Nullable play state. Only true counts as playing in the guards, and both play guards are
        /// notified when it changes.
        /// </summary>
        public bool? IsPlay
        {
            get => _isPlay;
            set
            {
                if (Equals(IsPlay, value)) return;
                _isPlay = value;
                OnPropertyChanged(nameof(CanStartPlayFrame));
                OnPropertyChanged(nameof(CanStopPlayFrame));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Play requires loaded frames and no playback already running.
        /// </summary>
        public bool CanStartPlayFrame => !IsImportVis && IsPlay != true;

        public void StartPlayFrame()
        {
            // The tick handler is attached on start and detached in StopPlay. The guard disables
            // Play while playing, so the handler is never attached twice.
            _timerPreview.Tick += TimerPreview_Tick;
            _timerPreview.Start();
            IsPlay = true;
        }

        public bool CanStopPlayFrame => !IsImportVis && IsPlay == true;

        public void StopPlayFrame()
        {
            StopPlay();
        }

        public void GoToFirstFrame()
        {
            StopPlay();
            SelectedIndex = 0;
        }

        public void BackFrame()
        {
            StopPlay();
            // Steps one frame back, stopping at 0.
            if (SelectedIndex <= 1)
            {
                SelectedIndex = 0;
            }
            else
            {
                SelectedIndex -= 1;
            }

        }

        public void ForwardFrame()
        {
            StopPlay();
            // Steps one frame forward, clamped to the last item. With 10 frames, index 8 becomes 9
            // and index 7 becomes 8.
            if (SelectedIndex + 1 >= Frames.Count - 1)
            {
                SelectedIndex = Frames.Count - 1;
            }
            else
            {
                SelectedIndex += 1;
            }
        }

        public void GoToLastFrame()
        {
            StopPlay();
            SelectedIndex = Frames.Count - 1;
        }

        /// <summary>
        /// Returns at once when the timer is not running. StopPlay can therefore be called at the
        /// start of any command, and the handler is never detached twice.
        /// </summary>
        private void StopPlay()
        {

            if (!_timerPreview.Enabled) return;
            _timerPreview.Tick -= TimerPreview_Tick;
            _timerPreview.Stop();
            IsPlay = false;
        }

        private int lastDelay = 66;
        private bool? _isPlay = false;
        /// <summary>
        /// Each tick advances the selection, wrapping from the last frame to 0. The timer is then
        /// retuned to the delay of the frame now shown.
        /// </summary>
        private void TimerPreview_Tick(object sender, EventArgs e)
        {
            try
            {
                if (Project.Frames.Count - 1 <= SelectedIndex)
                {
                    SelectedIndex = 0;
                }
                else
                {
                    SelectedIndex++;
                }

                // A zero delay is replaced with 30 ms and written into the project's frame.
                if (Project.Frames[SelectedIndex].Delay == 0) Project.Frames[SelectedIndex].Delay = 30;

                // Interval is changed only when the delay differs from the previous one. lastDelay
                // remembers what the timer is set to.
                if (lastDelay != Project.Frames[SelectedIndex].Delay)
                {
                    lastDelay = Project.Frames[SelectedIndex].Delay;
                    _timerPreview.Tick -= TimerPreview_Tick;
                    _timerPreview.Interval = Project.Frames[SelectedIndex].Delay;
                    _timerPreview.Tick += TimerPreview_Tick;
                }

                GC.Collect(2);
            }
            catch
            {
                // Any failure during a tick stops playback instead of being raised again on every
                // tick, for example when Project is null.
                StopPlay();
            }
        }
        #endregion Preview

        #region Tip

        public void RemoveTipInfo(TipInfo info)
        {
            Execute.PostToUIThread(() => TipInfos.Remove(info));
        }

        /// <summary>
        /// The duplicate check reads TipInfos directly, and the add is posted to the UI thread.
        /// Adding a tip also ends the busy state, because the save checks that add tips return
        /// right after.
        /// </summary>
        public void AddTipInfo(string s, string type = "w")
        {
            if (!TipInfos.Any(o => o.Info == s))
            {
                var info = new TipInfo { Info = s };
                info.Status = type;
                Execute.PostToUIThread(() => TipInfos.Add(info));
            }
            HideLoading();
        }

        #endregion Tip

        #region 页

        /// <summary>
        /// Reads the selected frame's image to get its size, or that of frame 0 when no index is
        /// given. Without frames it returns Size.Empty.
        /// </summary>
        private Size GetProjectSize(int? selectIndex)
        {
            if (Project != null && Project.Any)
            {
                var image = new BitmapImage(new Uri(Project.Frames[selectIndex ?? 0].Path));
                return new Size(image.Width, image.Height);
            }
            return Size.Empty;
        }

        #region 文本

        public bool CanFreeTextApply => SelectedIndex != -1 && !string.IsNullOrWhiteSpace(FreeText);

        /// <summary>
        /// Stamps the text overlay onto every selected frame. Undo state is saved first, then the
        /// control is rendered at the first frame's size, and the overlay is composited on a
        /// worker. The finishing calls take Min and Max of the overlaid indexes, so at least one
        /// frame must be selected.
        /// </summary>
        public void FreeTextApply(MoveResizeControl control)
        {
            ShowLoading(true);

            ActionStack.SaveState(ActionStack.EditAction.ImageAndProperties, Project.Frames,
                Frames.Where(o => o.IsSelected)
                    .Select(o => o.FrameNumber)
                    .ToList());

            // Movement and resizing are turned off while the overlay is rendered. This is so the
            // frame and handle of MoveResizeControl do not appear in the captured image, and they
            // are turned back on right after.
            control.CanMove = false;
            control.CanResize = false;

            // The overlay is rendered at the size of frame 0 and drawn onto every selected frame,
            // so all frames are expected to share that size.
            var render = GetScaledRender(control, 1, 96.0, GetSize(Project.Frames[0].Path));

            control.CanMove = true;
            control.CanResize = true;
            _ = Task.Factory.StartNew(() =>
            {
                List<int> overlaidIndexes = OverlayFrames(render, 96.0);
                Project.Persist();
                UpdateSelected(overlaidIndexes.Min(), overlaidIndexes.Max());
                HideLoading();
                PanelClose();
            });
        }

        /// <summary>
        /// Enter closes the panel while strokes are selected outside select mode.
        /// </summary>
        public void InkCanvas_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key != Key.Enter) || sender is not InkCanvas ic) return;
            if (ic.ActiveEditingMode != InkCanvasEditingMode.Select && ic.GetSelectedStrokes().Any()) PanelClose();
        }

        #endregion 文本

        #region 画图

        public bool CanFreeDrawingApply => SelectedIndex != -1;

        /// <summary>
        /// Applies the hand drawing like FreeTextApply, but with a determinate progress bar. If
        /// saving undo state or rendering fails, the busy state and panel are cleared.
        /// </summary>
        public void FreeDrawingApply(InkCanvasExtended control)
        {
            ShowLoading();

            try
            {
                ActionStack.SaveState(ActionStack.EditAction.ImageAndProperties, Project.Frames,
                    Frames.Where(o => o.IsSelected)
                        .Select(o => o.FrameNumber)
                        .ToList());

                RenderTargetBitmap render = GetScaledRender(control, 1, 96.0, GetSize(Project.Frames[0].Path));

                // The strokes are cleared once captured, so the canvas starts empty next time. The
                // overlay still holds the drawing.
                control.Strokes.Clear();

                _ = Task.Factory.StartNew(() =>
                {
                    List<int> overlaidIndexes = OverlayFrames(render, 96.0);
                    Project.Persist();
                    UpdateSelected(overlaidIndexes.Min(), overlaidIndexes.Max());
                    HideLoading();
                    PanelClose();
                });
            }
            catch
            {
                HideLoading();
                PanelClose();
            }
        }

        #endregion 画图

        #region 水印

        public string WatermarkImage
        {
            get => _watermarkImage;
            set
            {
                if (string.Equals(_watermarkImage, value, StringComparison.Ordinal)) return;
                _watermarkImage = value;
                OnPropertyChanged(nameof(CanWaterMarkImageApply));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only the chosen path is stored here. The image is used when the watermark control is
        /// rendered in WaterMarkImageApply.
        /// </summary>
        public void SelectWatermarkImage()
        {
            var openFileDialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                Multiselect = false,
                Title = "选择水印图片",
                Filter = "Image (*.bmp, *.jpg, *.jpeg, *.png)|*.bmp;*.jpg;*.jpeg;*.png"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                WatermarkImage = openFileDialog.FileName;
            }
        }

        public bool CanWaterMarkImageApply => SelectedIndex != -1 && !string.IsNullOrWhiteSpace(WatermarkImage);

        /// <summary>
        /// Stamps the watermark control onto the selected frames the same way FreeTextApply stamps
        /// text.
        /// </summary>
        public void WaterMarkImageApply(MoveResizeControl control)
        {
            ShowLoading();

            List<int> selectedIndexes = Frames.Where(o => o.IsSelected).Select(o => o.FrameNumber).ToList();

            ActionStack.SaveState(ActionStack.EditAction.ImageAndProperties, Project.Frames,
                Frames.Where(o => o.IsSelected)
                    .Select(o => o.FrameNumber)
                    .ToList());

            control.CanMove = false;
            control.CanResize = false;

            var render = GetScaledRender(control, 1, 96.0, GetSize(Project.Frames[0].Path));

            control.CanMove = true;
            control.CanResize = true;
            _ = Task.Factory.StartNew(() =>
            {
                List<int> overlaidIndexes = OverlayFrames(render, 96.0);
                Project.Persist();
                UpdateSelected(overlaidIndexes.Min(), overlaidIndexes.Max());
                HideLoading();
                PanelClose();
            });
        }

        #endregion 水印

        #region 裁剪

        /// <summary>
        /// The handler moves from the old region to the new one, so only the current region's edits
        /// refresh the preview. CanCrop is notified by its string name.
        /// </summary>
        public SelectRegin CropRect
        {
            get => _cropRect;
            set
            {
                if (Equals(_cropRect, value)) return;
                if (_cropRect != null) _cropRect.PropertyChanged -= CropRect_PropertyChanged;
                _cropRect = value;
                if (_cropRect != null) _cropRect.PropertyChanged += CropRect_PropertyChanged;
                OnPropertyChanged("CanCrop");
                OnPropertyChanged();
            }
        }

        public ImageSource CropImage
        {
            get => _cropImage;
            set
            {
                if (Equals(_cropImage, value)) return;
                _cropImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Crops every frame, not only the selected ones, to the same box. All indexes are saved
        /// for undo first.
        /// </summary>
        public void CropApply()
        {
            ShowLoading();

            List<int> allIndexes = Project.Frames.Select(x => Project.Frames.IndexOf(x)).ToList();

            ActionStack.SaveState(ActionStack.EditAction.ImageAndProperties, Project.Frames, allIndexes);
            _ = Task.Factory.StartNew(() =>
            {
                int counter = 0;
                foreach (FrameInfo frame in Project.Frames)
                {
                    try
                    {
                        var encoder = new PngBitmapEncoder();
                        // The region's values are truncated to integers when building the pixel
                        // rectangle.
                        encoder.Frames.Add(BitmapFrame.Create(
                            ImageMethods.CropFrom(frame.Path, new Int32Rect((int)CropRect.Left, (int)CropRect.Top,
                                (int)CropRect.Width, (int)CropRect.Height))));
                        using Stream stream = File.Create(frame.Path);
                        encoder.Save(stream);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    // Progress counts every frame, including the ones that failed.
                    UpdateProgress(++counter, Project.Frames.Count);
                }

                Project.Persist();

                UpdateSelected(0, Project.Frames.Count - 1);
                HideLoading();
                PanelClose();
            });
        }

        /// <summary>
        /// A typed edge changes the region in place; the preview follows once the width or height
        /// it changes is told.
        /// </summary>
        private void CropRect_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(SelectRegin.Width) or nameof(SelectRegin.Height))
                CropChange();
        }

        /// <summary>
        /// Shows the selected frame cut to the crop box in the crop panel.
        /// </summary>
        private void CropChange()
        {
            CropImage = ImageMethods.CropFrom(Project.Frames[SelectedIndex].Path, new Int32Rect((int)CropRect.Left, (int)CropRect.Top,
                (int)CropRect.Width, (int)CropRect.Height));
        }

        #endregion 裁剪

        /// <summary>
        /// Turned off while a flip or rotation runs, so the apply command cannot start a second
        /// pass before the first finishes.
        /// </summary>
        public bool CanFlipAndRotateApply
        {
            get => _canFlipAndRotateApply;
            set
            {
                if (_canFlipAndRotateApply == value) return;
                _canFlipAndRotateApply = value;
                OnPropertyChanged();
            }
        }

        private bool _canFlipAndRotateApply = true;

        /// <summary>
        /// A 90° rotation swaps width and height, so rotations apply to every frame and all frames
        /// stay the same size. Flips apply only to selected frames. Each image is transformed and
        /// written back as PNG on a worker task.
        /// </summary>
        public void FlipAndRotateApply()
        {
            ShowLoading();

            CanFlipAndRotateApply = false;

            List<FrameItem> frameList = flipRotateType == FlipRotateType.RotateLeft90 || flipRotateType == FlipRotateType.RotateRight90
                ? Frames.ToList()
                : Frames.Where(o => o.IsSelected).ToList();

            List<int> changedIndexes = flipRotateType == FlipRotateType.RotateLeft90 || flipRotateType == FlipRotateType.RotateRight90
                ? Project.Frames.Select(x => Project.Frames.IndexOf(x)).ToList()
                : Frames.Where(o => o.IsSelected)
                    .Select(o => o.FrameNumber)
                    .ToList();

            ActionStack.SaveState(ActionStack.EditAction.ImageAndProperties, Project.Frames, changedIndexes);

            _ = Task.Factory.StartNew(() =>
            {
                int counter = 0;
                foreach (FrameItem frame in frameList)
                {
                    try
                    {
                        // Loads the frame from its path, and the result is re-encoded over the
                        // same path below.
                        BitmapSource bitmap = ImageMethods.SourceFrom(frame.Image, null);

                        Transform transform = null;

                        switch (flipRotateType)
                        {

                            case FlipRotateType.FlipVertical:
                                transform = new ScaleTransform(1, -1, 0.5, 0.5);
                                break;

                            case FlipRotateType.FlipHorizontal:
                                transform = new ScaleTransform(-1, 1, 0.5, 0.5);
                                break;

                            case FlipRotateType.RotateLeft90:
                                transform = new RotateTransform(-90, 0.5, 0.5);
                                break;

                            case FlipRotateType.RotateRight90:
                                transform = new RotateTransform(90, 0.5, 0.5);
                                break;

                            default:
                                // Any other value re-encodes the frame unchanged.
                                transform = new ScaleTransform(1, 1, 0.5, 0.5);
                                break;
                        }

                        var transformBitmap = new TransformedBitmap(bitmap, transform);

                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(transformBitmap));
                        using (Stream stream = File.Create(frame.Image))
                        {
                            encoder.Save(stream);
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    if(frameList.Count > 1)
                        UpdateProgress(++counter, Project.Frames.Count);
                }
                // Refreshes the range from the lowest to the highest changed frame number.
                UpdateSelected(frameList.Min(o => o.FrameNumber), frameList.Max(o => o.FrameNumber));

                CanFlipAndRotateApply = true;
                HideLoading();
                PanelClose();
            });
        }

        /// <summary>
        /// Maps the button's string to a transform. An unknown string leaves the previous choice in
        /// place.
        /// </summary>
        public void FlipAndRotateChange(string s)
        {
            if(s == "RotateLeft90")
                flipRotateType = FlipRotateType.RotateLeft90;
            if(s == "RotateRight90")
                flipRotateType = FlipRotateType.RotateRight90;
            if(s == "FlipVertical")
                flipRotateType = FlipRotateType.FlipVertical;
            if(s == "FlipHorizontal")
                flipRotateType = FlipRotateType.FlipHorizontal;
        }

        /// <summary>
        /// Reduce frames
        /// </summary>
        public void ReduceFramesApply()
        {
            ShowLoading(true);

            _ = Task.Factory.StartNew(() =>
            {
                int s = SelectedIndex;
                int c = 0;
                // With ReduceFactor 2 and ReduceCount 1, reduce is 3. Positions with c % 3 ≥ 2,
                // namely 2, 5, 8 and so on, are removed.
                int reduce = Config.Instance.ReduceFactor + Config.Instance.ReduceCount;
                var removedIndexes = new List<int>();
                foreach (FrameItem frame in Frames)
                {
                    if ((c % reduce) >= Config.Instance.ReduceFactor)
                    {
                        removedIndexes.Add(c);
                    }
                    c++;
                }
                // The removal is recorded for undo before frames and files are removed.
                ActionStack.SaveState(ActionStack.EditAction.Remove, Project.Frames, removedIndexes);
                Project.Frames.RemoveAll(o => removedIndexes.Contains(Project.Frames.IndexOf(o)));

                // FrameItems are still numbered by their old positions here, so they are found by
                // FrameNumber. Each file is deleted after its item is removed.
                foreach (int index in removedIndexes)
                {
                    try
                    {
                        var item = Frames.FirstOrDefault(o => o.FrameNumber == index);
                        Frames.Remove(item);
                        File.Delete(item.Image);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                Project.Persist();

                if (Frames.Count() == 0)
                {
                    IsImportVis = true;
                    // An empty result clears the selection to -1, shows the import surface and
                    // leaves the preview empty.
                    SelectedIndex = -1;
                    ImageSource = null;
                    return;
                }
                else
                {
                    if (s > Frames.Count() -1) 
                    {
                        SelectedIndex = Frames.Count() - 1;
                    }
                    SelectedIndex = s;
                    
                }

                UpdateSelected(0, Project.Frames.Count - 1);
                HideLoading();
            });
        }

        #region 延迟

        /// <summary>
        /// Sets the same delay on every selected frame. Undo records properties only, since the
        /// images are unchanged.
        /// </summary>
        public void OverrideDelayApply(int delay)
        {
            ShowLoading();

            _ = Task.Factory.StartNew(() =>
            {
                List<int> selectedIndexes = Frames.Where(o => o.IsSelected).Select(o => o.FrameNumber).ToList();

                ActionStack.SaveState(ActionStack.EditAction.Properties, Project.Frames, selectedIndexes);

                foreach (int index in selectedIndexes)
                {
                    Project.Frames[index].Delay = delay;
                }

                Project.Persist();

                // Only the changed frames are refreshed, not the whole list.
                UpdateSelected(selectedIndexes);

                HideLoading();
                PanelClose();
            });
        }

        /// <summary>
        /// Adds a signed amount to each selected frame's delay.
        /// </summary>
        public void IncreaseDecreaseDelayApply(int delay)
        {
            ShowLoading(true);

            _ = Task.Factory.StartNew(() =>
            {
                List<int> selectedIndexes = Frames.Where(o => o.IsSelected).Select(o => o.FrameNumber).ToList();

                ActionStack.SaveState(ActionStack.EditAction.Properties, Project.Frames, selectedIndexes);

                foreach (int index in selectedIndexes)
                {
                    Project.Frames[index].Delay += delay;

                    // Each result is clamped to the 10 to 50000 range. For example, 30 plus -25
                    // gives 5, which becomes 10.
                    if (Project.Frames[index].Delay < 10)
                        Project.Frames[index].Delay = 10;
                    else if (Project.Frames[index].Delay > 50000)
                        Project.Frames[index].Delay = 50000;
                }

                Project.Persist();

                UpdateSelected(selectedIndexes);
                HideLoading();
                PanelClose();
            });
        }

        #endregion 延迟

        #region 名字

        /// <summary>
        /// Set when the output file exists and overwriting is off, so the view can show that the
        /// name is taken.
        /// </summary>
        public bool OutFileExists
        {
            get => _outFileExists;
            set
            {
                if (_outFileExists == value) return;
                _outFileExists = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Enables or disables saving depending on whether folder, name and extension are all
        /// present. A folder with invalid path characters counts as empty.
        /// </summary>
        public void CheckSaveFile()
        {
            string outputFolder = GetOutputFolder();
            string fileName = GetOutputFilename();
            string extension = GetOutputExtension();

            if (outputFolder.ToCharArray().Any(x => Path.GetInvalidPathChars().Contains(x)))
                outputFolder = "";

            // The filename's date pattern is expanded before its emptiness check.
            GetOutputFilenameNoRegExp(ref fileName);

            if (string.IsNullOrWhiteSpace(outputFolder) || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(extension))
            {
                CanSaveOutFile = false;
                return;
            }
            CanSaveOutFile = true;

            // A relative output folder is turned into a path relative to the application
            // directory. The separator style follows the configured folder's.
            if (!string.IsNullOrWhiteSpace(outputFolder) && !Path.IsPathRooted(outputFolder) && !string.IsNullOrWhiteSpace(GetOutputFolder()))
            {
                Uri folder = new(GetOutputFolder());
                Uri prog = new(AppDomain.CurrentDomain.BaseDirectory);
                string relativeFolder = Uri.UnescapeDataString(prog.MakeRelativeUri(folder).ToString());
                outputFolder = !string.IsNullOrWhiteSpace(outputFolder) && GetOutputFolder().Contains(Path.DirectorySeparatorChar) ? relativeFolder : relativeFolder.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Lets the user pick the output file. The chosen folder, name and extension are stored in
        /// the settings for the current export type.
        /// </summary>
        public void SelectOutDir()
        {
            try
            {
                string outputFolder = GetOutputFolder();
                if (outputFolder.ToCharArray().Any(x => Path.GetInvalidPathChars().Contains(x)))
                    outputFolder = "";

                bool isrelative = !string.IsNullOrWhiteSpace(outputFolder) && !Path.IsPathRooted(outputFolder);
                // A configured folder that does not exist falls back to the desktop as the
                // dialog's starting folder.
                string outputDir = Directory.Exists(outputFolder) ? outputFolder : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                var saveFileDialog = new SaveFileDialog { FileName = GetOutputFilename(), InitialDirectory = isrelative ? Path.GetFullPath(outputDir) : outputDir };
                // The filter and default extension follow the export type. APNG reuses the
                // extension last chosen for it.
                switch (Config.Instance.SaveType)
                {
                    case Export.Gif:
                        saveFileDialog.Filter = "Gif animation (.gif)|*.gif";
                        saveFileDialog.DefaultExt = ".gif";
                        break;
                    case Export.Apng:
                        saveFileDialog.Filter = "Animated PNG|*.png|Animated PNG|*.apng";
                        saveFileDialog.DefaultExt = Config.Instance.LatestApngExtension ?? ".png";
                        break;
                    case Export.Video:
                        saveFileDialog.Filter = "Avi video (.avi)|*.avi";
                        saveFileDialog.DefaultExt = ".avi";
                        saveFileDialog.FilterIndex = 0;
                        break;
                    case Export.Images:
                        saveFileDialog.Filter = Config.Instance.ZipImages ? "Zip, all selected images (.zip)|*.zip" : "Png image, all selected images (.png)|*.png";
                        saveFileDialog.DefaultExt = Config.Instance.ZipImages ? ".zip" : ".png";
                        break;
                    case Export.Project:
                        saveFileDialog.Filter = "Project (.stg)|*.stg|Project as Zip (.zip)|*.zip";
                        saveFileDialog.DefaultExt = ".stg";
                        break;
                    case Export.Photoshop:
                        saveFileDialog.Filter = "PSD File (.psd)|*.psd";
                        saveFileDialog.DefaultExt = ".psd";
                        break;
                }
                if (saveFileDialog.ShowDialog() != true) return;
                SetOutputFilename(saveFileDialog.FileName);

                CanSaveOutFile = true;
            }
            catch (ArgumentException ex)
            {
                LogWriter.Log(ex, "Error while trying to choose the output path and filename.",
                    $"{GetOutputFolder()}{GetOutputFilename()}");
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool _outFileExists;

        public bool CanSaveOutFile
        {
            get => _canSaveOutFile;
            set
            {
                if (_canSaveOutFile == value) return;
                _canSaveOutFile = value;
                OnPropertyChanged();
            }
        }

        private bool _canSaveOutFile = true;

        #endregion 名字

        #endregion 页

        #region 保存

        /// <summary>
        /// For PackDay below 1, a tip dialog comes before saving. Its false result saves anyway,
        /// with the watermark flag set in DoSaveAsync. Any other non-null result opens the VIP or
        /// login flow instead. A null result does nothing.
        /// </summary>
        public async Task SaveOutFile()
        {
            Execute.PostToUIThread(() =>
                 TipInfos.Clear());
            if (UserConfig.Instance.PackDay < 1)
            {
                var viptipmodel = _ioc.Get<VIPTipViewModel>();
                viptipmodel.CloseAction = async () =>
                {
                    await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                    dialog = null;
                    if (viptipmodel.DialogResult == false)
                    {
                        await DoSaveAsync();
                    }
                    else if (viptipmodel.DialogResult != null)
                    {
                        if (UserConfig.Instance.IsLogin)
                        {
                            await OpenVip();
                        }
                        else
                        {
                            Execute.PostToUIThread(()
                                => OpenLogin(true));
                        }
                    }
                };
                dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viptipmodel);
                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
            }
            else
            {
                // Here the tips are cleared directly, whereas the start of this method posts the
                // same clear to the UI thread.
                TipInfos.Clear();
                await DoSaveAsync();
            }
        }

        /// <summary>
        /// Does nothing unless a progress operation is visible. With clipboard saving on, it clears
        /// the "file exists" flag.
        /// </summary>
        public void SaveToClipboard()
        {
            if (!ProgressVis) { return; }
            
            if (Config.Instance.SaveToClipboard)
            {
                OutFileExists = false;
            }
        }

        /// <summary>
        /// Exports the project in the configured format. Every setting is read once for the current
        /// export type, the target is checked, and the work is handed to the matching branch.
        /// </summary>
        private async Task DoSaveAsync()
        {
            try
            {

                string outputFolder = GetOutputFolder();
                string fileName = GetOutputFilename();
                string extension = GetOutputExtension();
                bool pickLocation = GetPickLocation();
                bool overwriteOnSave = GetOverwriteOnSave();
                bool projectToo = GetSaveAsProjectToo();
                bool saveToClipboard = GetSaveToClipboard();
                CopyType copyType = GetCopyType();
                bool executeCommands = GetExecuteCustomCommands();
                string postCommands = GetCustomCommands();

                GetOutputFilenameNoRegExp(ref fileName);

                ShowLoading(true);

                // These checks run only when the type picks its own location. Otherwise the folder
                // is the temp path and the name a fresh GUID.
                if (pickLocation)
                {
                    if (string.IsNullOrWhiteSpace(outputFolder))
                    {
                        AddTipInfo("您需要选择输出文件夹。", "w");
                        return;
                    }
                    if (outputFolder.ToCharArray().Any(x => Path.GetInvalidPathChars().Contains(x)))
                    {
                        AddTipInfo("输出文件夹包含一个或多个无效字符。请选择一个有效的文件夹。", "w");
                        return;
                    }
                    if (!Directory.Exists(outputFolder))
                    {
                        AddTipInfo("输出目录不存在。", "w");
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        AddTipInfo("您需要选择一个文件名。", "w");
                        return;
                    }
                    if (fileName.ToCharArray().Any(x => Path.GetInvalidFileNameChars().Contains(x)))
                    {
                        AddTipInfo("输出文件名包含一个或多个无效字符。请选择有效的文件名。", "w");
                        return;
                    }
                    // The existence check combines the folder, the expanded name and the
                    // configured extension, the same parts used for the output path below.
                    if (!overwriteOnSave && File.Exists(Path.Combine(outputFolder, fileName + GetOutputExtension())))
                    {
                        OutFileExists = true;
                        AddTipInfo("文件名已被使用。请设置“覆盖”或选择另外的文件名。", "w");
                        return;
                    }

                    // When a project copy is saved too, its file is checked as well, using the
                    // last project extension or .stg.
                    if (projectToo && !overwriteOnSave)
                    {
                        if (File.Exists(Path.Combine(outputFolder, fileName + (Config.Instance.LatestProjectExtension ?? ".stg"))))
                        {
                            AddTipInfo("文件名已被使用。请设置“覆盖”或选择另外的文件名。", "w");
                            return;
                        }
                    }
                }

                // Without a picked location, a name that already exists is replaced by a new GUID
                // from GetOutputFilename.
                if (!pickLocation && File.Exists(Path.Combine(outputFolder, fileName)))
                {
                    fileName = GetOutputFilename();
                }

                string fileNameTemp = Path.Combine(outputFolder, fileName + extension);
                // The watermark flag follows the same PackDay test that decides whether
                // SaveOutFile shows the tip dialog.
                var param = new Parameters
                {
                    Type = Config.Instance.SaveType,
                    Filename = fileNameTemp,
                    CopyToClipboard = saveToClipboard,
                    CopyType = copyType,
                    ExecuteCommands = executeCommands,
                    PostCommands = postCommands,
                    Watermark = UserConfig.Instance.PackDay < 1
                };

                switch (Config.Instance.SaveType)
                {
                    case Export.Gif:

                        param.EncoderType = Config.Instance.GifEncoder;
                        param.DetectUnchangedPixels = false;
                        param.DummyColor = Config.Instance.DetectUnchanged && Config.Instance.PaintTransparent
                            ? Config.Instance.ChromaKey
                            : null;
                        param.Quality = Config.Instance.Quality;
                        param.UseGlobalColorTable = false;
                        param.MaximumNumberColors = Config.Instance.MaximumColors;
                        // Not looped gives -1, looped forever gives 0, and any other loop uses the
                        // configured repeat count.
                        param.RepeatCount = Config.Instance.Looped ? Config.Instance.RepeatForever ? 0 : Config.Instance.RepeatCount : -1;
                        // A format string with numbered placeholders, filled in by whatever
                        // processes these parameters.
                        param.Command = "-vsync 2 -safe 0 -f concat -i \"{0}\" {1} -y \"{2}\"";
                        param.ExtraParameters = Config.Instance.ExtraParametersGif;

                        break;

                    case Export.Apng:
                        param.DetectUnchangedPixels = false;
                        param.DummyColor = Config.Instance.DetectUnchangedApng && Config.Instance.PaintTransparentApng
                            ? Colors.Transparent
                            : null;
                        param.RepeatCount = Config.Instance.LoopedApng ? Config.Instance.RepeatForeverApng ? 0 : Config.Instance.RepeatCountApng : -1;
                        param.Command = "-vsync 2 -safe 0 -f concat -i \"{0}\" {1} -plays {2} -f apng -y \"{3}\"";
                        param.ExtraParameters = Config.Instance.ExtraParametersApngFFmpeg;

                        break;

                    case Export.Video:

                        // The video size comes from the first frame, which assumes every frame has
                        // that size.
                        System.Drawing.Size video = ImageMethods.SizeOf(Project.Frames[0].Path);
                        param.VideoQuality = Config.Instance.AviQuality;
                        param.FlipVideo = Config.Instance.FlipVideo;
                        param.Command = "-vsync 2 -safe 0 -f concat -i \"{0}\" {1} -y \"{2}\"";
                        param.Height = Other.DivisibleByTwo(video.Height);
                        param.Width = Other.DivisibleByTwo(video.Width);
                        param.Framerate = Config.Instance.OutputFramerate;

                        break;

                    case Export.Photoshop:

                        System.Drawing.Size photoshop = ImageMethods.SizeOf(Project.Frames[0].Path);
                        param.Height = photoshop.Height;
                        param.Width = photoshop.Width;
                        param.Compress = false;
                        param.SaveTimeline = true;

                        break;

                    case Export.Images:

                        if (!Config.Instance.ZipImages)
                        {
                            // Because of &&, the confirmation only appears when more than one
                            // frame is selected. Any answer other than Affirmative cancels.
                            bool warning = Frames.Where(o => o.IsSelected).Count() > 1 &&
                                (await _dialogCoordinator.ShowMessageAsync(this,
                                    "您确定要导出这些帧吗？",
                                    $"此操作将直接导出 {Frames.Where(o => o.IsSelected).Count()} 帧到所选文件夹中。")) != MessageDialogResult.Affirmative;
                            if (warning)
                            {
                                AddTipInfo("该操作被取消。", "w");
                                return;
                            }
                            foreach (FrameItem frame in Frames.Where(o => o.IsSelected))
                            {
                                string destPath =
                                    Path.Combine(Config.Instance.LatestImageOutputFolder,
                                        Config.Instance.LatestImageFilename + " " + frame.FrameNumber + ".png");
                                // Without the images' overwrite setting, File.Copy throws if
                                // the destination already exists. The outer catch reports that as a
                                // save error.
                                File.Copy(frame.Image, destPath, overwriteOnSave);
                            }

                            break;
                        }
                        // The zip takes every frame, not only the selected ones. The frames are
                        // copied into an Export folder next to them, zipped, and the folder is
                        // removed.
                        string zipTemp = Path.Combine(Config.Instance.LatestImageOutputFolder, Config.Instance.LatestImageFilename + ".zip");
                        if (!overwriteOnSave && File.Exists(zipTemp))
                        {
                            OutFileExists = true;
                            AddTipInfo("文件名已被使用。请设置“覆盖”或选择另外的文件名。", "w");
                            return;
                        }
                        // This delete only runs when overwriting is allowed, since the check above
                        // already returned otherwise.
                        if (File.Exists(zipTemp))
                            File.Delete(zipTemp);
                        string tempFolder = Path.Combine(Path.GetDirectoryName(Project.Frames.First().Path), "Export");
                        if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
                        DirectoryInfo di = Directory.CreateDirectory(tempFolder);
                        foreach (FrameItem frame in Frames)
                        {
                            string destPath = Path.Combine(di.FullName,
                                Path.GetFileName(frame.Image));
                            File.Copy(frame.Image, destPath, true);
                        }

                        ZipFile.CreateFromDirectory(di.FullName, zipTemp);
                        Directory.Delete(di.FullName, true);
                        break;

                    case Export.Project:

                        SaveProject(fileNameTemp, saveToClipboard);
                        break;

                    default:

                        throw new ArgumentOutOfRangeException();
                }

                // Image and project exports finish above.
                if (Config.Instance.SaveType != Export.Images && Config.Instance.SaveType != Export.Project)
                {
                    SendToEncoder(Project.Frames, param, 1.0, projectToo, Config.Instance.SaveType == Export.Gif);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Save As");
                _ = await _dialogCoordinator.ShowMessageAsync(this, "GifMake", "Error while trying to save" + ex.Message);
            }

            // Early returns skip these lines. Each of them goes through AddTipInfo first, which
            // already ends the busy state.
            HideLoading();
            PanelClose();
            TipInfos.Clear();
        }

        #endregion 保存

        #region UserConfig

        /// <summary>
        /// Types that do not pick a location export to the system temp folder. Otherwise this is
        /// the last folder stored for the type, or "" when none is stored.
        /// </summary>
        private string GetOutputFolder()
        {
            if (!GetPickLocation()) return System.IO.Path.GetTempPath();

            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.LatestOutputFolder ?? "",
                Export.Apng => Config.Instance.LatestApngOutputFolder ?? "",
                Export.Video => Config.Instance.LatestVideoOutputFolder ?? "",
                Export.Images => Config.Instance.LatestImageOutputFolder ?? "",
                Export.Project => Config.Instance.LatestProjectOutputFolder ?? "",
                Export.Photoshop => Config.Instance.LatestPhotoshopOutputFolder ?? "",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Without a picked location, each call returns a new GUID, so two calls never return the
        /// same name.
        /// </summary>
        private string GetOutputFilename()
        {
            if (!GetPickLocation()) return System.Guid.NewGuid().ToString();

            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.LatestFilename ?? "",
                Export.Apng => Config.Instance.LatestApngFilename ?? "",
                Export.Video => Config.Instance.LatestVideoFilename ?? "",
                Export.Images => Config.Instance.LatestImageFilename ?? "",
                Export.Project => Config.Instance.LatestProjectFilename ?? "",
                Export.Photoshop => Config.Instance.LatestPhotoshopFilename ?? "",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Image and project exports always use a picked location. The other types read their own
        /// setting.
        /// </summary>
        private bool GetPickLocation()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.PickLocation,
                Export.Apng => Config.Instance.PickLocationApng,
                Export.Video => Config.Instance.PickLocationVideo,
                Export.Photoshop => Config.Instance.PickLocationPhotoshop,
                Export.Images or Export.Project => true,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Stores the folder under the current export type's setting. An unknown type throws.
        /// </summary>
        private void SetOutputFolder(string folder)
        {
            switch (Config.Instance.SaveType)
            {
                case Export.Gif:
                    Config.Instance.LatestOutputFolder = folder;
                    break;

                case Export.Apng:
                    Config.Instance.LatestApngOutputFolder = folder;
                    break;

                case Export.Video:
                    Config.Instance.LatestVideoOutputFolder = folder;
                    break;

                case Export.Images:
                    Config.Instance.LatestImageOutputFolder = folder;
                    break;

                case Export.Project:
                    Config.Instance.LatestProjectOutputFolder = folder;
                    break;

                case Export.Photoshop:
                    Config.Instance.LatestPhotoshopOutputFolder = folder;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Splits a full path into folder, bare name and extension and stores all three for the
        /// current type. "folder\anim.gif" gives "folder", "anim" and ".gif".
        /// </summary>
        private void SetOutputFilename(string fn)
        {
            string folder = Path.GetDirectoryName(fn);
            string name = Path.GetFileNameWithoutExtension(fn);
            string extension = Path.GetExtension(fn);
            switch (Config.Instance.SaveType)
            {
                case Export.Gif:
                    Config.Instance.LatestFilename = name;
                    Config.Instance.LatestOutputFolder = folder;
                    Config.Instance.LatestExtension = extension;
                    break;

                case Export.Apng:
                    Config.Instance.LatestApngFilename = name;
                    Config.Instance.LatestApngOutputFolder = folder;
                    Config.Instance.LatestApngExtension = extension;
                    break;

                case Export.Video:
                    Config.Instance.LatestVideoFilename = name;
                    Config.Instance.LatestVideoOutputFolder = folder;
                    Config.Instance.LatestVideoExtension = extension;
                    break;

                case Export.Images:
                    Config.Instance.LatestImageFilename = name;
                    Config.Instance.LatestImageOutputFolder = folder;
                    Config.Instance.LatestImageExtension = extension;
                    break;

                case Export.Project:
                    Config.Instance.LatestProjectFilename = name;
                    Config.Instance.LatestProjectOutputFolder = folder;
                    Config.Instance.LatestProjectExtension = extension;
                    break;

                case Export.Photoshop:
                    Config.Instance.LatestPhotoshopFilename = name;
                    Config.Instance.LatestPhotoshopOutputFolder = folder;
                    Config.Instance.LatestPhotoshopExtension = extension;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void SetOutputExtension(string extension)
        {
            switch (Config.Instance.SaveType)
            {
                case Export.Gif:
                    Config.Instance.LatestExtension = extension;
                    break;

                case Export.Apng:
                    Config.Instance.LatestApngExtension = extension;
                    break;

                case Export.Video:
                    Config.Instance.LatestVideoExtension = extension;
                    break;

                case Export.Images:
                    Config.Instance.LatestImageExtension = extension;
                    break;

                case Export.Project:
                    Config.Instance.LatestProjectExtension = extension;
                    break;

                case Export.Photoshop:
                    Config.Instance.LatestPhotoshopExtension = extension;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the stored extension for the type, or that type's default when none is stored.
        /// </summary>
        private string GetOutputExtension()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.LatestExtension ?? ".gif",
                Export.Apng => Config.Instance.LatestApngExtension ?? ".png",
                Export.Video => Config.Instance.LatestVideoExtension ?? ".mp4",
                Export.Images => Config.Instance.LatestImageExtension ?? ".png",
                Export.Project => Config.Instance.LatestProjectExtension ?? ".stg",
                Export.Photoshop => Config.Instance.LatestPhotoshopExtension ?? ".psd",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Replaces a pattern of date letters between question marks with the current time in that
        /// format. "clip ?yyyy-MM-dd?" becomes "clip " followed by the current date. Only the first
        /// match is formatted, and Replace then swaps every copy of that exact text.
        /// </summary>
        private string GetOutputFilenameNoRegExp(ref string name)
        {
            const string regex = @"[?]([dyhms]+[-_ ]*)+[?]";

            if (Regex.IsMatch(name, regex, RegexOptions.IgnoreCase))
            {
                Match regexValue = Regex.Match(name, regex, RegexOptions.IgnoreCase);
                string dateValue = DateTime.Now.ToString(Regex.Replace(regexValue.Value, "[?]", ""));
                name = name.Replace(regexValue.ToString(), dateValue);
            }

            return name;
        }

        /// <summary>
        /// This and the following getters map the current export type to its setting. Images and
        /// projects get fixed values where they have no setting, and an unknown type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private bool GetOverwriteOnSave()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.OverwriteOnSave,
                Export.Apng => Config.Instance.OverwriteOnSaveApng,
                Export.Video => Config.Instance.OverwriteOnSaveVideo,
                Export.Project => Config.Instance.OverwriteOnSaveProject,
                Export.Images => Config.Instance.OverwriteOnSaveImages,
                Export.Photoshop => Config.Instance.OverwriteOnSavePhotoshop,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private bool GetSaveToClipboard()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.SaveToClipboard,
                Export.Apng => Config.Instance.SaveToClipboardApng,
                Export.Video => Config.Instance.SaveToClipboardVideo,
                Export.Project => Config.Instance.SaveToClipboardProject,
                Export.Photoshop => Config.Instance.SaveToClipboardPhotoshop,
                Export.Images => false,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private bool GetSaveAsProjectToo()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.SaveAsProjectToo,
                Export.Apng => Config.Instance.SaveAsProjectTooApng,
                Export.Video => Config.Instance.SaveAsProjectTooVideo,
                Export.Photoshop => Config.Instance.SaveAsProjectTooPhotoshop,
                Export.Images or Export.Project => false,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private CopyType GetCopyType()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.LatestCopyType,
                Export.Apng => Config.Instance.LatestCopyTypeApng,
                Export.Video => Config.Instance.LatestCopyTypeVideo,
                Export.Project => Config.Instance.LatestCopyTypeProject,
                Export.Photoshop => Config.Instance.LatestCopyTypePhotoshop,
                Export.Images => CopyType.File,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private bool GetExecuteCustomCommands()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.ExecuteCustomCommands,
                Export.Apng => Config.Instance.ExecuteCustomCommandsApng,
                Export.Video => Config.Instance.ExecuteCustomCommandsVideo,
                Export.Photoshop => Config.Instance.ExecuteCustomCommandsPhotoshop,
                Export.Images or Export.Project => false,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private string GetCustomCommands()
        {
            return Config.Instance.SaveType switch
            {
                Export.Gif => Config.Instance.CustomCommands,
                Export.Apng => Config.Instance.CustomCommandsApng,
                Export.Video => Config.Instance.CustomCommandsVideo,
                Export.Photoshop => Config.Instance.CustomCommandsPhotoshop,
                Export.Images or Export.Project => "",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        #endregion UserConfig

        #region FFmpeg & GifSki Save

        /// <summary>
        /// An open encoder window receives the frames through an EncoderEvent. Otherwise a new
        /// encoder view model is given the first item and shown. Encoder errors are logged only.
        /// The project copy is still saved and its flag returned.
        /// </summary>
        private bool SendToEncoder(List<FrameInfo> listFrames, Parameters param, double scale, bool projectToo, bool usePadding = false)
        {
            ShowLoading(true);

            try
            {
                if (Application.Current.Windows.OfType<EncoderView>().Any() )
                {
                    _events.Publish(new EncoderEvent() { Frames = Other.CopyToEncode(listFrames, usePadding), Param = param });
                }
                else
                {
                    EncoderViewModel encoder = _ioc.Get<EncoderViewModel>();
                    encoder.InternalAddItem(Other.CopyToEncode(listFrames, usePadding), param);
                    _windowManager.ShowWindow(encoder);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Preparing to save the recording");
            }
            if (projectToo)
                SaveProject(Path.Combine(GetOutputFolder(), GetOutputFilename() + (Config.Instance.LatestProjectExtension ?? ".stg")));

            HideLoading();

            GC.Collect();
            return projectToo;
        }

        /// <summary>
        /// Packs the project into a zip at fileName. The project's JSON file and copies of all
        /// frame images go into a fresh Export folder inside the project folder, which is zipped
        /// and then deleted. Any failure is logged and not raised again.
        /// </summary>
        private void SaveProject(string fileName, bool copyToClipboard = false)
        {
            try
            {
                Project.Persist();

                // An existing target is deleted first, because the zip creation below fails if the
                // file already exists.
                if (File.Exists(fileName))
                    File.Delete(fileName);
                var exportFolder = Path.Combine(Project.FullPath, "Export");
                // Leftovers from an earlier export are removed, so the archive holds only this
                // project.
                if (Directory.Exists(exportFolder)) Directory.Delete(exportFolder, true);
                DirectoryInfo di = Directory.CreateDirectory(exportFolder);

                File.Copy(Project.ProjectPath, Path.Combine(exportFolder, "Project.json"));


                int counter = 0;
                foreach (FrameInfo item in Project.Frames)
                {
                    File.Copy(item.Path, System.IO.Path.Combine(di.FullName, System.IO.Path.GetFileName(item.Path)), true);
                    counter++;
                    UpdateProgress(counter, Project.Frames.Count);
                }

                ZipFile.CreateFromDirectory(di.FullName, fileName);
                Directory.Delete(di.FullName, true);



                // The clipboard is only reachable from the UI thread.
                if (copyToClipboard) Execute.OnUIThread(() =>
                {
                    try
                    {

                        var dataObject = new DataObject();

                        // The project copy type decides the clipboard contents: the file itself
                        // with its path as text, the containing folder's path, or the file path as
                        // text.
                        switch (Config.Instance.LatestCopyTypeProject)
                        {
                            case CopyType.File:
                                dataObject.SetText(fileName, TextDataFormat.Text);
                                dataObject.SetFileDropList(new StringCollection { fileName });
                                break;

                            case CopyType.FolderPath:
                                dataObject.SetText(Path.GetDirectoryName(fileName) ?? fileName, TextDataFormat.Text);
                                break;

                            default:
                                dataObject.SetText(fileName, TextDataFormat.Text);
                                break;
                        }

                        // Passing true keeps the data on the clipboard after the application
                        // exits.
                        System.Windows.Clipboard.SetDataObject(dataObject, true);

                    }
                    catch (Exception ex)
                    {
                        LogWriter.Log(ex, "It was not possible to copy the project.");
                    }
                });
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Exporting Recording as a Project");
            }
        }

        #endregion FFmpeg & GifSki Save

        #region Login
        /// <summary>
        /// Shows the login dialog in the shared dialog slot. With govip set, a successful login
        /// continues to OpenVip.
        /// </summary>
        public void OpenLogin(bool govip = false)
        {
            var viewModel = _ioc.Get<LoginViewModel>();
            viewModel.Close = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
                if (UserConfig.Instance.IsLogin && govip)
                {
                    Execute.PostToUIThread(async () => await OpenVip());
                }
                System.GC.Collect();
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }

        /// <summary>
        /// The URL is built before the local user config is deleted, because it needs the user id
        /// and key from it.
        /// </summary>
        public async Task Logout()
        {
            string url = UrlHelp.BaseUrl + $"?class=WeChat&type=Logout&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id=" + UserConfig.Instance.Uid + "&open_key=" + UserConfig.Instance.OpenKey;
            UserConfig.Delete();
            await UrlHelp.GetAsync(url);
        }

        /// <summary>
        /// Without a login, the login dialog opens first and then comes back here. PackDay above
        /// 4000 shows a different dialog from the regular VIP one.
        /// </summary>
        public async Task OpenVip()
        {
            if(!UserConfig.Instance.IsLogin)
            {
                OpenLogin(true);
                return;
            }
            if(UserConfig.Instance.PackDay > 4000)
            {
                var ndVipViewModel = _ioc.Get<NDVipViewModel>();
                ndVipViewModel.CloseAction = async () =>
                {
                    await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                };
                dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
                dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(ndVipViewModel);
                await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
                return;
            }

            var vipViewModel = _ioc.Get<VIPViewModel>();
            vipViewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
                System.GC.Collect();
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(vipViewModel);
            await _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }

        #endregion Login

        #region AboutUs
        public void OpenAboutUs()
        {
            var viewModel = _ioc.Get<AboutViewModel>();
            viewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }
        #endregion

        #region Function
        /// <summary>
        /// Opens the URL through the shell, which uses the default handler for it.
        /// </summary>
        public void NavigateUri(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        #endregion

        #region Feedback
        public void OpenFeedback()
        {
            StopPlay();
            var viewModel = _ioc.Get<FeedbackViewModel>();
            viewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }
        #endregion

        #region Contact
        public void OpenContact()
        {
            StopPlay();
            var viewModel = _ioc.Get<ContactViewModel>();
            viewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }
        #endregion

        /// <summary>
        /// A manual check passes true, so a dialog appears even when no update is reported.
        /// </summary>
        public async Task UpdateCmd()
        {
            await CheckUpdate(true);
        }

        #region Options
        public void OptionsCmd()
        {
            StopPlay();
            var viewModel = _ioc.Get<HotkeyViewModel>();
            viewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;
            };
            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(viewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }

        #endregion

        /// <summary>
        /// Opens the history dialog with the current project. When it returns true, the chosen
        /// project replaces the current one and its frames are reloaded.
        /// </summary>
        public void HistoryCmd()
        {
            StopPlay();
            var historyViewModel = _ioc.Get<HistoryViewModel>();
            historyViewModel.CloseAction = async () =>
            {
                await _dialogCoordinator.HideMetroDialogAsync(this, dialog);
                dialog = null;

                if (historyViewModel.DialogResult == true)
                {
                    // OnUIThread waits while the busy state is shown and Frames cleared, so the
                    // loader below starts from an empty list.
                    Execute.OnUIThread(() =>
                    {
                        ShowLoading(true);
                        IsImportVis = false;
                        Frames.Clear();
                    });

                    // LongRunning asks for a separate thread. The lambda is async, so the outer
                    // task finishes at its first await, and Unwrap gives the task for the whole
                    // load.
                    var task = Task.Factory.StartNew(async () =>
                    {
                        Project = historyViewModel.Project;
                        ActionStack.Clear();
                        ActionStack.Project = Project;

                        for (int i = 0; i < Project.Frames.Count; i++)
                        {
                            var frame = new FrameItem
                            {
                                Delay = Project.Frames[i].Delay,
                                FrameNumber = i,
                                Image = Project.Frames[i].Path
                            };

                            // Each add is awaited before the next frame is created, so frames are
                            // added one at a time in order.
                            await Application.Current.Dispatcher.BeginInvoke(new Action(() => Frames.Add(frame)), DispatcherPriority.Normal);
                        }

                        await Execute.OnUIThreadAsync(() =>
                        {
                            HideLoading();
                            SelectedIndex = 0;
                        });
                    }, TaskCreationOptions.LongRunning);

                    // If loading fails, the continuation on the unwrapped load still hides the
                    // loading indicator and resets the selection.
                    await task.Unwrap().ContinueWith(async t =>
                    {
                        // Only a faulted load needs this cleanup. A successful load already hid
                        // the busy state and selected frame 0.
                        if (!t.IsFaulted)
                            return;

                        await Execute.OnUIThreadAsync(() =>
                        {
                            HideLoading();
                            SelectedIndex = 0;
                        });
                    });

                    task.Wait();
                }

                GC.Collect();
            };

            dialog = new CustomDialog() { DialogContentMargin = new GridLength(0), Background = Brushes.Transparent };
            // The history view model gets the dialog coordinator and the current project before
            // its view is created.
            historyViewModel.DialogCoordinator = _dialogCoordinator;
            historyViewModel.Project = Project;
            dialog.Content = _ioc.Get<IViewManager>().CreateAndBindViewForModelIfNecessary(historyViewModel);
            _ = _dialogCoordinator.ShowMetroDialogAsync(this, dialog);
        }
        


        #region Loading

        /// <summary>
        /// Indeterminate mode shows the spinning busy state. The other mode shows the progress bar
        /// starting at 0, which UpdateProgress then fills.
        /// </summary>
        private void ShowLoading(bool indeterminate = false)
        {
            if (indeterminate)
            {
                IsIndeterminate = true;
            }
            else
            {
                ProgressVis = true;
                ProgressValue = 0;
            }

            Cursor = Cursors.AppStarting;
        }

        private void HideLoading()
        {
            ProgressVis = false;
            IsIndeterminate = false;
            Cursor = Cursors.Arrow;
            // An edit behind the load may have saved undo state.
            NotifyOfPropertyChange(() => CanRevokeCmd);
        }

        /// <summary>
        /// Shows the bar if hidden and converts value/total into a percentage. For example, 3 of 12
        /// gives 25, and 1 of 3 gives 33 after rounding.
        /// </summary>
        private void UpdateProgress(int value, int? total)
        {
            if (!ProgressVis)
                ProgressVis = true;
            // This check is only true when total is null and then dereferences it, so a null total
            // throws here.
            if (total == null && total.Value < 1)
            {
                ProgressValue = value;
                return;
            }

            ProgressValue = Convert.ToInt32((Convert.ToDouble(value) / total.Value) * 100);
        }

        #endregion Loading

        #region FrameManagement

        /// <summary>
        /// Refreshes items min..max from Project.Frames. The item and frame are taken now, but the
        /// updates are posted, so they apply after any earlier queued UI work. Frames must hold at
        /// least max+1 items.
        /// </summary>
        private void UpdateSelected(int min, int max)
        {
            if (SelectedIndex >= Frames.Count) SelectedIndex = Frames.Count - 1;
            Execute.PostToUIThread(() =>
            {
                // Clearing first makes an unchanged path count as a change, so an image rewritten
                // in place is reloaded.
                ImageSource = "";
                if (SelectedIndex >= 0) ImageSource = GetBitmapImage(Frames[SelectedIndex].Image);
            });
            for (int i = min; i <= max; i++)
            {
                // A copy per iteration, so each posted lambda compares against its own index.
                int index = i;
                FrameItem curr = Frames[i];
                FrameInfo item = Project.Frames[i];
                Execute.PostToUIThread(() =>
                {
                    curr.Image = "";
                    curr.Image = item.Path;
                    curr.Delay = item.Delay;
                    if (curr.FrameNumber != index) curr.FrameNumber = index;
                });
            }
        }

        /// <summary>
        /// Refreshes only the listed indexes. The selection is clamped inside the posted work, so
        /// it sees the list as it is when the post runs.
        /// </summary>
        private void UpdateSelected(List<int> indexes)
        {
            Execute.PostToUIThread(() =>
            {
                ImageSource = "";
                if (SelectedIndex >= Frames.Count) SelectedIndex = Frames.Count - 1;
                if (SelectedIndex >= 0) ImageSource = GetBitmapImage(Frames[SelectedIndex].Image);
            });
            foreach (int l in indexes)
            {
                int index = l;
                FrameItem curr = Frames[l];
                FrameInfo item = Project.Frames[l];
                Execute.PostToUIThread(() =>
                {
                    curr.Image = "";
                    curr.Image = item.Path;
                    curr.Delay = item.Delay;
                    if (curr.FrameNumber != index) curr.FrameNumber = index;
                });

            }
        }

        /// <summary>
        /// Returns the path unchanged. The binding on the view loads the file.
        /// </summary>
        public string GetBitmapImage(string imagePath)
        {
            return imagePath;
        }

        /// <summary>
        /// Draws each frame with the overlay on top, anchored at the top-left at the overlay's own
        /// size. The result is rendered at the frame's pixel size and the given DPI, then written
        /// back as PNG over the frame's file. With forAll, temporary items cover every frame.
        /// </summary>
        private List<int> OverlayFrames(RenderTargetBitmap render, double dpi, bool forAll = false)
        {
            List<FrameItem> list = !forAll ? Frames.Where(o => o.IsSelected).ToList() : Project.Frames.Select(o => new FrameItem { Image = o.Path, FrameNumber = Project.Frames.IndexOf(o), Delay = o.Delay }).ToList();
            List<int> changedIndexes = forAll ? Project.Frames.Select(x => Project.Frames.IndexOf(x)).ToList() : Frames.Where(o => o.IsSelected)
                .Select(o => o.FrameNumber)
                .ToList();
            int counter = 0;
            int total = list.Count;
            foreach (FrameItem frame in list)
            {
                BitmapSource bitmap = ImageMethods.SourceFrom(frame.Image, null);

                var drawingVisual = new DrawingVisual();

                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawImage(bitmap,
                        new Rect(0, 0, bitmap.Width, bitmap.Height));
                    drawingContext.DrawImage(render,
                        new Rect(0, 0, render.Width, render.Height));
                }

                // The target has the frame's pixel dimensions, so the saved frame keeps its size
                // whatever the overlay's size.
                var png = new RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight,
                    dpi, dpi, PixelFormats.Pbgra32);

                png.Render(drawingVisual);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(png));
                using (Stream stream = File.Create(frame.Image))
                {
                    encoder.Save(stream);
                }

                UpdateProgress(++counter, total);
            }

            return changedIndexes;
        }

        #endregion FrameManagement

        #region Utilities

        /// <summary>
        /// Decodes the image from a read-only stream and returns its size in device-independent
        /// units. An unreadable file returns Size.Empty.
        /// </summary>
        private Size GetSize(string file)
        {
            try
            {
                using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = fileStream;
                image.EndInit();

                // Freeze makes the image read-only. Only its size is read before the stream is
                // closed.
                image.Freeze();

                return new Size(image.Width, image.Height);
            }
            catch
            {
                return Size.Empty;
            }
        }

        /// <summary>
        /// Renders the control into a bitmap of the given size. The area drawn is the control's
        /// visual bounds, or its actual size when those are empty, limited to size divided by the
        /// factor Other.Scale returns for the source and kept at non-negative coordinates. The
        /// frozen copy can be read from the background tasks that composite it onto frames.
        /// </summary>
        private RenderTargetBitmap GetScaledRender(UIElement source, double scale, double dpi, Size size)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(source);
            if (bounds.IsEmpty && source is FrameworkElement element)
                bounds = new Rect(new Point(0, 0),
                                  new Point(element.ActualWidth * scale, element.ActualHeight * scale));

            var png = new RenderTargetBitmap((int)System.Math.Round(size.Width),
                                            (int)System.Math.Round(size.Height),
                                            dpi, dpi, PixelFormats.Pbgra32);

            var dv = new DrawingVisual();

            using (DrawingContext ctx = dv.RenderOpen())
            {
                // Fill stretches the brush's content to the rectangle it is drawn into, so the
                // clipped bounds decide which part of the control appears.
                var brush = new VisualBrush(source) { AutoLayoutContent = false, Stretch = Stretch.Fill };
                double s = Other.Scale(source);
                if (bounds.Width > size.Width / s) bounds.Width = size.Width / s;
                if (bounds.Height > size.Height / s) bounds.Height = size.Height / s;
                if (bounds.X < 0) bounds.X = 0;
                if (bounds.Y < 0) bounds.Y = 0;
                var point = new Point(bounds.X * scale, (bounds.Y) * scale);
                var scaledSize = new Size(bounds.Width * scale, (bounds.Height) * scale);
                ctx.DrawRectangle(brush, null, new Rect(point, scaledSize));

            }

            png.Render(dv);
            return (RenderTargetBitmap)png.GetAsFrozen();
        }
        #endregion Utilities

        #region property
        /// <summary>
        /// Replaced by each import or insert, whose token is passed into the import work.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// One slot shared by the login, VIP, tip, about, feedback, contact, options and history
        /// dialogs. Each close action hides whatever dialog is stored here.
        /// </summary>
        private CustomDialog dialog;
        private WindowState _savedWindowState;
        private FlipRotateType flipRotateType;
        private string _watermarkImage;
        private SelectRegin _cropRect;
        private ImageSource _cropImage;
        /// <summary>
        /// Zoom saved by ChangePanel; 0 means nothing to restore.
        /// </summary>
        private double lastZoom;
        #endregion
    }
}
