using FluentValidation;
using GifMake.Pages;
using GifMake.Util;
using Stylet;
using StyletIoC;

namespace GifMake
{
    /// <summary>
    /// Starts the app on MainViewModel; view models that take an IModelValidator get the
    /// FluentValidation validator written for them.
    /// </summary>
    public class Bootstrapper : Bootstrapper<MainViewModel>
    {
        protected override void ConfigureIoC(IStyletIoCBuilder builder)
        {
            builder.Bind(typeof(IModelValidator<>), typeof(FluentModelValidator<>));
            builder.BindAllImplementations(typeof(IValidator<>), typeof(Bootstrapper).Assembly);
        }
    }
}
