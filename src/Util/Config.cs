/*
 * Holds one process-wide settings object that raises change notices for WPF bindings. It loads
 * from Config.json under local app data the first time the type is touched, and Save writes it
 * back. The static constructor first builds a default instance. When the file exists and has text,
 * it swaps in the deserialized object, then fills blank per-format output folders with
 * GifMake\temp under Documents and blank file names with one name taken from a temp file. Every
 * settable property follows the same steps: return early on an equal value, store it, then notify
 * through OnPropertyChanged. Save serializes Instance without its getter-only properties and logs
 * any failure instead of throwing.
 */
using MahApps.Metro.Controls;

using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;

namespace GifMake.Util
{
    /// <summary>
    /// Implements INotifyPropertyChanged so bound controls refresh when a setting changes, and
    /// keeps its single shared object in Instance. The class declares no constructor, so the
    /// implicit public parameterless one serves both the static constructor's default object and
    /// System.Text.Json, which needs it to deserialize.
    /// </summary>
    public sealed class Config : INotifyPropertyChanged
    {
        /// <summary>
        /// Full path of the settings file itself, ending in gifmake\Config.json, not the folder
        /// that holds it; Save gets the folder back through GetDirectoryName. It is assigned once
        /// in the static constructor, which finishes before any outside code can call Save.
        /// </summary>
        private static readonly string configFilePath;

        /// <summary>
        /// Runs once, before the first use of any static member, so Instance is already populated
        /// by the time any caller reads it. A missing file, a blank file and a file that fails to
        /// parse all end with the default object in Instance.
        /// </summary>
        static Config()
        {
            // The default object is assigned before any file work, so each early exit still leaves
            // a usable instance built from the field initializers: no file, a whitespace-only
            // file, or Deserialize throwing inside the try.
            Instance = new Config();
            // Only the path is composed here. The gifmake folder is not created on load; Save
            // creates it when it first writes the file.
            configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "Config.json");
            // With no file yet, as on a first run, the default object stands. None of the folder
            // or file-name fill-ins below run, so those properties stay null until something
            // assigns them.
            if (File.Exists(configFilePath))
            {
                string contents = File.ReadAllText(configFilePath);
                // An empty or whitespace-only file is treated like a missing one. Deserialize
                // would reject it with an exception, and skipping it keeps the defaults without
                // entering the try.
                if (!String.IsNullOrWhiteSpace(contents))
                {
                    // Parsing and every fill-in share one catch, so a failure part way keeps
                    // whatever had already been applied. If Deserialize throws, Instance remains
                    // the default object. If a later step throws, such as creating the fallback
                    // folder, the loaded object stays but the fill-ins after the failing step are
                    // skipped.
                    try
                    {
                        JsonSerializerOptions options = new JsonSerializerOptions
                        {
                            ReadCommentHandling = JsonCommentHandling.Skip,
                            AllowTrailingCommas = true,
                        };
                        // System.Text.Json calls the parameterless constructor and then the
                        // setters of the keys present, so absent keys keep their field-initializer
                        // defaults. For example, a file holding only {"LatestFps": 30} yields 30
                        // fps with every other setting at its default. Unknown keys are ignored,
                        // and matching is case-sensitive under these options, so a key spelled
                        // latestFps is skipped. Setter notices go nowhere because nothing has
                        // subscribed yet. No outside code can hold the replaced default object,
                        // since Instance cannot be read from outside until this constructor
                        // returns.
                        Config.Instance = JsonSerializer.Deserialize<Config>(contents, options)!;

                        // This folder is created on every successful load, even when none of the
                        // folder settings below is blank. It then serves as the shared fallback
                        // for all five per-format folders.
                        String defaultOutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GifMake", "temp");
                        if (!Directory.Exists(defaultOutputFolder))
                        {
                            Directory.CreateDirectory(defaultOutputFolder);
                        }

                        // Each folder setting is filled on its own. For example, a file that names
                        // a video folder keeps it, while a missing APNG folder falls back to the
                        // shared one. The test is IsNullOrEmpty, so a whitespace-only value counts
                        // as set and is kept. LatestOutputFolder is not among the five and stays
                        // exactly as loaded.
                        if (String.IsNullOrEmpty(Config.Instance.LatestApngOutputFolder))
                        {
                            Config.Instance.LatestApngOutputFolder = defaultOutputFolder;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestVideoOutputFolder))
                        {
                            Config.Instance.LatestVideoOutputFolder = defaultOutputFolder;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestImageOutputFolder))
                        {
                            Config.Instance.LatestImageOutputFolder = defaultOutputFolder;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestProjectOutputFolder))
                        {
                            Config.Instance.LatestProjectOutputFolder = defaultOutputFolder;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestPhotoshopOutputFolder))
                        {
                            Config.Instance.LatestPhotoshopOutputFolder = defaultOutputFolder;
                        }

                        // GetRandomFileName returns a random name without creating any file; only
                        // the base name is kept. For example, x2f4kq1b.3ze gives x2f4kq1b. The
                        // call runs on every successful load, even when no file name is blank.
                        // The one name is shared by every blank file-name setting below, so all
                        // of them receive the same value.
                        string name = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                        if (String.IsNullOrEmpty(Config.Instance.LatestApngFilename))
                        {
                            Config.Instance.LatestApngFilename = name;
                        }

                        // The GIF file name gets the fallback too. Six file names are filled
                        // against five folders, so the GIF export can get a default name while
                        // LatestOutputFolder remains whatever the file held.
                        if (String.IsNullOrEmpty(Config.Instance.LatestFilename))
                        {
                            Config.Instance.LatestFilename = name;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestVideoFilename))
                        {
                            Config.Instance.LatestVideoFilename = name;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestImageFilename))
                        {
                            Config.Instance.LatestImageFilename = name;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestProjectFilename))
                        {
                            Config.Instance.LatestProjectFilename = name;
                        }

                        if (String.IsNullOrEmpty(Config.Instance.LatestPhotoshopFilename))
                        {
                            Config.Instance.LatestPhotoshopFilename = name;
                        }
                    }
                    catch (Exception e)
                    {
                        // The defaults stay in use; the log keeps why the file was not read.
                        LogWriter.Log(e, "Load Config");
                    }
                }
            }
        }

        /// <summary>
        /// Raised by OnPropertyChanged after a setter stores a changed value. Handlers attach to
        /// the object in Instance; since any replacement happens inside the static constructor,
        /// that object is the one everyone sees.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Get-only, so only the static constructor can assign it. It first holds the default
        /// object and may then hold the loaded one; after the constructor ends it never changes.
        /// </summary>
        public static Config Instance { get; }

        [JsonIgnore]
        public static string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0.0";

        /// <summary>
        /// Derived, never stored. JsonIgnore keeps it out of both reading and writing, and having
        /// only a getter also drops it under Save's IgnoreReadOnlyProperties.
        /// </summary>
        [JsonIgnore]
        public string TemporaryFolderResolved
        {
            get
            {
                // Reading this property can change settings. A null, empty or whitespace
                // TemporaryFolder is replaced with %temp% through its setter, which raises change
                // notices for both TemporaryFolderResolved and TemporaryFolder while a binding is
                // still reading. The replacement sticks and is written by the next Save.
                if (String.IsNullOrWhiteSpace(TemporaryFolder))
                {
                    TemporaryFolder = "%temp%";
                }

                // Expands %NAME% tokens from the process environment, so %temp% becomes the value
                // of the TEMP variable. A token naming an undefined variable is left as written;
                // for example, %nosuchvar%\out comes back unchanged.
                return Environment.ExpandEnvironmentVariables(TemporaryFolder);
            }
        }

        /// <summary>
        /// This initializer, like the others, applies both to a brand-new object and to any key
        /// missing from a loaded file, so guides are on unless the file turns them off.
        /// </summary>
        private bool guide = true;

        public bool Guide
        {
            get => guide;
            set
            {
                // Returning on an equal value keeps two-way bindings from echoing back and forth.
                // It also keeps listeners from reacting to writes that change nothing, such as the
                // deserializer setting a value to what it already was.
                if (guide == value)
                {
                    return;
                }

                guide = value;
                // CallerMemberName supplies the enclosing property's name, so renaming the
                // property keeps the notice matching without editing this call.
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 15 frames per second; it is separate from OutputFramerate, which has its own
        /// default of 30.
        /// </summary>
        private int latestFps = 15;

        public int LatestFps
        {
            get => latestFps;
            set
            {
                if (latestFps == value)
                {
                    return;
                }

                latestFps = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Stored as double like WPF's Window.Left and Top, starting 100 from the left and 50 from
        /// the top.
        /// </summary>
        private double recorderLeft = 100;

        public double RecorderLeft
        {
            get => recorderLeft;
            set
            {
                // Double comparison is exact, so 100.0 and 100.0000001 count as different and
                // notify. NaN never equals itself, so assigning NaN notifies on every write.
                if (recorderLeft == value)
                {
                    return;
                }

                recorderLeft = value;
                OnPropertyChanged();
            }
        }


        private double recorderTop = 50;

        public double RecorderTop
        {
            get => recorderTop;
            set
            {
                if (recorderTop == value)
                {
                    return;
                }

                recorderTop = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Width and height are whole numbers, 560 by 200 by default, while the position is double.
        /// Assigning from a double-valued source needs a cast at the caller, which drops any
        /// fraction.
        /// </summary>
        private int recorderWidth = 560;

        public int RecorderWidth
        {
            get => recorderWidth;
            set
            {
                if (recorderWidth == value)
                {
                    return;
                }

                recorderWidth = value;
                OnPropertyChanged();
            }
        }


        private int recorderHeight = 200;

        public int RecorderHeight
        {
            get => recorderHeight;
            set
            {
                if (recorderHeight == value)
                {
                    return;
                }

                recorderHeight = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so it starts false; only a loaded file or a later assignment turns it
        /// on.
        /// </summary>
        private bool showCursor;

        public bool ShowCursor
        {
            get => showCursor;
            set
            {
                if (showCursor == value)
                {
                    return;
                }

                showCursor = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Null means no shortcut is assigned. All three shortcuts lack an initializer, so they
        /// start null unless the file supplies them.
        /// </summary>
        private HotKey? startPauseShortcut;

        public HotKey? StartPauseShortcut
        {
            get => startPauseShortcut;
            set
            {
                // Static object.Equals treats two nulls as equal and returns early, and counts
                // null against a key as a change. Two non-null keys are compared through HotKey's
                // own Equals.
                if (Equals(startPauseShortcut, value))
                {
                    return;
                }

                startPauseShortcut = value;
                OnPropertyChanged();
            }
        }


        private HotKey? stopShortcut;

        public HotKey? StopShortcut
        {
            get => stopShortcut;
            set
            {
                if (Equals(stopShortcut, value))
                {
                    return;
                }

                stopShortcut = value;
                OnPropertyChanged();
            }
        }


        private HotKey? discardShortcut;

        public HotKey? DiscardShortcut
        {
            get => discardShortcut;
            set
            {
                if (Equals(discardShortcut, value))
                {
                    return;
                }

                discardShortcut = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Holds the raw, unexpanded text, such as %temp%. Code that needs a usable path reads
        /// TemporaryFolderResolved, which expands it and fills in a blank value.
        /// </summary>
        private string? temporaryFolder;

        public string? TemporaryFolder
        {
            get => temporaryFolder;
            set
            {
                // Ordinal comparison is case-sensitive. Changing only the letter case, for example
                // C:\Temp to c:\temp, still counts as a change and notifies.
                if (String.Equals(temporaryFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                temporaryFolder = value;
                // The resolved path is computed from this value, so its notice is raised as well.
                // Without it, a binding to TemporaryFolderResolved would keep showing the previous
                // expansion.
                OnPropertyChanged(nameof(TemporaryFolderResolved));
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null. The setter stores any string as given and does not check that the path
        /// exists.
        /// </summary>
        private string? ffmpegLocation;

        public string? FfmpegLocation
        {
            get => ffmpegLocation;
            set
            {
                if (String.Equals(ffmpegLocation, value, StringComparison.Ordinal))
                {
                    return;
                }

                ffmpegLocation = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Kept apart from FfmpegLocation and likewise starts null, with no check on the path.
        /// </summary>
        private string? gifskiLocation;

        public string? GifskiLocation
        {
            get => gifskiLocation;
            set
            {
                if (String.Equals(gifskiLocation, value, StringComparison.Ordinal))
                {
                    return;
                }

                gifskiLocation = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null; as with every string setting, the ordinal comparison means a change in
        /// letter case alone still notifies.
        /// </summary>
        private string? freeTextText;

        public string? FreeTextText
        {
            get => freeTextText;
            set
            {
                if (String.Equals(freeTextText, value, StringComparison.Ordinal))
                {
                    return;
                }

                freeTextText = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false with no initializer, so the group begins collapsed unless the file says
        /// otherwise.
        /// </summary>
        private bool isFreeTextFontGroupExpanded;

        public bool IsFreeTextFontGroupExpanded
        {
            get => isFreeTextFontGroupExpanded;
            set
            {
                if (isFreeTextFontGroupExpanded == value)
                {
                    return;
                }

                isFreeTextFontGroupExpanded = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// FontFamily is a reference type compared through static object.Equals, so null to null
        /// returns early and null to a family notifies.
        /// </summary>
        private FontFamily? freeTextFontFamily;

        public FontFamily? FreeTextFontFamily
        {
            get => freeTextFontFamily;
            set
            {
                if (Equals(freeTextFontFamily, value))
                {
                    return;
                }

                freeTextFontFamily = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so it starts as the struct's default value until the file or a caller
        /// sets a style.
        /// </summary>
        private FontStyle freeTextFontStyle;

        public FontStyle FreeTextFontStyle
        {
            get => freeTextFontStyle;
            set
            {
                if (freeTextFontStyle == value)
                {
                    return;
                }

                freeTextFontStyle = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Like the style, the weight starts at the struct default because no initializer is given.
        /// </summary>
        private FontWeight freeTextFontWeight;

        public FontWeight FreeTextFontWeight
        {
            get => freeTextFontWeight;
            set
            {
                if (freeTextFontWeight == value)
                {
                    return;
                }

                freeTextFontWeight = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 0 since no initializer is given. The exact double comparison applies, so 12
        /// and 12.0001 count as different.
        /// </summary>
        private double freeTextFontSize;

        public double FreeTextFontSize
        {
            get => freeTextFontSize;
            set
            {
                if (freeTextFontSize == value)
                {
                    return;
                }

                freeTextFontSize = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so it starts as the default Color struct, unlike InsertFillColor and
        /// ChromaKey, which get explicit colors.
        /// </summary>
        private Color freeTextFontColor;

        public Color FreeTextFontColor
        {
            get => freeTextFontColor;
            set
            {
                if (Color.Equals(freeTextFontColor, value))
                {
                    return;
                }

                freeTextFontColor = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The pen starts at 5 by 5. Width and height are separate settings, so a non-square tip is
        /// possible.
        /// </summary>
        private int freeDrawingPenWidth = 5;

        public int FreeDrawingPenWidth
        {
            get => freeDrawingPenWidth;
            set
            {
                if (freeDrawingPenWidth == value)
                {
                    return;
                }

                freeDrawingPenWidth = value;
                OnPropertyChanged();
            }
        }


        private int freeDrawingPenHeight = 5;

        public int FreeDrawingPenHeight
        {
            get => freeDrawingPenHeight;
            set
            {
                if (freeDrawingPenHeight == value)
                {
                    return;
                }

                freeDrawingPenHeight = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so it starts as the default Color struct until the file or a caller sets
        /// one.
        /// </summary>
        private Color freeDrawingColor;

        public Color FreeDrawingColor
        {
            get => freeDrawingColor;
            set
            {
                if (Color.Equals(freeDrawingColor, value))
                {
                    return;
                }

                freeDrawingColor = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so it starts at the enum's zero value.
        /// </summary>
        private StylusTip freeDrawingStylusTip;

        public StylusTip FreeDrawingStylusTip
        {
            get => freeDrawingStylusTip;
            set
            {
                if (freeDrawingStylusTip == value)
                {
                    return;
                }

                freeDrawingStylusTip = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false; highlighter mode and fit-to-curve are independent flags, and either can be
        /// on without the other.
        /// </summary>
        private bool freeDrawingIsHighlighter;

        public bool FreeDrawingIsHighlighter
        {
            get => freeDrawingIsHighlighter;
            set
            {
                if (freeDrawingIsHighlighter == value)
                {
                    return;
                }

                freeDrawingIsHighlighter = value;
                OnPropertyChanged();
            }
        }


        private bool freeDrawingFitToCurve;

        public bool FreeDrawingFitToCurve
        {
            get => freeDrawingFitToCurve;
            set
            {
                if (freeDrawingFitToCurve == value)
                {
                    return;
                }

                freeDrawingFitToCurve = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The eraser width and height start at 0, not 5 like the pen, because they have no
        /// initializer; a loaded file or a later assignment gives other sizes.
        /// </summary>
        private int freeDrawingEraserWidth;

        public int FreeDrawingEraserWidth
        {
            get => freeDrawingEraserWidth;
            set
            {
                if (freeDrawingEraserWidth == value)
                {
                    return;
                }

                freeDrawingEraserWidth = value;
                OnPropertyChanged();
            }
        }


        private int freeDrawingEraserHeight;

        public int FreeDrawingEraserHeight
        {
            get => freeDrawingEraserHeight;
            set
            {
                if (freeDrawingEraserHeight == value)
                {
                    return;
                }

                freeDrawingEraserHeight = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The only color here that starts as a named color, white.
        /// </summary>
        private Color insertFillColor = Colors.White;

        public Color InsertFillColor
        {
            get => insertFillColor;
            set
            {
                if (Color.Equals(insertFillColor, value))
                {
                    return;
                }

                insertFillColor = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so the chosen export type starts at the enum's zero value.
        /// </summary>
        private Export saveType;

        public Export SaveType
        {
            get => saveType;
            set
            {
                if (saveType == value)
                {
                    return;
                }

                saveType = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at the enum's zero value. The chosen encoder does not change Quality or
        /// GifskiQuality, which are stored apart.
        /// </summary>
        private GifEncoderType gifEncoder;

        public GifEncoderType GifEncoder
        {
            get => gifEncoder;
            set
            {
                if (gifEncoder == value)
                {
                    return;
                }

                gifEncoder = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Two quality settings exist side by side, this one starting at 10 and GifskiQuality at
        /// 50. Nothing here clamps either value to a range.
        /// </summary>
        private int quality = 10;

        public int Quality
        {
            get => quality;
            set
            {
                if (quality == value)
                {
                    return;
                }

                quality = value;
                OnPropertyChanged();
            }
        }


        private int gifskiQuality = 50;

        public int GifskiQuality
        {
            get => gifskiQuality;
            set
            {
                if (gifskiQuality == value)
                {
                    return;
                }

                gifskiQuality = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 256; the setter accepts any int without a range check.
        /// </summary>
        private int maximumColors = 256;

        public int MaximumColors
        {
            get => maximumColors;
            set
            {
                if (maximumColors == value)
                {
                    return;
                }

                maximumColors = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Looped, RepeatForever and RepeatCount are stored independently, and nothing here ties
        /// them together. For example, a count of 2 is kept even while RepeatForever is true.
        /// </summary>
        private bool looped = true;

        public bool Looped
        {
            get => looped;
            set
            {
                if (looped == value)
                {
                    return;
                }

                looped = value;
                OnPropertyChanged();
            }
        }


        private bool repeatForever = true;

        public bool RepeatForever
        {
            get => repeatForever;
            set
            {
                if (repeatForever == value)
                {
                    return;
                }

                repeatForever = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 2, and the APNG counterpart also starts at 2 in its own field.
        /// </summary>
        private int repeatCount = 2;

        public int RepeatCount
        {
            get => repeatCount;
            set
            {
                if (repeatCount == value)
                {
                    return;
                }

                repeatCount = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts true; the APNG group has its own copy in DetectUnchangedApng, so changing one
        /// leaves the other alone.
        /// </summary>
        private bool detectUnchanged = true;

        public bool DetectUnchanged
        {
            get => detectUnchanged;
            set
            {
                if (detectUnchanged == value)
                {
                    return;
                }

                detectUnchanged = value;
                OnPropertyChanged();
            }
        }


        private bool paintTransparent = true;

        public bool PaintTransparent
        {
            get => paintTransparent;
            set
            {
                if (paintTransparent == value)
                {
                    return;
                }

                paintTransparent = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// FromArgb takes alpha, red, green and blue in that order. An alpha of 255 makes the
        /// default fully opaque.
        /// </summary>
        private Color chromaKey = Color.FromArgb(255, 255, 50, 205);

        public Color ChromaKey
        {
            get => chromaKey;
            set
            {
                if (Color.Equals(chromaKey, value))
                {
                    return;
                }

                chromaKey = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The default is an ffmpeg -lavfi filter graph. It builds a palette into the label pal,
        /// then feeds the input video stream and that palette into paletteuse. It is stored as one
        /// string and not split or checked here.
        /// </summary>
        private string? extraParametersGif = "-lavfi palettegen=stats_mode=diff[pal],[0:v][pal]paletteuse=new=1:diff_mode=rectangle";

        public string? ExtraParametersGif
        {
            get => extraParametersGif;
            set
            {
                if (String.Equals(extraParametersGif, value, StringComparison.Ordinal))
                {
                    return;
                }

                extraParametersGif = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No fallback is filled in by the static constructor for this folder, unlike the
        /// per-format folders, so it can still be null after a successful load.
        /// </summary>
        private string? latestOutputFolder;

        public string? LatestOutputFolder
        {
            get => latestOutputFolder;
            set
            {
                if (String.Equals(latestOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestOutputFolder = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Filled with the shared temp-derived name on load when blank, alongside the per-format
        /// file names.
        /// </summary>
        private string? latestFilename;

        public string? LatestFilename
        {
            get => latestFilename;
            set
            {
                if (String.Equals(latestFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Extensions are stored with their leading dot, here .gif. Because the comparison is
        /// ordinal, .GIF counts as a different value.
        /// </summary>
        private string? latestExtension = ".gif";

        public string? LatestExtension
        {
            get => latestExtension;
            set
            {
                if (String.Equals(latestExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestExtension = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts true, as do the APNG, video and .psd pick-location flags. The project and image
        /// groups have no such setting.
        /// </summary>
        private bool pickLocation = true;

        public bool PickLocation
        {
            get => pickLocation;
            set
            {
                if (pickLocation == value)
                {
                    return;
                }

                pickLocation = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Overwriting starts on for GIF and APNG but off for video, project, images and .psd,
        /// whose flags have no initializer.
        /// </summary>
        private bool overwriteOnSave = true;

        public bool OverwriteOnSave
        {
            get => overwriteOnSave;
            set
            {
                if (overwriteOnSave == value)
                {
                    return;
                }

                overwriteOnSave = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false. Project, image and file-name settings for this output live in their own
        /// groups.
        /// </summary>
        private bool saveAsProjectToo;

        public bool SaveAsProjectToo
        {
            get => saveAsProjectToo;
            set
            {
                if (saveAsProjectToo == value)
                {
                    return;
                }

                saveAsProjectToo = value;
                OnPropertyChanged();
            }
        }


        private bool saveToClipboard;

        public bool SaveToClipboard
        {
            get => saveToClipboard;
            set
            {
                if (saveToClipboard == value)
                {
                    return;
                }

                saveToClipboard = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Each group with a copy type starts at FilePath: GIF, APNG, video, project and .psd. The
        /// image group has none.
        /// </summary>
        private CopyType latestCopyType = CopyType.FilePath;

        public CopyType LatestCopyType
        {
            get => latestCopyType;
            set
            {
                if (latestCopyType == value)
                {
                    return;
                }

                latestCopyType = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false and is independent of CustomCommands, so the command text is kept even
        /// while this flag is off.
        /// </summary>
        private bool executeCustomCommands;

        public bool ExecuteCustomCommands
        {
            get => executeCustomCommands;
            set
            {
                if (executeCustomCommands == value)
                {
                    return;
                }

                executeCustomCommands = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null, unlike the video counterpart, which defaults to a non-null template.
        /// </summary>
        private string? customCommands;

        public string? CustomCommands
        {
            get => customCommands;
            set
            {
                if (String.Equals(customCommands, value, StringComparison.Ordinal))
                {
                    return;
                }

                customCommands = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The APNG settings mirror the GIF ones with an Apng suffix in separate fields, so
        /// changing one format never changes the other.
        /// </summary>
        private bool detectUnchangedApng = true;

        public bool DetectUnchangedApng
        {
            get => detectUnchangedApng;
            set
            {
                if (detectUnchangedApng == value)
                {
                    return;
                }

                detectUnchangedApng = value;
                OnPropertyChanged();
            }
        }


        private bool paintTransparentApng = true;

        public bool PaintTransparentApng
        {
            get => paintTransparentApng;
            set
            {
                if (paintTransparentApng == value)
                {
                    return;
                }

                paintTransparentApng = value;
                OnPropertyChanged();
            }
        }


        private bool loopedApng = true;

        public bool LoopedApng
        {
            get => loopedApng;
            set
            {
                if (loopedApng == value)
                {
                    return;
                }

                loopedApng = value;
                OnPropertyChanged();
            }
        }


        private int repeatCountApng = 2;

        public int RepeatCountApng
        {
            get => repeatCountApng;
            set
            {
                if (repeatCountApng == value)
                {
                    return;
                }

                repeatCountApng = value;
                OnPropertyChanged();
            }
        }


        private bool repeatForeverApng = true;

        public bool RepeatForeverApng
        {
            get => repeatForeverApng;
            set
            {
                if (repeatForeverApng == value)
                {
                    return;
                }

                repeatForeverApng = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null, unlike the GIF extra parameters, which carry a default filter graph.
        /// </summary>
        private string? extraParametersApngFFmpeg;

        public string? ExtraParametersApngFFmpeg
        {
            get => extraParametersApngFFmpeg;
            set
            {
                if (String.Equals(extraParametersApngFFmpeg, value, StringComparison.Ordinal))
                {
                    return;
                }

                extraParametersApngFFmpeg = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Filled with the shared temp folder on load when null or empty.
        /// </summary>
        private string? latestApngOutputFolder;

        public string? LatestApngOutputFolder
        {
            get => latestApngOutputFolder;
            set
            {
                if (String.Equals(latestApngOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestApngOutputFolder = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// When blank on load it gets the same temp-derived name as the other blank file names.
        /// </summary>
        private string? latestApngFilename;

        public string? LatestApngFilename
        {
            get => latestApngFilename;
            set
            {
                if (String.Equals(latestApngFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestApngFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Defaults to .png, the same text as LatestImageExtension, but held in its own field, so
        /// they can differ.
        /// </summary>
        private string? latestApngExtension = ".png";

        public string? LatestApngExtension
        {
            get => latestApngExtension;
            set
            {
                if (String.Equals(latestApngExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestApngExtension = value;
                OnPropertyChanged();
            }
        }


        private bool pickLocationApng = true;

        public bool PickLocationApng
        {
            get => pickLocationApng;
            set
            {
                if (pickLocationApng == value)
                {
                    return;
                }

                pickLocationApng = value;
                OnPropertyChanged();
            }
        }


        private bool overwriteOnSaveApng = true;

        public bool OverwriteOnSaveApng
        {
            get => overwriteOnSaveApng;
            set
            {
                if (overwriteOnSaveApng == value)
                {
                    return;
                }

                overwriteOnSaveApng = value;
                OnPropertyChanged();
            }
        }


        private bool saveAsProjectTooApng;

        public bool SaveAsProjectTooApng
        {
            get => saveAsProjectTooApng;
            set
            {
                if (saveAsProjectTooApng == value)
                {
                    return;
                }

                saveAsProjectTooApng = value;
                OnPropertyChanged();
            }
        }


        private bool saveToClipboardApng;

        public bool SaveToClipboardApng
        {
            get => saveToClipboardApng;
            set
            {
                if (saveToClipboardApng == value)
                {
                    return;
                }

                saveToClipboardApng = value;
                OnPropertyChanged();
            }
        }


        private CopyType latestCopyTypeApng = CopyType.FilePath;

        public CopyType LatestCopyTypeApng
        {
            get => latestCopyTypeApng;
            set
            {
                if (latestCopyTypeApng == value)
                {
                    return;
                }

                latestCopyTypeApng = value;
                OnPropertyChanged();
            }
        }


        private bool executeCustomCommandsApng;

        public bool ExecuteCustomCommandsApng
        {
            get => executeCustomCommandsApng;
            set
            {
                if (executeCustomCommandsApng == value)
                {
                    return;
                }

                executeCustomCommandsApng = value;
                OnPropertyChanged();
            }
        }


        private string? customCommandsApng;

        public string? CustomCommandsApng
        {
            get => customCommandsApng;
            set
            {
                if (String.Equals(customCommandsApng, value, StringComparison.Ordinal))
                {
                    return;
                }

                customCommandsApng = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 70, separate from the GIF Quality and GifskiQuality values.
        /// </summary>
        private int aviQuality = 70;

        public int AviQuality
        {
            get => aviQuality;
            set
            {
                if (aviQuality == value)
                {
                    return;
                }

                aviQuality = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false with no initializer.
        /// </summary>
        private bool flipVideo;

        public bool FlipVideo
        {
            get => flipVideo;
            set
            {
                if (flipVideo == value)
                {
                    return;
                }

                flipVideo = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts at 30 and is stored apart from LatestFps, so the two rates can differ.
        /// </summary>
        private int outputFramerate = 30;

        public int OutputFramerate
        {
            get => outputFramerate;
            set
            {
                if (outputFramerate == value)
                {
                    return;
                }

                outputFramerate = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Gets the shared temp-folder fallback on load when blank.
        /// </summary>
        private string? latestVideoOutputFolder;

        public string? LatestVideoOutputFolder
        {
            get => latestVideoOutputFolder;
            set
            {
                if (String.Equals(latestVideoOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestVideoOutputFolder = value;
                OnPropertyChanged();
            }
        }


        private string? latestVideoFilename;

        public string? LatestVideoFilename
        {
            get => latestVideoFilename;
            set
            {
                if (String.Equals(latestVideoFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestVideoFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Defaults to .avi, including the leading dot like the other extensions.
        /// </summary>
        private string? latestVideoExtension = ".avi";

        public string? LatestVideoExtension
        {
            get => latestVideoExtension;
            set
            {
                if (String.Equals(latestVideoExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestVideoExtension = value;
                OnPropertyChanged();
            }
        }


        private bool pickLocationVideo = true;

        public bool PickLocationVideo
        {
            get => pickLocationVideo;
            set
            {
                if (pickLocationVideo == value)
                {
                    return;
                }

                pickLocationVideo = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// No initializer, so overwriting starts off for video, unlike GIF and APNG.
        /// </summary>
        private bool overwriteOnSaveVideo;

        public bool OverwriteOnSaveVideo
        {
            get => overwriteOnSaveVideo;
            set
            {
                if (overwriteOnSaveVideo == value)
                {
                    return;
                }

                overwriteOnSaveVideo = value;
                OnPropertyChanged();
            }
        }


        private bool saveAsProjectTooVideo;

        public bool SaveAsProjectTooVideo
        {
            get => saveAsProjectTooVideo;
            set
            {
                if (saveAsProjectTooVideo == value)
                {
                    return;
                }

                saveAsProjectTooVideo = value;
                OnPropertyChanged();
            }
        }


        private bool saveToClipboardVideo;

        public bool SaveToClipboardVideo
        {
            get => saveToClipboardVideo;
            set
            {
                if (saveToClipboardVideo == value)
                {
                    return;
                }

                saveToClipboardVideo = value;
                OnPropertyChanged();
            }
        }


        private CopyType latestCopyTypeVideo = CopyType.FilePath;

        public CopyType LatestCopyTypeVideo
        {
            get => latestCopyTypeVideo;
            set
            {
                if (latestCopyTypeVideo == value)
                {
                    return;
                }

                latestCopyTypeVideo = value;
                OnPropertyChanged();
            }
        }


        private bool executeCustomCommandsVideo;

        public bool ExecuteCustomCommandsVideo
        {
            get => executeCustomCommandsVideo;
            set
            {
                if (executeCustomCommandsVideo == value)
                {
                    return;
                }

                executeCustomCommandsVideo = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The only custom-command text with a non-null default; the literal {p} is stored as is
        /// and not expanded here.
        /// </summary>
        private string? customCommandsVideo = "{p}";

        public string? CustomCommandsVideo
        {
            get => customCommandsVideo;
            set
            {
                if (String.Equals(customCommandsVideo, value, StringComparison.Ordinal))
                {
                    return;
                }

                customCommandsVideo = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The project group has no pick-location, save-as-project or custom-command settings, only
        /// folder, name, extension, overwrite and clipboard options.
        /// </summary>
        private string? latestProjectOutputFolder;

        public string? LatestProjectOutputFolder
        {
            get => latestProjectOutputFolder;
            set
            {
                if (String.Equals(latestProjectOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestProjectOutputFolder = value;
                OnPropertyChanged();
            }
        }


        private string? latestProjectFilename;

        public string? LatestProjectFilename
        {
            get => latestProjectFilename;
            set
            {
                if (String.Equals(latestProjectFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestProjectFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Defaults to .stg, with the leading dot like the other extensions.
        /// </summary>
        private string? latestProjectExtension = ".stg";

        public string? LatestProjectExtension
        {
            get => latestProjectExtension;
            set
            {
                if (String.Equals(latestProjectExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestProjectExtension = value;
                OnPropertyChanged();
            }
        }


        private bool overwriteOnSaveProject;

        public bool OverwriteOnSaveProject
        {
            get => overwriteOnSaveProject;
            set
            {
                if (overwriteOnSaveProject == value)
                {
                    return;
                }

                overwriteOnSaveProject = value;
                OnPropertyChanged();
            }
        }


        private bool saveToClipboardProject;

        public bool SaveToClipboardProject
        {
            get => saveToClipboardProject;
            set
            {
                if (saveToClipboardProject == value)
                {
                    return;
                }

                saveToClipboardProject = value;
                OnPropertyChanged();
            }
        }


        private CopyType latestCopyTypeProject = CopyType.FilePath;

        public CopyType LatestCopyTypeProject
        {
            get => latestCopyTypeProject;
            set
            {
                if (latestCopyTypeProject == value)
                {
                    return;
                }

                latestCopyTypeProject = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts false with no initializer.
        /// </summary>
        private bool zipImages;

        public bool ZipImages
        {
            get => zipImages;
            set
            {
                if (zipImages == value)
                {
                    return;
                }

                zipImages = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The image group holds only zip, folder, name, extension and overwrite settings. It has
        /// no clipboard or copy-type options.
        /// </summary>
        private string? latestImageOutputFolder;

        public string? LatestImageOutputFolder
        {
            get => latestImageOutputFolder;
            set
            {
                if (String.Equals(latestImageOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestImageOutputFolder = value;
                OnPropertyChanged();
            }
        }


        private string? latestImageFilename;

        public string? LatestImageFilename
        {
            get => latestImageFilename;
            set
            {
                if (String.Equals(latestImageFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestImageFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Defaults to .png, sharing its text with the APNG extension but not its field.
        /// </summary>
        private string? latestImageExtension = ".png";

        public string? LatestImageExtension
        {
            get => latestImageExtension;
            set
            {
                if (String.Equals(latestImageExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestImageExtension = value;
                OnPropertyChanged();
            }
        }


        private bool overwriteOnSaveImages;

        public bool OverwriteOnSaveImages
        {
            get => overwriteOnSaveImages;
            set
            {
                if (overwriteOnSaveImages == value)
                {
                    return;
                }

                overwriteOnSaveImages = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Gets the shared temp-folder fallback on load when blank.
        /// </summary>
        private string? latestPhotoshopOutputFolder;

        public string? LatestPhotoshopOutputFolder
        {
            get => latestPhotoshopOutputFolder;
            set
            {
                if (String.Equals(latestPhotoshopOutputFolder, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestPhotoshopOutputFolder = value;
                OnPropertyChanged();
            }
        }


        private string? latestPhotoshopFilename;

        public string? LatestPhotoshopFilename
        {
            get => latestPhotoshopFilename;
            set
            {
                if (String.Equals(latestPhotoshopFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestPhotoshopFilename = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Defaults to .psd, with the leading dot like the other extensions.
        /// </summary>
        private string? latestPhotoshopExtension = ".psd";

        public string? LatestPhotoshopExtension
        {
            get => latestPhotoshopExtension;
            set
            {
                if (String.Equals(latestPhotoshopExtension, value, StringComparison.Ordinal))
                {
                    return;
                }

                latestPhotoshopExtension = value;
                OnPropertyChanged();
            }
        }


        private bool pickLocationPhotoshop = true;

        public bool PickLocationPhotoshop
        {
            get => pickLocationPhotoshop;
            set
            {
                if (pickLocationPhotoshop == value)
                {
                    return;
                }

                pickLocationPhotoshop = value;
                OnPropertyChanged();
            }
        }


        private bool overwriteOnSavePhotoshop;

        public bool OverwriteOnSavePhotoshop
        {
            get => overwriteOnSavePhotoshop;
            set
            {
                if (overwriteOnSavePhotoshop == value)
                {
                    return;
                }

                overwriteOnSavePhotoshop = value;
                OnPropertyChanged();
            }
        }


        private bool saveAsProjectTooPhotoshop;

        public bool SaveAsProjectTooPhotoshop
        {
            get => saveAsProjectTooPhotoshop;
            set
            {
                if (saveAsProjectTooPhotoshop == value)
                {
                    return;
                }

                saveAsProjectTooPhotoshop = value;
                OnPropertyChanged();
            }
        }


        private bool saveToClipboardPhotoshop;

        public bool SaveToClipboardPhotoshop
        {
            get => saveToClipboardPhotoshop;
            set
            {
                if (saveToClipboardPhotoshop == value)
                {
                    return;
                }

                saveToClipboardPhotoshop = value;
                OnPropertyChanged();
            }
        }


        private CopyType latestCopyTypePhotoshop = CopyType.FilePath;

        public CopyType LatestCopyTypePhotoshop
        {
            get => latestCopyTypePhotoshop;
            set
            {
                if (latestCopyTypePhotoshop == value)
                {
                    return;
                }

                latestCopyTypePhotoshop = value;
                OnPropertyChanged();
            }
        }


        private bool executeCustomCommandsPhotoshop;

        public bool ExecuteCustomCommandsPhotoshop
        {
            get => executeCustomCommandsPhotoshop;
            set
            {
                if (executeCustomCommandsPhotoshop == value)
                {
                    return;
                }

                executeCustomCommandsPhotoshop = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null, like the GIF and APNG command texts.
        /// </summary>
        private string? customCommandsPhotoshop;

        public string? CustomCommandsPhotoshop
        {
            get => customCommandsPhotoshop;
            set
            {
                if (String.Equals(customCommandsPhotoshop, value, StringComparison.Ordinal))
                {
                    return;
                }

                customCommandsPhotoshop = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Starts null. The setter does not check that the file exists.
        /// </summary>
        private string? watermarkFilePath;

        public string? WatermarkFilePath
        {
            get => watermarkFilePath;
            set
            {
                if (String.Equals(watermarkFilePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                watermarkFilePath = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Opacity starts at 0.7 and size at 1. Neither setter limits the value.
        /// </summary>
        private double watermarkOpacity = 0.7;

        public double WatermarkOpacity
        {
            get => watermarkOpacity;
            set
            {
                if (watermarkOpacity == value)
                {
                    return;
                }

                watermarkOpacity = value;
                OnPropertyChanged();
            }
        }


        private double watermarkSize = 1d;

        public double WatermarkSize
        {
            get => watermarkSize;
            set
            {
                if (watermarkSize == value)
                {
                    return;
                }

                watermarkSize = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Top and left start at 0 with no initializer. Exact double comparison applies, so a tiny
        /// drag still notifies.
        /// </summary>
        private double watermarkTop;

        public double WatermarkTop
        {
            get => watermarkTop;
            set
            {
                if (watermarkTop == value)
                {
                    return;
                }

                watermarkTop = value;
                OnPropertyChanged();
            }
        }


        private double watermarkLeft;

        public double WatermarkLeft
        {
            get => watermarkLeft;
            set
            {
                if (watermarkLeft == value)
                {
                    return;
                }

                watermarkLeft = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The three delay settings default to 66, 10 and 100. The setters store any int, including
        /// zero or negative values.
        /// </summary>
        private int overrideDelay = 66;

        public int OverrideDelay
        {
            get => overrideDelay;
            set
            {
                if (overrideDelay == value)
                {
                    return;
                }

                overrideDelay = value;
                OnPropertyChanged();
            }
        }


        private int incrementDecrementDelay = 10;

        public int IncrementDecrementDelay
        {
            get => incrementDecrementDelay;
            set
            {
                if (incrementDecrementDelay == value)
                {
                    return;
                }

                incrementDecrementDelay = value;
                OnPropertyChanged();
            }
        }


        private int scaleDelay = 100;

        public int ScaleDelay
        {
            get => scaleDelay;
            set
            {
                if (scaleDelay == value)
                {
                    return;
                }

                scaleDelay = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The factor and the count both start at 1; the setters do not check the values.
        /// </summary>
        private int reduceFactor = 1;

        public int ReduceFactor
        {
            get => reduceFactor;
            set
            {
                if (reduceFactor == value)
                {
                    return;
                }

                reduceFactor = value;
                OnPropertyChanged();
            }
        }


        private int reduceCount = 1;

        public int ReduceCount
        {
            get => reduceCount;
            set
            {
                if (reduceCount == value)
                {
                    return;
                }

                reduceCount = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Writes the whole Instance, not only the changes: every public read-write property goes
        /// into one JSON object that replaces the file. Setters never call this, so it must be
        /// called for changes to reach disk.
        /// </summary>
        public static void Save()
        {
            try
            {
                // GetDirectoryName of the full file path gives the gifmake folder. The whitespace
                // check skips creation when the path has no folder part.
                string? directory = Path.GetDirectoryName(configFilePath);
                if (!String.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // IgnoreReadOnlyProperties drops getter-only instance properties such as
                // TemporaryFolderResolved. Static members like Instance and Version are not
                // serialized at all. The output is compact, unindented JSON with no comments,
                // which the lenient load options read back.
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    IgnoreReadOnlyProperties = true,
                };
                // Property names are written in their C# casing, the same casing the
                // case-sensitive load expects. That lets each value round-trip to the property it
                // came from.
                string json = JsonSerializer.Serialize(Instance, options);
                // WriteAllText creates or truncates the file, so the previous contents are fully
                // replaced. An exception here is caught below like any earlier step.
                File.WriteAllText(configFilePath, json);
            }
            catch (Exception ex)
            {
                // Failures are passed to LogWriter.Log with a context label instead of being
                // thrown, so Save returns normally whether or not the file was written.
                LogWriter.Log(ex, "Saving settings");
            }
        }

        /// <summary>
        /// Called by every setter. The null-conditional call does nothing when there are no
        /// subscribers, as during deserialization.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Creates a new args object for each notice. The name is either filled in by
            // CallerMemberName or passed explicitly, as the TemporaryFolder setter does for
            // TemporaryFolderResolved.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
