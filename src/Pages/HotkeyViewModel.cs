/*
 * Backs the hotkey settings dialog. The three HotKey properties load from Config.Instance on
 * construction, and each assignment re-runs the injected validator so that duplicate combinations
 * block saving. When errors change, the validation hook raises CanSave, which enables or disables
 * the Save action. Save writes the keys back to Config, persists it and publishes a
 * KeyHook/ResetReg message if any key changed. It then sets DialogResult and invokes CloseAction,
 * while Cancel only invokes CloseAction.
 */
using FluentValidation;
using GifMake.Util;
using MahApps.Metro.Controls;
using Stylet;
using System;
using System.Windows;

namespace GifMake.Pages
{
    public class HotkeyViewModel : Screen
    {
        /// <summary>
        /// Static, so every instance shares the aggregator of the most recently constructed one;
        /// only Save reads it.
        /// </summary>
        private static IEventAggregator _event;

        #region 热键属性

        private HotKey _startPauseShortcut;
        private HotKey _stopShortcut;
        private HotKey _discardShortcut;
        private bool? _dialogResult;
        private Action _closeAction;

        public HotKey StartPauseShortcut
        {
            get => _startPauseShortcut;
            set
            {
                // Skipping equal values avoids redundant change notifications and validation
                // passes.
                if (Equals(_startPauseShortcut, value))
                    return;
                _startPauseShortcut = value;
                OnPropertyChanged(nameof(StartPauseShortcut));
                // Each rule compares against the other two, so all three are checked again.
                Validate();
            }
        }

        public HotKey StopShortcut
        {
            get => _stopShortcut;
            set
            {
                if (Equals(_stopShortcut, value))
                    return;
                _stopShortcut = value;
                OnPropertyChanged(nameof(StopShortcut));
                Validate();
            }
        }

        public HotKey DiscardShortcut
        {
            get => _discardShortcut;
            set
            {
                if (Equals(_discardShortcut, value))
                    return;
                _discardShortcut = value;
                OnPropertyChanged(nameof(DiscardShortcut));
                Validate();
            }
        }

        #endregion 热键属性

        /// <summary>
        /// The setters run Validate during construction, so the dialog opens with any duplicates
        /// already flagged; _event is assigned afterwards, which works because only Save reads it.
        /// </summary>
        public HotkeyViewModel(IEventAggregator events, IModelValidator<HotkeyViewModel> validator) : base(validator)
        {
            ///以前保存的热键
            StartPauseShortcut = Config.Instance.StartPauseShortcut;
            StopShortcut = Config.Instance.StopShortcut;
            DiscardShortcut = Config.Instance.DiscardShortcut;
            _event = events;
        }

        protected override void OnValidationStateChanged(System.Collections.Generic.IEnumerable<string> changedProperties)
        {
            base.OnValidationStateChanged(changedProperties);
            // Stylet re-queries the CanSave guard after this notification, so the Save action
            // follows HasErrors.
            NotifyOfPropertyChange(() => CanSave);
        }

        public bool CanSave
        {
            get { return !HasErrors; }
        }

        public void Save()
        {
            // Changes are detected by reference, so assigning any new HotKey instance counts as a
            // change even when it holds the same keys as the stored one.
            bool IsChange = false;
            //判断热键是否被修改使用
            if (!ReferenceEquals(Config.Instance.StartPauseShortcut, StartPauseShortcut) ||
                !ReferenceEquals(Config.Instance.StopShortcut, StopShortcut) ||
                !ReferenceEquals(Config.Instance.DiscardShortcut, DiscardShortcut))
            {
                IsChange = true;
            }

            Config.Instance.StartPauseShortcut = StartPauseShortcut;
            Config.Instance.StopShortcut = StopShortcut;
            Config.Instance.DiscardShortcut = DiscardShortcut;

            Config.Save();

            //更改了热键。发消息让平台重新安装
            if (IsChange)
            {
                _event.Publish(new MsgHandle { Do = "KeyHook", Data = "ResetReg" });
            }

            // Only Save sets DialogResult; Cancel leaves it as it was, which is null unless it was
            // set earlier.
            DialogResult = true;

            // The dialog's host supplies CloseAction; when it is unset, neither Save nor Cancel
            // closes anything.
            CloseAction?.Invoke();
        }

        public void Cancel()
        {
            CloseAction?.Invoke();
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                if (Nullable.Equals(DialogResult, value))
                    return;
                _dialogResult = value;
                OnPropertyChanged(nameof(DialogResult));
            }
        }

        public Action CloseAction
        {
            get => _closeAction;
            set
            {
                if (Equals(_closeAction, value))
                    return;
                _closeAction = value;
                OnPropertyChanged(nameof(CloseAction));
            }
        }
    }
}
