using System;
using System.Threading;
using Stylet;

namespace GifMake.Pages
{
    /// <summary>
    /// Bindable state for one encoding job; every setter skips equal values, so a change
    /// notification fires only on a real change.
    /// </summary>
    public class EncoderItem : PropertyChangedBase
    {
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Gets or sets the token source.
        /// </summary>
        /// <value>
        /// The token source.
        /// </value>
        public CancellationTokenSource TokenSource
        {
            get => tokenSource;
            set
            {
                // Reference comparison for the source object, so assigning the same instance again
                // raises nothing.
                if (object.Equals(tokenSource, value))
                {
                    return;
                }

                tokenSource = value;
                NotifyOfPropertyChange(nameof(TokenSource));
            }
        }

        private double percentage;

        /// <summary>
        /// Gets or sets the percentage.
        /// </summary>
        /// <value>
        /// The percentage.
        /// </value>
        public double Percentage
        {
            get => percentage;
            set
            {
                // Exact double equality; any tiny difference in a recomputed percentage still
                // counts as a change.
                if (percentage == value)
                {
                    return;
                }

                percentage = value;
                NotifyOfPropertyChange(nameof(Percentage));
            }
        }

        private int currentFrame;

        /// <summary>
        /// Gets or sets the current frame.
        /// </summary>
        /// <value>
        /// The current frame.
        /// </value>
        public int CurrentFrame
        {
            get => currentFrame;
            set
            {
                if (currentFrame == value)
                {
                    return;
                }

                currentFrame = value;
                NotifyOfPropertyChange(nameof(CurrentFrame));

                // Percentage is derived only while Status equals the Processing name; in any other
                // status the value set from outside stays as it is.
                if (Status == Util.Status.Processing.ToString())
                {
                    // Frame zero gives zero directly, so a job whose FrameCount is still zero
                    // reports 0 rather than dividing by it.
                    if (CurrentFrame == 0)
                    {
                        Percentage = 0;
                    }
                    else
                    {
                        // Rounded to one decimal, halves away from zero: frame 1 of 3 gives 33.3,
                        // frame 1 of 8 gives 12.5. With FrameCount zero and a frame above zero the
                        // double division yields infinity, not an exception.
                        Percentage = Math.Round(CurrentFrame * 100.0 / FrameCount, 1, MidpointRounding.AwayFromZero);

                        // The Percentage setter has already notified when the value changed; this
                        // extra call raises it again even when the rounded value is unchanged.
                        NotifyOfPropertyChange(nameof(Percentage));
                    }
                }
            }
        }

        private int frameCount;

        /// <summary>
        /// Gets or sets the frame count.
        /// </summary>
        /// <value>
        /// The frame count.
        /// </value>
        public int FrameCount
        {
            get => frameCount;
            set
            {
                if (frameCount == value)
                {
                    return;
                }

                frameCount = value;
                NotifyOfPropertyChange(nameof(FrameCount));
            }
        }

        private string text;

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text
        {
            get => text;
            set
            {
                // Ordinal comparison, so strings differing only in case or culture still count as
                // changes.
                if (string.Equals(text, value, StringComparison.Ordinal))
                {
                    return;
                }

                text = value;
                NotifyOfPropertyChange(nameof(Text));
            }
        }

        private string fullName;

        /// <summary>
        /// Gets or sets the full name.
        /// </summary>
        /// <value>
        /// The full name.
        /// </value>
        public string FullName
        {
            get => fullName;
            set
            {
                if (string.Equals(fullName, value, StringComparison.Ordinal))
                {
                    return;
                }

                fullName = value;
                NotifyOfPropertyChange(nameof(FullName));
            }
        }

        private int id;

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public int Id
        {
            get => id;
            set
            {
                if (id == value)
                {
                    return;
                }

                id = value;
                NotifyOfPropertyChange(nameof(Id));
            }
        }

        private bool isIndeterminate;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is indeterminate.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is indeterminate; otherwise, <c>false</c>.
        /// </value>
        public bool IsIndeterminate
        {
            get => isIndeterminate;
            set
            {
                if (isIndeterminate == value)
                {
                    return;
                }

                isIndeterminate = value;
                NotifyOfPropertyChange(nameof(IsIndeterminate));
            }
        }

        private string status;

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string Status
        {
            get => status;
            set
            {
                // Compared ordinally against the Processing name in the CurrentFrame setter, so
                // the spelling and case must match exactly.
                if (string.Equals(status, value, StringComparison.Ordinal))
                {
                    return;
                }

                status = value;
                NotifyOfPropertyChange(nameof(Status));
            }
        }

        private long sizeInBytes;

        /// <summary>
        /// Gets or sets the size in bytes.
        /// </summary>
        /// <value>
        /// The size in bytes.
        /// </value>
        public long SizeInBytes
        {
            get => sizeInBytes;
            set
            {
                if (sizeInBytes == value)
                {
                    return;
                }

                sizeInBytes = value;
                NotifyOfPropertyChange(nameof(SizeInBytes));
            }
        }

        private string outputFilename;

        /// <summary>
        /// Gets or sets the output filename.
        /// </summary>
        /// <value>
        /// The output filename.
        /// </value>
        public string OutputFilename
        {
            get => outputFilename;
            set
            {
                if (string.Equals(outputFilename, value, StringComparison.Ordinal))
                {
                    return;
                }

                outputFilename = value;
                NotifyOfPropertyChange(nameof(OutputFilename));
            }
        }

        private string outputPath;

        /// <summary>
        /// Gets or sets the output path.
        /// </summary>
        /// <value>
        /// The output path.
        /// </value>
        public string OutputPath
        {
            get => outputPath;
            set
            {
                if (string.Equals(outputPath, value, StringComparison.Ordinal))
                {
                    return;
                }

                outputPath = value;
                NotifyOfPropertyChange(nameof(OutputPath));
            }
        }

        private string outputType;

        /// <summary>
        /// Gets or sets the type of the output.
        /// </summary>
        /// <value>
        /// The type of the output.
        /// </value>
        public string OutputType
        {
            get => outputType;
            set
            {
                if (string.Equals(outputType, value, StringComparison.Ordinal))
                {
                    return;
                }

                outputType = value;
                NotifyOfPropertyChange(nameof(OutputType));
            }
        }

        private bool copiedToClipboard;

        /// <summary>
        /// Gets or sets a value indicating whether [copied to clipboard].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [copied to clipboard]; otherwise, <c>false</c>.
        /// </value>
        public bool CopiedToClipboard
        {
            get => copiedToClipboard;
            set
            {
                if (copiedToClipboard == value)
                {
                    return;
                }

                copiedToClipboard = value;
                NotifyOfPropertyChange(nameof(CopiedToClipboard));
            }
        }

        private Exception copyTaskException;

        /// <summary>
        /// Gets or sets the copy task exception.
        /// </summary>
        /// <value>
        /// The copy task exception.
        /// </value>
        public Exception CopyTaskException
        {
            get => copyTaskException;
            set
            {
                // Exceptions are compared by reference; a new exception with the same message
                // still notifies.
                if (object.Equals(copyTaskException, value))
                {
                    return;
                }

                copyTaskException = value;
                NotifyOfPropertyChange(nameof(CopyTaskException));
            }
        }

        private bool commandExecuted;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is command executed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is command executed; otherwise, <c>false</c>.
        /// </value>
        public bool CommandExecuted
        {
            get => commandExecuted;
            set
            {
                if (commandExecuted == value)
                {
                    return;
                }

                commandExecuted = value;
                NotifyOfPropertyChange(nameof(CommandExecuted));
            }
        }

        private Exception commandTaskException;

        /// <summary>
        /// Gets or sets the command task exception.
        /// </summary>
        /// <value>
        /// The command task exception.
        /// </value>
        public Exception CommandTaskException
        {
            get => commandTaskException;
            set
            {
                if (object.Equals(commandTaskException, value))
                {
                    return;
                }

                commandTaskException = value;
                NotifyOfPropertyChange(nameof(CommandTaskException));
            }
        }

        private string command;

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public string Command
        {
            get => command;
            set
            {
                if (string.Equals(command, value, StringComparison.Ordinal))
                {
                    return;
                }

                command = value;
                NotifyOfPropertyChange(nameof(Command));
            }
        }

        private string commandOutput;

        /// <summary>
        /// Gets or sets the command output.
        /// </summary>
        /// <value>
        /// The command output.
        /// </value>
        public string CommandOutput
        {
            get => commandOutput;
            set
            {
                if (string.Equals(commandOutput, value, StringComparison.Ordinal))
                {
                    return;
                }

                commandOutput = value;
                NotifyOfPropertyChange(nameof(CommandOutput));
            }
        }
    }
}
