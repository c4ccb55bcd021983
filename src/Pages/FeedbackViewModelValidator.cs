/*
 * Validates feedback input: Key and Cont must each be non-null, and both rules report the same
 * fixed message.
 */
using FluentValidation;

namespace GifMake.Pages
{
    public class FeedbackViewModelValidator : AbstractValidator<FeedbackViewModel>
    {
        public FeedbackViewModelValidator()
        {
            this.RuleFor(x => x.Key).NotNull().WithMessage("必填");

            this.RuleFor(x => x.Cont).NotNull().WithMessage("必填");
        }
    }
}
