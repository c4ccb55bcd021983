using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GifMake.Util;
using Xunit;

namespace GifMake.Tests
{
    public class UserTests
    {
        private static readonly string UserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "user.ini");

        [Fact]
        public void AesRoundTripsAndHidesText()
        {
            var secret = AesUtil.Encrypt("{\"Uid\":\"42\"}", "");
            Assert.DoesNotContain("Uid", secret);
            Assert.Equal("{\"Uid\":\"42\"}", AesUtil.Decrypt(secret, ""));
            Assert.ThrowsAny<Exception>(() => AesUtil.Decrypt(secret, "other"));
        }

        [Fact]
        public async Task LoginReadsUserInfoFromServerAndSavesItEncrypted()
        {
            using var listener = new HttpListener();
            var port = 18000 + Environment.ProcessId % 1000;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string query = null;
            _ = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                query = ctx.Request.Url.Query;
                var body = Encoding.UTF8.GetBytes("{\"success\":true,\"result\":{\"is_package\":true,\"pack_day\":0,\"end_time\":\"0\",\"photo\":\"\",\"open_id\":\"o1\",\"username\":\"tester\"}}");
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            });
            UrlHelp.BaseUrl = $"http://127.0.0.1:{port}/index.php";

            Assert.True(await UrlHelp.GetUserInfonAsync("u1"));

            Assert.Contains("user_id=u1", query);
            Assert.True(UserConfig.Instance.IsLogin);
            Assert.Equal("tester", UserConfig.Instance.Nickname);
            Assert.False(UserConfig.Instance.IsVip);
            var stored = AesUtil.Decrypt(File.ReadAllText(UserFile), "");
            Assert.Contains("tester", stored);
        }

        [Fact]
        public async Task UnreachableServerLeavesUserLoggedOut()
        {
            UrlHelp.BaseUrl = "http://127.0.0.1:1/index.php";
            UserConfig.Delete();
            Assert.False(await UrlHelp.GetUserInfonAsync("u2"));
            Assert.False(UserConfig.Instance.IsLogin);
        }
    }
}
