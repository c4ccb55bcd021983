using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GifMake.Model;

namespace GifMake.Util
{
    /// <summary>
    /// Undo history of frame edits. Each state keeps copies of the frames it touches, and for
    /// Remove and ImageAndProperties also copies of their image files, in a folder under the
    /// project's ActionStack folder; Undo puts both back.
    /// </summary>
    public static class ActionStack
    {
        public enum EditAction
        {
            Remove,
            Add,
            ImageAndProperties,
            Properties
        }

        private class State
        {
            public EditAction Cause;
            public List<int> Indexes;
            public List<FrameInfo> Frames;
            public string Folder;
            public int Index;
            public int Count;
        }

        private static readonly Stack<State> _undoStack = new Stack<State>();

        public static ProjectInfo Project { get; set; }

        /// <summary>
        /// Saves the frames at the given indexes (of frames as it is before the edit).
        /// </summary>
        public static void SaveState(EditAction action, List<FrameInfo> frames, List<int> indexes)
        {
            var state = new State { Cause = action, Indexes = indexes.OrderBy(i => i).ToList() };
            state.Frames = Other.CopyList(state.Indexes.Select(i => frames[i]).ToList());

            if (action != EditAction.Properties)
            {
                state.Folder = Path.Combine(Project.FullPath, "ActionStack", DateTime.Now.Ticks.ToString());
                Directory.CreateDirectory(state.Folder);

                for (int k = 0; k < state.Frames.Count; k++)
                {
                    File.Copy(state.Frames[k].Path, Path.Combine(state.Folder, k.ToString()), true);
                }
            }

            _undoStack.Push(state);
        }

        /// <summary>
        /// Saves an insertion of count frames starting at index.
        /// </summary>
        public static void SaveState(EditAction action, int index, int count)
        {
            _undoStack.Push(new State { Cause = action, Index = index, Count = count });
        }

        public static bool CanUndo()
        {
            return _undoStack.Count > 0;
        }

        /// <summary>
        /// Reverts the latest state on the given list and returns it.
        /// </summary>
        public static List<FrameInfo> Undo(List<FrameInfo> current)
        {
            State state = _undoStack.Pop();

            for (int k = 0; state.Folder != null && k < state.Frames.Count; k++)
            {
                File.Copy(Path.Combine(state.Folder, k.ToString()), state.Frames[k].Path, true);
            }

            switch (state.Cause)
            {
                case EditAction.Add:
                    current.RemoveRange(state.Index, state.Count);
                    break;
                case EditAction.Remove:
                    for (int k = 0; k < state.Indexes.Count; k++)
                        current.Insert(state.Indexes[k], state.Frames[k]);
                    break;
                default:
                    for (int k = 0; k < state.Indexes.Count; k++)
                        current[state.Indexes[k]] = state.Frames[k];
                    break;
            }

            DeleteFolder(state);
            return current;
        }

        public static void Clear()
        {
            while (_undoStack.Count > 0)
            {
                DeleteFolder(_undoStack.Pop());
            }
        }

        private static void DeleteFolder(State state)
        {
            if (state.Folder != null && Directory.Exists(state.Folder))
                Directory.Delete(state.Folder, true);
        }
    }
}
