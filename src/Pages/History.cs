/*
 * One saved recording as listed in the history view: its display data, byte size, first-frame
 * size, project, and whether it may be deleted.
 */
using System;
using GifMake.Model;

namespace GifMake.Pages
{
    public class History
    {
        public string Name { get; set; }
        public DateTime CreationDate { get; set; }
        public string FullName { get; set; }
        public string Image { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Size { get; set; }
        public ProjectInfo Project { get; set; }

        public bool CanDelete { get; set; }
    }
}
