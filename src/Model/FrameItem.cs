/*
 * Model of one row in the frame list. Each setter stores the value and raises PropertyChanged only
 * when the new value differs, so setting the same value sends no notification.
 */
using Stylet;

namespace GifMake.Model
{
    /// <summary>
    /// One entry of the editor's frame list; FrameNumber is the frame's index in the project.
    /// </summary>
    public class FrameItem : PropertyChangedBase
    {
        private string _image;
        private int _delay;
        private int _frameNumber;
        private bool _isSelected;

        public string Image
        {
            get => _image;
            set
            {
                if (_image == value) return;
                _image = value;
                OnPropertyChanged();
            }
        }

        public int Delay
        {
            get => _delay;
            set
            {
                if (_delay == value) return;
                _delay = value;
                OnPropertyChanged();
            }
        }

        public int FrameNumber
        {
            get => _frameNumber;
            set
            {
                if (_frameNumber == value) return;
                _frameNumber = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The list row's two-way binding writes this when the user selects or deselects the row.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }
}
