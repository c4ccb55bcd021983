using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages
{
    /// <summary>
    /// Feedback dialog: validated through the injected validator and posted as form fields, after
    /// which the dialog closes.
    /// </summary>
    public class FeedbackViewModel : Screen
    {
        /// <summary>
        /// Choices for the contact kind; the chosen entry becomes the prefix of the "key" field
        /// sent on submit.
        /// </summary>
        public List<string> KeyTypes { get; } = new ()
        {
            "QQ",
            "微信",
            "电话",
        };

        public FeedbackViewModel(IModelValidator<FeedbackViewModel> validator)
            : base(validator)
        {
        }

        /// <summary>
        /// CanSubmit depends on HasErrors, so its binding is refreshed every time validation
        /// results change.
        /// </summary>
        protected override void OnValidationStateChanged(IEnumerable<string> changedProperties)
        {
            base.OnValidationStateChanged(changedProperties);

            this.NotifyOfPropertyChange(() => this.CanSubmit);
        }

        /// <summary>
        /// Gets a value indicating whether this instance can submit.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can submit; otherwise, <c>false</c>.
        /// </value>
        public bool CanSubmit => !HasErrors;

        private bool? dialogResult;

        /// <summary>
        /// Gets or sets the dialog result.
        /// </summary>
        /// <value>
        /// The dialog result.
        /// </value>
        public bool? DialogResult
        {
            get => this.dialogResult;
            set
            {
                // Compared through the property, which reads the same field; setting the current
                // value, null included, raises nothing.
                if (DialogResult == value)
                {
                    return;
                }

                this.dialogResult = value;
                this.OnPropertyChanged(nameof(this.DialogResult));
            }
        }

        private System.Action closeAction;

        /// <summary>
        /// Gets or sets the close action.
        /// </summary>
        /// <value>
        /// The close action.
        /// </value>
        public System.Action CloseAction
        {
            get => this.closeAction;
            set
            {
                if (object.Equals(this.closeAction, value))
                {
                    return;
                }

                this.closeAction = value;
                this.OnPropertyChanged(nameof(this.CloseAction));
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Nothing happens when no close action has been assigned by the host.
            this.CloseAction?.Invoke();
        }

        private string key;

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public string Key
        {
            get => this.key;
            set
            {
                if (string.Equals(this.key, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.key = value;
                this.OnPropertyChanged(nameof(this.Key));
            }
        }

        private string keyType;

        /// <summary>
        /// Gets or sets the type of the key.
        /// </summary>
        /// <value>
        /// The type of the key.
        /// </value>
        public string KeyType
        {
            get => this.keyType;
            set
            {
                if (string.Equals(this.keyType, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.keyType = value;
                this.OnPropertyChanged(nameof(this.KeyType));
            }
        }

        private string cont;

        /// <summary>
        /// Gets or sets the cont.
        /// </summary>
        /// <value>
        /// The cont.
        /// </value>
        public string Cont
        {
            get => this.cont;
            set
            {
                if (string.Equals(this.cont, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.cont = value;
                this.OnPropertyChanged(nameof(this.Cont));
            }
        }

        public async Task Submit()
        {
            // Stops before any request if validation fails, so Key and Cont are non-null below.
            if (!this.Validate())
            {
                return;
            }

            // KeyType is not validated; when unset the key is sent with an empty prefix, as
            // ":value".
            var content = new Dictionary<string, string>
            {
                { "key", $"{KeyType}:{Key}" },
                { "content", Cont },
                { "class", "System" },
                { "type", "feedback" },
                { "token", "YOUR_FEEDBACK_TOKEN" },
                { "soft_type", UrlHelp.SoftType },
                { "user_id", UserConfig.Instance.Uid },
                { "version", Config.Version },
            };
            // Waits for the post; if it throws, the exception leaves Submit before the dialog
            // closes.
            await UrlHelp.PostAsync(UrlHelp.BaseUrl, content);
            CloseAction?.Invoke();
        }
    }
}
