/*
 * Three small dialog view models. Each Close calls the CloseAction set by whoever shows the
 * dialog. The VIP notice reads its text from UserConfig, and About reads it from Config.
 */
using System;
using GifMake.Util;
using Stylet;

namespace GifMake.Pages
{
    /// <summary>
    /// Notice for a lifetime member (PackDay above 4000), who has no package left to buy.
    /// </summary>
    public class NDVipViewModel : Screen
    {
        /// <summary>
        /// Read when bound. Nothing raises a change notification, so later UserConfig changes are
        /// not shown.
        /// </summary>
        public string NickName => UserConfig.Instance.Nickname;

        public string ExpireText => UserConfig.Instance.ETime;

        public Action CloseAction { get; set; }

        public void Close()
        {
            CloseAction?.Invoke();
        }
    }

    public class ContactViewModel : Screen
    {
        public Action CloseAction { get; set; }

        public void Close()
        {
            CloseAction?.Invoke();
        }
    }

    public class AboutViewModel : Screen
    {
        public string Version => Config.Version;

        public Action CloseAction { get; set; }

        public void Close()
        {
            CloseAction?.Invoke();
        }
    }
}
