/*
 * Adapts an IValidator<T> to Stylet's IModelValidator<T>. Initialize stores the view model. Both
 * validation methods then run the validator against it and return only the error messages.
 */
using FluentValidation;
using Stylet;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GifMake.Util
{
    /// <summary>
    /// Lets a FluentValidation validator check a view model for Stylet's validation.
    /// </summary>
    public class FluentModelValidator<T> : IModelValidator<T>
    {
        private readonly IValidator<T> _validator;
        private T _subject;

        public FluentModelValidator(IValidator<T> validator)
        {
            _validator = validator;
        }

        public void Initialize(object subject)
        {
            // Must be called before any validation. A subject that is not a T throws
            // InvalidCastException.
            _subject = (T)subject;
        }

        public async Task<IEnumerable<string>> ValidatePropertyAsync(string propertyName)
        {
            // IncludeProperties limits the run to that property's rules. An empty result means the
            // property is valid.
            var result = await _validator.ValidateAsync(_subject, o => o.IncludeProperties(propertyName));
            return result.Errors.Select(e => e.ErrorMessage);
        }

        public async Task<Dictionary<string, IEnumerable<string>>> ValidateAllPropertiesAsync()
        {
            var result = await _validator.ValidateAsync(_subject);
            // Errors are grouped by property name, so properties without errors have no key at
            // all.
            return result.Errors.GroupBy(e => e.PropertyName).ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage));
        }
    }
}
