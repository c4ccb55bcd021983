/*
 * UpdateView only loads its XAML. UpdateViewModel holds whether a newer version exists, its
 * version text and a dialog result, and closes through a CloseAction set by whoever shows it.
 */
using System.Windows.Controls;
using Stylet;

namespace GifMake.Pages {

    public partial class UpdateView : UserControl  {
        public UpdateView() {
            InitializeComponent();
        }
    }

    public class UpdateViewModel : Screen {
        public bool NewVer {
            get => _newVer;
            set {
                if (_newVer == value)
                    return;
                _newVer = value;
                NotifyOfPropertyChange(nameof(NewVer));
            }
        }

        public bool? DialogResult {
            get => _dialogResult;
            set {
                if (Equals(_dialogResult, value))
                    return;
                _dialogResult = value;
                NotifyOfPropertyChange(nameof(DialogResult));
            }
        }

        public string NewVersion {
            get => _newVersion;
            set {
                if (string.Equals(_newVersion, value, System.StringComparison.Ordinal))
                    return;
                _newVersion = value;
                NotifyOfPropertyChange(nameof(NewVersion));
            }
        }

        public System.Action CloseAction {
            get => _closeAction;
            set {
                if (Equals(_closeAction, value))
                    return;
                _closeAction = value;
                NotifyOfPropertyChange(nameof(CloseAction));
            }
        }
        private bool _newVer;
        private bool? _dialogResult;
        private string _newVersion;
        private System.Action _closeAction;

        /// <summary>
        /// Closes without touching DialogResult, so the result stays null unless NowUpdate already
        /// set it.
        /// </summary>
        public void Close() => _closeAction?.Invoke();

        /// <summary>
        /// DialogResult is set to true before closing so the caller sees it once the close action
        /// runs.
        /// </summary>
        public void NowUpdate() {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
