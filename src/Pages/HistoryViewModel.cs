/*
 * Lists the saved recording projects found in the temporary recording folder and lets the user
 * open, reveal or delete them. When the view first loads, a background task reads each subfolder's
 * Project.json into a ProjectInfo. It skips projects that have no frame file on disk and builds
 * History entries sorted newest first, then clears Loading on the UI thread. Project serves as the
 * current project on entry and as the chosen project on exit: Open sets DialogResult and Project,
 * then calls CloseAction so the caller can read them. Delete removes an entry and deletes its
 * folder in the background. Delete always calls DialogCoordinator, and Open does so when a project
 * is loaded, so it must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GifMake.ImageUtil;
using GifMake.Model;
using GifMake.Util;
using MahApps.Metro.Controls.Dialogs;
using Stylet;
using System.IO;
using System.Text.Json;

namespace GifMake.Pages
{
    public class HistoryViewModel : Screen
    {
        private BindableCollection<History> historys;
        private System.Action closeAction;
        /// <summary>
        /// Starts true so the view shows its loading state until the background scan ends.
        /// </summary>
        private bool loading = true;
        private ProjectInfo project;
        private bool? dialogResult;
        private IDialogCoordinator dialogCoordinator;

        public BindableCollection<History> Historys
        {
            get => historys;
            set
            {
                if (object.Equals(this.Historys, value))
                {
                    return;
                }

                historys = value;
                this.OnPropertyChanged(nameof(this.Historys));
            }
        }

        /// <summary>
        /// Gets or sets the close action.
        /// </summary>
        /// <value>
        /// The close action.
        /// </value>
        public System.Action CloseAction
        {
            get => closeAction;
            set
            {
                if (object.Equals(closeAction, value))
                {
                    return;
                }

                closeAction = value;
                this.OnPropertyChanged(nameof(this.CloseAction));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the history is loading.
        /// </summary>
        /// <value>
        ///   <c>true</c> if loading; otherwise, <c>false</c>.
        /// </value>
        public bool Loading
        {
            get => loading;
            set
            {
                if (loading == value)
                {
                    return;
                }

                loading = value;
                this.OnPropertyChanged(nameof(this.Loading));
            }
        }

        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectInfo Project
        {
            get => project;
            set
            {
                if (object.Equals(project, value))
                {
                    return;
                }

                project = value;
                this.OnPropertyChanged(nameof(this.Project));
            }
        }

        /// <summary>
        /// Gets or sets the dialog result.
        /// </summary>
        /// <value>
        /// The dialog result.
        /// </value>
        public bool? DialogResult
        {
            get => this.dialogResult;
            set
            {
                if (DialogResult == value)
                {
                    return;
                }

                this.dialogResult = value;
                this.OnPropertyChanged(nameof(this.DialogResult));
            }
        }

        /// <summary>
        /// Gets or sets the dialog coordinator.
        /// </summary>
        /// <value>
        /// The dialog coordinator.
        /// </value>
        public IDialogCoordinator DialogCoordinator
        {
            get => dialogCoordinator;
            set
            {
                if (object.Equals(dialogCoordinator, value))
                {
                    return;
                }

                dialogCoordinator = value;
                this.OnPropertyChanged(nameof(this.DialogCoordinator));
            }
        }

        /// <summary>
        /// The collection exists from construction on, so bindings and the scan never see a null
        /// Historys.
        /// </summary>
        public HistoryViewModel()
        {
            Historys = new BindableCollection<History>();
        }

        public void Close()
        {
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Makes the scan run once per instance, even if the view loads again.
        /// </summary>
        private bool loadedOnce = false;

        protected override void OnViewLoaded()
        {
            if (loadedOnce)
            {
                return;
            }

            loadedOnce = true;
            base.OnViewLoaded();
            // The scan runs off the UI thread; only the final Loading update is marshalled back.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this.Historys.Clear();
                    // Every subfolder of this path is one candidate project.
                    string tempDir = Path.Combine(Config.Instance.TemporaryFolderResolved, "GifMake", "Recording");

                    // With no recording folder the list stays empty, and the finally block still
                    // clears Loading.
                    if (!Directory.Exists(tempDir))
                    {
                        return;
                    }

                    var dataList = new List<History>();

                    var dirs = Directory.GetDirectories(tempDir).Select(x => new DirectoryInfo(x)).ToList();

                    foreach (var di in dirs)
                    {
                        // Folders without Project.json are ignored.
                        var projectFile = Path.Combine(di.FullName, "Project.json");
                        if (File.Exists(projectFile))
                        {
                            try
                            {
                                string jsonString = File.ReadAllText(projectFile);
                                var info = JsonSerializer.Deserialize<ProjectInfo>(jsonString);

                                // A file that deserializes to null is skipped.
                                if (info == null)
                                {
                                    continue;
                                }

                                // A project is listed only if it has at least one frame and at
                                // least one frame file still exists.
                                if (info.Frames.Count == 0 || !info.Frames.Any(x => File.Exists(x.Path)))
                                {
                                    continue;
                                }

                                // Total bytes of all files under the project folder, subfolders
                                // included.
                                var size = GetDirectoryLength(di.FullName);

                                var firstFrame = info.Frames[0];

                                // The first frame gives the listed width, height and thumbnail. If
                                // reading its size throws, the empty catch below drops only this
                                // project.
                                var imageSize = ImageMethods.SizeOf(firstFrame.Path);

                                // Name is RelativePath without its trailing separator, for example
                                // "Rec1\" becomes "Rec1". CanDelete is false for the entry whose
                                // RelativePath matches the current Project, so the open project
                                // cannot be deleted from here.
                                var history = new History
                                {
                                    Name = info.RelativePath.TrimEnd(Path.DirectorySeparatorChar),
                                    FullName = info.FullPath,
                                    Image = firstFrame.Path,
                                    CreationDate = info.CreationDate,
                                    Size = size,
                                    Width = imageSize.Width,
                                    Height = imageSize.Height,
                                    Project = info,
                                    CanDelete = Project?.RelativePath != info.RelativePath,
                                };

                                dataList.Add(history);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Newest first: an entry created on the 5th comes before one created on the
                    // 3rd.
                    if (dataList.Count > 0)
                    {
                        Historys.AddRange(dataList.OrderByDescending(o => o.CreationDate).ToList());
                    }
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    // Runs however the try exits, so Loading ends up false even after an error or
                    // an early return.
                    Execute.OnUIThread(() =>
                    {
                        Loading = false;
                        this.NotifyOfPropertyChange(nameof(this.Loading));
                    });
                }
            });
        }

        /// <summary>
        /// Opens a listed project, first asking for confirmation when a project with content is
        /// already loaded; declining leaves everything unchanged.
        /// </summary>
        public async Task Open(History h)
        {
            if (Project != null && Project.Any)
            {
                if (await DialogCoordinator.ShowMessageAsync(this, "打开提示：", "您确定要替换当前项目吗？", MessageDialogStyle.AffirmativeAndNegative) != MessageDialogResult.Affirmative)
                {
                    GC.Collect();
                    return;
                }
            }

            // DialogResult is true only when the chosen project differs from the current one. With
            // current "A" and chosen "A" it is false; with chosen "B", or no current project, it
            // is true.
            DialogResult = !(Project?.RelativePath == h.Project.RelativePath);

            // Set before CloseAction so the caller sees the chosen project once the dialog closes.
            Project = h.Project;
            CloseAction?.Invoke();
        }

        public void OpenDir(History h)
        {
            // Starts Explorer with the project folder selected; the quotes keep paths that contain
            // spaces as a single argument.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + h.Project.FullPath + "\"");
        }

        /// <summary>
        /// Deletes a listed project after confirmation. The entry leaves the list first, and the
        /// folder is removed in the background.
        /// </summary>
        public async Task Delete(History h)
        {
            if (await DialogCoordinator.ShowMessageAsync(this, "删除提示：", "您确定要删除？", MessageDialogStyle.AffirmativeAndNegative) != MessageDialogResult.Affirmative)
            {
                GC.Collect();
                return;
            }

            // Removed from the list right away, so the view updates before the disk work finishes.
            Historys.Remove(h);

            await Task.Factory.StartNew(() =>
            {
                // The project's ReleaseMutex runs before its folder is deleted, and both run on
                // the background task.
                h.Project.ReleaseMutex();
                var dir = new DirectoryInfo(h.Project.FullPath);
                if (dir.Exists)
                {
                    try
                    {
                        // Recursive delete. If it throws, the folder stays on disk even though its
                        // entry is already gone from Historys.
                        dir.Delete(true);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            });

            GC.Collect();
        }

        /// <summary>
        /// Sums file lengths recursively. For example, a folder holding files of 10 and 20 bytes
        /// plus a subfolder with a 5-byte file gives 35. A path that is not a directory is measured
        /// as a single file.
        /// </summary>
        private static long GetDirectoryLength(string dirPath)
        {
            long len = 0;

            // FileInfo.Length throws when the file does not exist either, so the caller must pass
            // an existing path.
            if (!Directory.Exists(dirPath))
            {
                len = FileSize(dirPath);
            }
            else
            {
                DirectoryInfo di = new DirectoryInfo(dirPath);

                foreach (FileInfo fileInfo in di.GetFiles())
                {
                    len += fileInfo.Length;
                }

                // Each subfolder is summed by the same method, so nesting of any depth is counted.
                DirectoryInfo[] dis = di.GetDirectories();
                if (dis.Length > 0)
                {
                    for (int i = 0; i < dis.Length; i++)
                    {
                        len += GetDirectoryLength(dis[i].FullName);
                    }
                }
            }

            return len;
        }

        private static long FileSize(string filePath)
        {
            return new FileInfo(filePath).Length;
        }
    }
}
