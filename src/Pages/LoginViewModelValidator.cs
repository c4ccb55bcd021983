/*
 * Checks login input with FluentValidation: each field must be non-null and match its pattern, and
 * each failed check reports its own message.
 */
using FluentValidation;

namespace GifMake.Pages
{
    /// <summary>
    /// 登录模型验证器
    /// </summary>
    public class LoginViewModelValidator : AbstractValidator<LoginViewModel>
    {
        /// <summary>
        /// 构造函数,验证规则写在这(不要写逻辑)
        /// </summary>
        public LoginViewModelValidator()
        {
            // Accepts exactly 11 digits starting with 1.
            this.RuleFor(x => x.TelNum).NotNull().WithMessage("必填").Matches("^1\\d{10}$").WithMessage("手机号码不正确");
            this.RuleFor(x => x.Code).NotNull().WithMessage("必填").Matches("^[\\da-zA-Z]{4,6}$").WithMessage("验证码不正确");
        }
    }
}
