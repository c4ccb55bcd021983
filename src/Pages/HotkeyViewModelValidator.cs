/*
 * Validates the hotkey dialog so that no two of its three shortcuts share a combination. Each rule
 * renders its own HotKey and the other two with ToString. A rule passes when its text is null,
 * empty or whitespace, or differs from both others, so an unset key never conflicts. A failure
 * reports the 不能重复 message on the offending property.
 */
using FluentValidation;

namespace GifMake.Pages
{
    public class HotkeyViewModelValidator : AbstractValidator<HotkeyViewModel>
    {
        public HotkeyViewModelValidator()
        {
            RuleFor(x => x.StartPauseShortcut).Must((HotkeyViewModel rootObject, MahApps.Metro.Controls.HotKey v, FluentValidation.ValidationContext<HotkeyViewModel> context) =>
            {
                string StopShortcutStr = rootObject.StopShortcut?.ToString();
                string DiscardShortcutStr = rootObject.DiscardShortcut?.ToString();

                string ValStr = v?.ToString();
                // Example: if StartPause and Stop render as the same text, this rule and the Stop
                // rule both fail and both fields show the message, while Discard passes if its
                // text differs.
                return string.IsNullOrWhiteSpace(ValStr) || (ValStr != DiscardShortcutStr && ValStr != StopShortcutStr);
            }).WithMessage("不能重复");

            RuleFor(x => x.StopShortcut).Must((HotkeyViewModel rootObject, MahApps.Metro.Controls.HotKey v, FluentValidation.ValidationContext<HotkeyViewModel> context) =>
            {
                string DiscardShortcutStr = rootObject.DiscardShortcut?.ToString();
                string StartPauseShortcutStr = rootObject.StartPauseShortcut?.ToString();

                string ValStr = v?.ToString();
                return string.IsNullOrWhiteSpace(ValStr) || (ValStr != DiscardShortcutStr && ValStr != StartPauseShortcutStr);
            }).WithMessage("不能重复");

            RuleFor(x => x.DiscardShortcut).Must((HotkeyViewModel rootObject, MahApps.Metro.Controls.HotKey v, FluentValidation.ValidationContext<HotkeyViewModel> context) =>
            {
                string StopShortcutStr = rootObject.StopShortcut?.ToString();
                string StartPauseShortcutStr = rootObject.StartPauseShortcut?.ToString();
                string ValStr = v?.ToString();
                try
                {
                    return string.IsNullOrWhiteSpace(ValStr) || (ValStr != StopShortcutStr && ValStr != StartPauseShortcutStr);
                }
                catch (System.Exception)
                {
                    // An exception thrown inside this comparison counts as a duplicate.
                    return false;
                }
            }).WithMessage("不能重复");
        }
    }
}
