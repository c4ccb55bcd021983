/*
 * VIPTipView only loads its XAML. VIPTipViewModel reports the user's choice through DialogResult
 * and closes through a CloseAction supplied by its caller.
 */
using System.Windows.Controls;
using Stylet;

namespace GifMake.Pages {

    public partial class VIPTipView : UserControl {

        public VIPTipView() {
            InitializeComponent();
        }
    }

    public class VIPTipViewModel : Screen {
        public System.Action CloseAction {
            get => _closeAction;
            set {
                if (Equals(_closeAction, value))
                    return;
                _closeAction = value;
                NotifyOfPropertyChange(nameof(CloseAction));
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
        private System.Action _closeAction;
        private bool? _dialogResult;

        public void Close() {
                DialogResult = false;
                CloseAction?.Invoke();
        }

        /// <summary>
        /// Close sets false, ChoicePackage sets true, and CloseX leaves DialogResult unchanged.
        /// Each then runs CloseAction if one is set.
        /// </summary>
        public void CloseX() {
            CloseAction?.Invoke();
        }

        public void ChoicePackage() {
            DialogResult = true;
            CloseAction?.Invoke();
        }
    }
}
