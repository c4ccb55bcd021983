using System;
using System.IO;
using System.Threading.Tasks;
using GifMake.Server;
using GifMake.Util;
using Xunit;

namespace GifMake.Tests
{
    [Collection("Server")]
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
            UserConfig.Delete();
            StubServer.Login("u1", "tester", 0);

            Assert.True(await UrlHelp.GetUserInfonAsync("u1"));

            Assert.True(UserConfig.Instance.IsLogin);
            Assert.Equal("tester", UserConfig.Instance.Nickname);
            Assert.Equal("ou1", UserConfig.Instance.OpenId);
            Assert.False(UserConfig.Instance.IsVip);
            var stored = AesUtil.Decrypt(File.ReadAllText(UserFile), "");
            Assert.Contains("tester", stored);
        }

        [Fact]
        public async Task MemberIsVipAndRenewalIsNoticed()
        {
            UserConfig.Delete();
            StubServer.Login("vip", "会员", 90);
            UserConfig.Instance.Uid = "vip";

            Assert.True(await UrlHelp.GetUserInfonAsync());
            Assert.True(UserConfig.Instance.IsVip);
            Assert.Equal(90, UserConfig.Instance.PackDay);
            Assert.False(await UrlHelp.CheckUserInfonAsync());

            StubServer.Login("vip", "会员", 455);
            Assert.True(await UrlHelp.CheckUserInfonAsync());
            Assert.True(Convert.ToInt64(UserConfig.Instance.EndTime) > DateTimeOffset.UtcNow.AddDays(400).ToUnixTimeSeconds());
        }

        [Fact]
        public async Task LoggedOutUserIsNoLongerKnown()
        {
            StubServer.Login("u2", "tester", 0);
            Assert.True(await UrlHelp.GetUserInfonAsync("u2"));

            UserConfig.Delete();
            await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=WeChat&type=Logout&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id=u2&open_key=");

            Assert.False(await UrlHelp.GetUserInfonAsync("u2"));
            Assert.False(UserConfig.Instance.IsLogin);
        }

        [Fact]
        public async Task UnreachableServerLeavesUserLoggedOut()
        {
            UrlHelp.BaseUrl = "http://127.0.0.1:1/index.php";
            try
            {
                UserConfig.Delete();
                Assert.False(await UrlHelp.GetUserInfonAsync("u2"));
                Assert.False(UserConfig.Instance.IsLogin);
            }
            finally
            {
                UrlHelp.BaseUrl = ServerFixture.BaseUrl;
            }
        }
    }
}
