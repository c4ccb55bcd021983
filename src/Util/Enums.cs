/*
 * Declares named value sets for export targets, editing panels, drawing tools, recording and task
 * state, and GIF encoder choices. Several types give explicit numbers, so their integer values,
 * not just their names, matter wherever they are stored or cast.
 */
using System.ComponentModel;

namespace GifMake.Util
{
    public enum Export
    {
        Gif,
        Apng,
        Video,
        Images,
        Project,
        Photoshop
    }

    public enum FlipRotateType
    {
        FlipHorizontal,
        FlipVertical,
        RotateRight90,
        RotateLeft90
    }

    public enum MouseEventType
    {
        MouseMove,
        IconRightMouseDown,
        IconLeftMouseDown,
        IconRightMouseUp,
        IconLeftMouseUp,
        IconMiddleMouseDown,
        IconMiddleMouseUp,
        IconDoubleClick
    }

    /// <summary>
    /// Values are explicit, non-contiguous and split between positive and negative numbers; casting
    /// an int that matches none of them yields an unnamed PanelType value rather than an error.
    /// </summary>
    public enum PanelType
    {
        SaveAs = 1,
        FlipRotate = 5,
        OverrideDelay = 6,
        IncreaseDecreaseDelay = 7,
        Slide = 10,
        ReduceFrames = 11,
        Crop = -1,
        FreeText = -3,
        FreeDrawing = -5,
        Watermark = -7
    }

    public enum DrawingModeType
    {
        None,
        Ink,
        Select,
        EraseByPoint,
        EraseByObject,
        Rectangle,
        Circle,
        Triangle,
        Arrow,
        Baloon
    }

    public enum StatusType
    {
        None,
        Info,
        Update,
        Warning,
        Error
    }

    public enum PathType
    {
        VirtualFolder = 0,
        Folder = 1,
        File = 2
    }

    public enum ProjectByType
    {
        Unknown = 0,
        ScreenRecorder = 1,
        WebcamRecorder = 2,
        BoardRecorder = 3,
        Editor = 4
    }

    public enum Status
    {
        Processing = 0,
        Canceled = 1,
        Error = 2,
        Completed = 3,
        FileDeletedOrMoved = 4,
    }

    /// <summary>
    /// Discarding is 5 and no member has the value 3 or 4, so Stage values cannot be treated as a
    /// dense 0-to-n range.
    /// </summary>
    public enum Stage
    {
        Stopped = 0,
        Recording = 1,
        Paused = 2,
        Discarding = 5
    }

    public enum Icons
    {
        Info = 0,
        Warning = 1, 
        Error = 2,
        Success = 3,
        Question = 4
    }

    public enum OutputType
    {
        Video = 0,
        Gif = 1,
        Apng = 2,
        Image = 3,
        Project = 4
    }

    public enum DuplicatesDelayType
    {
        DontAdjust,
        Average,
        Sum
    }

    public enum DuplicatesRemovalType
    {
        First,
        Last,
    }

    /// <summary>
    /// Each member carries a Description attribute whose text can be read through reflection as a
    /// label; the enum values themselves are only 0, 1 and 2.
    /// </summary>
    public enum GifEncoderType
    {
        [Description("算法:Octree")]
        GifMake,
        [Description("算法:NeuQuant")]
        Legacy,
        [Description("默认调色板")]
        PaintNet,
    }

    public enum ExtrasStatus
    {
        NotAvailable,
        Available,
        Processing,
        Ready,
        Error
    }
}
