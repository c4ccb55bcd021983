using GifMake.Util;
using Gma.System.MouseKeyHook;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;

namespace GifMake.Pages
{
    public partial class MainViewModel
    {
        private IKeyboardMouseEvents _hook;
        private RecorderViewModel _recorder;

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            RegisterHotkeys();
        }

        /// <summary>
        /// Installs the global hook again; the shortcuts are read from Config on every key, so a
        /// saved change applies right away.
        /// </summary>
        private void RegisterHotkeys()
        {
            _hook?.Dispose();
            _hook = Hook.GlobalEvents();
            _hook.KeyDown += Hook_KeyDown;
            // The recorder marks frames taken while a button is held as clicked.
            _hook.MouseDown += (s, e) => { if (_recorder != null) _recorder.RecordClicked = true; };
            _hook.MouseUp += (s, e) => { if (_recorder != null) _recorder.RecordClicked = false; };
        }

        private void Hook_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only a recorder whose window is still open takes the shortcuts.
            if (_recorder?.View is not Window { IsVisible: true }) return;

            if (IsHotKey(Config.Instance.StartPauseShortcut, e.KeyData))
                _recorder.RecordPauseCommand();
            else if (IsHotKey(Config.Instance.StopShortcut, e.KeyData) && _recorder.CanStopCommand)
                _ = _recorder.StopCommand();
            else if (IsHotKey(Config.Instance.DiscardShortcut, e.KeyData) && _recorder.CanDiscardCommand)
                _recorder.DiscardCommand();
        }

        private static bool IsHotKey(HotKey hotKey, Keys keyData)
        {
            if (hotKey == null) return false;
            var modifiers = ModifierKeys.None;
            if (keyData.HasFlag(Keys.Control)) modifiers |= ModifierKeys.Control;
            if (keyData.HasFlag(Keys.Shift)) modifiers |= ModifierKeys.Shift;
            if (keyData.HasFlag(Keys.Alt)) modifiers |= ModifierKeys.Alt;
            return hotKey.Key == KeyInterop.KeyFromVirtualKey((int)(keyData & Keys.KeyCode)) && hotKey.ModifierKeys == modifiers;
        }
    }
}
