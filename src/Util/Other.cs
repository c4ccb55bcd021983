using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GifMake.Model;

namespace GifMake.Util
{
    public static class Other
    {
        /// <summary>
        /// Copies the list and each frame in it, so edits to the copy leave the original alone.
        /// </summary>
        public static List<FrameInfo> CopyList(List<FrameInfo> target)
        {
            return target.Select(f => new FrameInfo(f.Path, f.Delay, f.CursorX, f.CursorY, f.WasClicked, f.KeyList, f.Index)
            {
                Name = f.Name,
                Rect = f.Rect,
                ColorKey = f.ColorKey
            }).ToList();
        }

        /// <summary>
        /// Copies the frames' images into a new "Encode ..." folder beside the first frame, named
        /// by position (zero-padded to the same width when usePadding), so the encoder works on
        /// files that later edits do not touch.
        /// </summary>
        public static List<FrameInfo> CopyToEncode(List<FrameInfo> listFrames, bool usePadding = false)
        {
            string folder = Path.Combine(Path.GetDirectoryName(listFrames[0].Path), "Encode " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff"));
            Directory.CreateDirectory(folder);
            string format = usePadding ? new string('0', listFrames.Count.ToString().Length) : "0";

            List<FrameInfo> list = CopyList(listFrames);
            for (int i = 0; i < list.Count; i++)
            {
                string path = Path.Combine(folder, i.ToString(format) + Path.GetExtension(list[i].Path));
                File.Copy(list[i].Path, path, true);
                list[i].Path = path;
            }

            return list;
        }

        /// <summary>
        /// Rounds an odd size up to the next even one, e.g. 301 gives 302.
        /// </summary>
        public static int DivisibleByTwo(int value)
        {
            return value % 2 == 0 ? value : value + 1;
        }

        /// <summary>
        /// Device pixels per unit of the screen showing the visual (1.25 at 120 DPI), 1 when it is not shown.
        /// </summary>
        public static double Scale(Visual visual)
        {
            return PresentationSource.FromVisual(visual)?.CompositionTarget?.TransformToDevice.M11 ?? 1d;
        }
    }
}
