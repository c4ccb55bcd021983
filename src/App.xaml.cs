/*
 * Starts the WPF application, then hands control to the Stylet bootstrapper.
 */
using System.Windows;

namespace GifMake
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new Bootstrapper().Start();
        }
    }
}
