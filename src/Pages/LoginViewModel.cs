/*
 * Checks are run by the injected validator, and CanLogin tracks them through Stylet's validation
 * state. Server replies are JSON, read with JsonElement. Every failure path sets ErrorMsg and
 * keeps the screen open. Only a reply with success true stores the credentials in UserConfig and
 * closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages
{
    /// <summary>
    /// Phone login: a code is sent to TelNum, and Login trades it for the user id and open key,
    /// then loads the user info and closes.
    /// </summary>
    public class LoginViewModel : Screen
    {
        private string telNum;
        private string code;
        private string errorMsg;

        public LoginViewModel(IModelValidator<LoginViewModel> validator) : base(validator)
        {
        }

        public string TelNum
        {
            get => telNum;
            set
            {
                if (string.Equals(telNum, value, StringComparison.Ordinal)) return;
                telNum = value;
                OnPropertyChanged(nameof(TelNum));
                // A new number re-evaluates CanSendCode, which enables or disables the send
                // button.
                NotifyOfPropertyChange(() => CanSendCode);
            }
        }

        public string Code
        {
            get => code;
            set
            {
                if (string.Equals(code, value, StringComparison.Ordinal)) return;
                code = value;
                OnPropertyChanged(nameof(Code));
            }
        }

        public string ErrorMsg
        {
            get => errorMsg;
            set
            {
                if (string.Equals(errorMsg, value, StringComparison.Ordinal)) return;
                errorMsg = value;
                OnPropertyChanged(nameof(ErrorMsg));
            }
        }

        public Action Close { get; set; }

        protected override void OnValidationStateChanged(IEnumerable<string> changedProperties)
        {
            base.OnValidationStateChanged(changedProperties);
            // Any validation change re-evaluates the Login guard.
            NotifyOfPropertyChange(() => CanLogin);
        }

        public bool CanLogin => !HasErrors;

        public bool CanSendCode => !string.IsNullOrEmpty(TelNum);

        public async Task SendCode()
        {
            // Only the success flag matters; the reply body is ignored. An empty ErrorMsg clears
            // an earlier error.
            var (success, _) = await UrlHelp.GetAsync($"{UrlHelp.BaseUrl}?class=User&type=SendCode&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&mobile={TelNum}");
            ErrorMsg = success ? "" : "验证码发送失败";
        }

        public async Task Login()
        {
            // Runs all rules. On any error, validation marks the fields and no request is sent.
            if (!Validate()) return;
            var (success, content) = await UrlHelp.GetAsync($"{UrlHelp.BaseUrl}?class=User&type=Login&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&mobile={TelNum}&code={Code}");
            // On a failed request the value stays default. The short-circuit below keeps
            // GetProperty from being called on it.
            var value = success ? JsonSerializer.Deserialize<JsonElement>(content) : default;
            if (!success || !value.GetProperty("success").GetBoolean())
            {
                // Shows the server's msg when the reply carries one. Otherwise, including a failed
                // request, it shows a fixed failure text.
                ErrorMsg = success && value.TryGetProperty("msg", out var msg) ? msg.GetString() : "登录失败";
                return;
            }

            var result = value.GetProperty("result");
            UserConfig.Instance.Uid = result.GetProperty("user_id").GetString();
            UserConfig.Instance.OpenKey = result.GetProperty("open_key").GetString();
            UserConfig.Instance.Phone = TelNum;
            // The user info is loaded before Close, so the caller sees complete data once the
            // screen closes.
            await UrlHelp.GetUserInfonAsync(UserConfig.Instance.Uid);
            Close?.Invoke();
        }

        public void Cancel()
        {
            // Closes without touching UserConfig.
            Close?.Invoke();
        }
    }
}
