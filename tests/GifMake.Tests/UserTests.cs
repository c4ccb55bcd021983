/*
 * Tests login and membership against StubServer, using the UserConfig singleton, which is saved
 * encrypted to a file under the local application data folder. That state and the stub's users are
 * shared, so most tests call UserConfig.Delete first. Running in the "Server" collection gives
 * these tests the fixture's running stub and keeps them from running alongside ServerTests.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using GifMake.Server;
using GifMake.Util;
using Xunit;

namespace GifMake.Tests
{
    [Collection("Server")]
    public class UserTests
    {
        /// <summary>
        /// This is the file the test reads directly to check what UserConfig wrote.
        /// </summary>
        private static readonly string UserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "user.ini");

        [Fact]
        public void AesRoundTripsAndHidesText()
        {
            // The encrypted text must not show the plain field name. Decrypting with the same
            // second argument restores the text, and decrypting with a different one must throw.
            var secret = AesUtil.Encrypt("{\"Uid\":\"42\"}", "");
            Assert.DoesNotContain("Uid", secret);
            Assert.Equal("{\"Uid\":\"42\"}", AesUtil.Decrypt(secret, ""));
            Assert.ThrowsAny<Exception>(() => AesUtil.Decrypt(secret, "other"));
        }

        /// <summary>
        /// The requests LoginViewModel makes: send a code, a wrong code is refused, the right one
        /// gives the user id, whose info is then read and saved encrypted.
        /// </summary>
        [Fact]
        public async Task PhoneLoginReadsUserInfoAndSavesItEncrypted()
        {
            UserConfig.Delete();
            // The URL ends with "code=" so that a wrong code and the issued code can each be
            // appended.
            var login = $"{UrlHelp.BaseUrl}?class=User&type=Login&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&mobile=13800138000&code=";
            Assert.True((await UrlHelp.GetAsync($"{UrlHelp.BaseUrl}?class=User&type=SendCode&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&mobile=13800138000")).Item1);

            var refused = JsonDocument.Parse((await UrlHelp.GetAsync(login + "0000x")).Item2).RootElement;
            Assert.False(refused.GetProperty("success").GetBoolean());
            Assert.Equal("验证码错误", refused.GetProperty("msg").GetString());

            // StubServer.Codes holds the code the stub issued for this number when SendCode was
            // called.
            var result = JsonDocument.Parse((await UrlHelp.GetAsync(login + StubServer.Codes["13800138000"])).Item2).RootElement.GetProperty("result");
            Assert.True(await UrlHelp.GetUserInfonAsync(result.GetProperty("user_id").GetString()));

            Assert.True(UserConfig.Instance.IsLogin);
            Assert.Equal("13800138000", UserConfig.Instance.Nickname);
            Assert.Equal("om13800138000", UserConfig.Instance.OpenId);
            Assert.False(UserConfig.Instance.IsVip);
            var stored = AesUtil.Decrypt(File.ReadAllText(UserFile), "");
            Assert.Contains("13800138000", stored);
        }

        /// <summary>
        /// Payments never complete on the stand-in, so a member is made here, by the tests alone.
        /// </summary>
        private static void AddUser(string id, string name, int packDay)
        {
            // EndTime is the current time plus packDay days, in Unix seconds. A packDay of 0 gives
            // an EndTime of 0, a user with no membership.
            StubServer.Users[id] = new StubServer.User(name, packDay, packDay > 0 ? DateTimeOffset.UtcNow.AddDays(packDay).ToUnixTimeSeconds() : 0);
        }

        [Fact]
        public async Task MemberIsVipAndRenewalIsNoticed()
        {
            UserConfig.Delete();
            AddUser("vip", "会员", 90);
            UserConfig.Instance.Uid = "vip";

            Assert.True(await UrlHelp.GetUserInfonAsync());
            Assert.True(UserConfig.Instance.IsVip);
            Assert.Equal(90, UserConfig.Instance.PackDay);
            // Nothing has changed on the server since the last read, so CheckUserInfonAsync
            // returns false. After the membership is renewed to 455 days it returns true, and the
            // stored end time moves past 400 days from now.
            Assert.False(await UrlHelp.CheckUserInfonAsync());

            AddUser("vip", "会员", 455);
            Assert.True(await UrlHelp.CheckUserInfonAsync());
            Assert.True(Convert.ToInt64(UserConfig.Instance.EndTime) > DateTimeOffset.UtcNow.AddDays(400).ToUnixTimeSeconds());
        }

        [Fact]
        public async Task LoggedOutUserIsNoLongerKnown()
        {
            AddUser("u2", "tester", 0);
            Assert.True(await UrlHelp.GetUserInfonAsync("u2"));

            UserConfig.Delete();
            // The local state is deleted first, and then the stub is told to log the user out.
            // After that the user id is no longer recognised.
            await UrlHelp.GetAsync(UrlHelp.BaseUrl + $"?class=WeChat&type=Logout&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id=u2&open_key=");

            Assert.False(await UrlHelp.GetUserInfonAsync("u2"));
            Assert.False(UserConfig.Instance.IsLogin);
        }

        [Fact]
        public async Task UnreachableServerLeavesUserLoggedOut()
        {
            // Nothing normally listens on loopback port 1, so the request fails. The finally block
            // points UrlHelp back at the stub so later tests in the collection still reach it.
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
