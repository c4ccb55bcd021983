using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using GifMake.Util;

namespace GifMake.Model
{
    /// <summary>
    /// A recording or editing project: its frames, kept as Project.json in a folder of its own
    /// under the temporary folder's GifMake\Recording, which the history list scans.
    /// </summary>
    public class ProjectInfo
    {
        private Mutex _mutex;

        public List<FrameInfo> Frames { get; set; } = new List<FrameInfo>();

        public DateTime CreationDate { get; set; }

        public ProjectByType CreatedBy { get; set; }

        public bool IsNew { get; set; } = true;

        /// <summary>
        /// The project folder's name, ending with a separator, e.g. "2024-05-01 10-20-30\".
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Rebuilt from the current temporary folder, so it is not stored.
        /// </summary>
        [JsonIgnore]
        public string FullPath => Path.Combine(Config.Instance.TemporaryFolderResolved, "GifMake", "Recording", RelativePath);

        [JsonIgnore]
        public string ProjectPath => Path.Combine(FullPath, "Project.json");

        [JsonIgnore]
        public bool Any => Frames != null && Frames.Count > 0;

        /// <summary>
        /// Names the folder after the current second, creates it and marks the project as in use.
        /// </summary>
        public ProjectInfo CreateProjectFolder(ProjectByType createdBy)
        {
            CreationDate = DateTime.Now;
            CreatedBy = createdBy;
            RelativePath = CreationDate.ToString("yyyy-MM-dd HH-mm-ss") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(FullPath);
            CreateMutex();
            return this;
        }

        /// <summary>
        /// Writes Project.json; a failure is logged, not thrown, since most callers run in the
        /// background.
        /// </summary>
        public void Persist()
        {
            try
            {
                File.WriteAllText(ProjectPath, JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                LogWriter.Log(ex, "Persisting the project");
            }
        }

        public void Clear()
        {
            Frames.Clear();
            ReleaseMutex();
        }

        /// <summary>
        /// Holds a named mutex (GifMake_ plus the folder name) while the project is open. It is not
        /// owned, so any thread may release it.
        /// </summary>
        public void CreateMutex()
        {
            _mutex ??= new Mutex(false, "GifMake_" + RelativePath.TrimEnd(Path.DirectorySeparatorChar));
        }

        public void ReleaseMutex()
        {
            _mutex?.Dispose();
            _mutex = null;
        }
    }
}
