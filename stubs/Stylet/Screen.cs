// Stand-in for Stylet's Screen and its validation: lifecycle hooks called by the window and view
// managers, and errors from an IModelValidator shown through INotifyDataErrorInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Stylet
{
    public interface IModelValidator
    {
        void Initialize(object subject);

        Task<IEnumerable<string>> ValidatePropertyAsync(string propertyName);

        Task<Dictionary<string, IEnumerable<string>>> ValidateAllPropertiesAsync();
    }

    public interface IModelValidator<in T> : IModelValidator
    {
    }

    public class Screen : PropertyChangedBase, INotifyDataErrorInfo
    {
        private readonly IModelValidator _validator;
        private readonly Dictionary<string, string[]> _errors = new Dictionary<string, string[]>();
        private bool _activated;

        public Screen() { }

        public Screen(IModelValidator validator)
        {
            _validator = validator;
            _validator?.Initialize(this);
        }

        public UIElement View { get; private set; }

        /// <summary>
        /// Set by the window manager: closes the window that shows this screen.
        /// </summary>
        internal Action<bool?> CloseCallback { get; set; }

        internal void AttachView(UIElement view)
        {
            View = view;
            if (view is FrameworkElement element)
                element.Loaded += (s, e) => OnViewLoaded();
        }

        /// <summary>
        /// This stub has only the first-activation hook. Stylet's Screen also calls OnActivate on
        /// every activation and has OnDeactivate.
        /// </summary>
        internal void Activate()
        {
            if (_activated) return;
            _activated = true;
            OnInitialActivate();
        }

        internal void Close() => OnClose();

        protected virtual void OnInitialActivate() { }

        protected virtual void OnViewLoaded() { }

        protected virtual void OnClose() { }

        public void RequestClose(bool? dialogResult = null) => CloseCallback?.Invoke(dialogResult);

        #region Validation
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => _errors.Values.Any(e => e.Length > 0);

        public IEnumerable GetErrors(string propertyName) =>
            _errors.TryGetValue(propertyName ?? "", out var errors) ? errors : Array.Empty<string>();

        /// <summary>
        /// Validates every property; true when none has an error.
        /// </summary>
        public bool Validate()
        {
            if (_validator == null) return true;
            var results = _validator.ValidateAllPropertiesAsync().GetAwaiter().GetResult();
            var changed = _errors.Keys.Union(results.Keys).ToList();
            _errors.Clear();
            foreach (var pair in results)
                _errors[pair.Key] = pair.Value?.ToArray() ?? Array.Empty<string>();
            RaiseErrorsChanged(changed);
            return !HasErrors;
        }

        public override void OnPropertyChanged(string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);
            // Every changed property is validated again, as the user types.
            if (_validator == null || string.IsNullOrEmpty(propertyName) || propertyName == nameof(HasErrors) || propertyName.StartsWith("Can"))
                return;
            // Validation here blocks on each changed property and skips names starting with "Can".
            // Stylet's ValidatingModelBase instead validates asynchronously, and only while
            // AutoValidate is on.
            var errors = _validator.ValidatePropertyAsync(propertyName).GetAwaiter().GetResult()?.ToArray() ?? Array.Empty<string>();
            _errors.TryGetValue(propertyName, out var old);
            if ((old ?? Array.Empty<string>()).SequenceEqual(errors)) return;
            _errors[propertyName] = errors;
            RaiseErrorsChanged(new[] { propertyName });
        }

        protected virtual void OnValidationStateChanged(IEnumerable<string> changedProperties) { }

        private void RaiseErrorsChanged(IList<string> changedProperties)
        {
            foreach (var name in changedProperties)
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(name));
            OnValidationStateChanged(changedProperties);
            NotifyOfPropertyChange(nameof(HasErrors));
        }
        #endregion
    }
}
