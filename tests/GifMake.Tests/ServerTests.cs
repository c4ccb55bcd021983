/*
 * Starts StubServer once on a free loopback port for every test class in the "Server" collection
 * and points UrlHelp.BaseUrl at it. The tests then build the same query strings the view models
 * build and read the JSON answers the same way. Because xUnit does not run tests of one collection
 * in parallel, the stub's static state (version, counters, users) is shared, but never by two
 * tests at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using GifMake.Server;
using GifMake.Util;
using Xunit;

namespace GifMake.Tests
{
    /// <summary>
    /// Starts the web service stand-in on a free 127.0.0.1 port and points the app at it.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// BaseUrl is kept here so a test that changes UrlHelp.BaseUrl can point it back at the
        /// stub afterwards.
        /// </summary>
        public static string BaseUrl { get; private set; }

        public ServerFixture()
        {
            // Binding to port 0 lets the OS choose a free port. The probe reads that port number
            // and stops so StubServer can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StubServer.Start(port);
            BaseUrl = UrlHelp.BaseUrl = $"http://127.0.0.1:{port}/index.php";
        }

        public void Dispose() => StubServer.Stop();
    }

    /// <summary>
    /// The name must match the [Collection("Server")] attribute on ServerTests and UserTests; that
    /// match is what lets them share one fixture.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Requests built inside the WPF view models, sent as they build them through UrlHelp, and
    /// read the way they read the answers.
    /// </summary>
    [Collection("Server")]
    public class ServerTests
    {
        private static async Task<JsonElement> GetJson(string query)
        {
            // The query must begin with "?". The token and soft_type are appended to every GET,
            // and the success that is asserted is the one UrlHelp reports, before the JSON body is
            // parsed.
            var (success, data) = await UrlHelp.GetAsync(UrlHelp.BaseUrl + query + "&token=YOUR_API_TOKEN&soft_type=" + UrlHelp.SoftType);
            Assert.True(success);
            return JsonSerializer.Deserialize<JsonElement>(data);
        }

        [Fact]
        public async Task PricesPayOrderAndPollingAnswerUnpaid()
        {
            var prices = await GetJson("?class=System&type=GetMemberPrice");
            Assert.True(prices.GetProperty("success").GetBoolean());
            // Plan ids arrive as strings and are converted to integers. Plans are keyed by name,
            // so two plans with the same name would make ToDictionary throw.
            var plans = prices.GetProperty("result").EnumerateArray().ToDictionary(x => x.GetProperty("name").GetString(), x => Convert.ToInt32(x.GetProperty("id").GetString()));
            Assert.All(new[] { "季度会员", "年度会员", "永久会员" }, x => Assert.Contains(x, plans.Keys));
            Assert.All(prices.GetProperty("result").EnumerateArray(), x => Assert.True(Convert.ToDouble(x.GetProperty("total_price").GetString()) > 0));

            // Orders the permanent plan by the id read from the price list above. The answer must
            // repeat that plan's name and id and carry a create_time greater than zero.
            var order = await GetJson($"?class=Qihu&type=pay&user_id=u1&pack_id={plans["永久会员"]}&packagename=&version=1.0.0.0&mac_id=");
            Assert.True(order.GetProperty("success").GetBoolean());
            Assert.True(order.GetProperty("create_time").GetInt64() > 0);
            Assert.Equal("永久会员", order.GetProperty("product_description").ToString());
            Assert.Equal(plans["永久会员"].ToString(), order.GetProperty("product_id").ToString());
            var outTradeNo = order.GetProperty("out_trade_no").GetString();

            var poll = await GetJson($"?class=Pays&type=Polling&out_trade_no={outTradeNo}&pay_type=GetAliPays");
            Assert.True(poll.TryGetProperty("success", out _));
            // Nothing pays for the order, so polling may answer but must not report the status
            // "success".
            Assert.NotEqual("success", poll.GetProperty("result").GetProperty("status").ToString());

            // Pack id 99 is not among the plans, so the order is refused with success false.
            var unknown = await GetJson("?class=Qihu&type=pay&user_id=u1&pack_id=99");
            Assert.False(unknown.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task UpgradeIsOfferedOnlyToOlderVersions()
        {
            // These static settings stay on the stub for later tests. The download URL is never
            // fetched; it only has to be echoed back.
            StubServer.Version = "2.0.0.0";
            StubServer.DownloadUrl = "http://127.0.0.1/GifMake_setup.exe";

            var update = await GetJson("?class=System&type=Upgrade&version=1.0.0.0&necessary=false");
            Assert.True(update.GetProperty("success").GetBoolean());
            Assert.False(update.GetProperty("necessary").GetBoolean());
            Assert.Equal("2.0.0.0", update.GetProperty("version").GetString());
            Assert.Equal(StubServer.DownloadUrl, update.GetProperty("url").GetString());

            // A client already at the offered version gets success false, meaning no upgrade.
            var none = await GetJson("?class=System&type=Upgrade&version=2.0.0.0&necessary=false");
            Assert.False(none.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task StatisticsCountsEachStart()
        {
            // The count is read before the request and compared after it, so earlier starts from
            // other tests do not matter.
            var before = StubServer.Statistics;
            await GetJson($"?class=System&type=OpenStatistics&version=1.0.0.0&mac_id={UrlHelp.MacId}");
            Assert.Equal(before + 1, StubServer.Statistics);
        }

        [Fact]
        public async Task FeedbackPostIsStored()
        {
            // Feedback is posted as form fields that carry the same class, type, token and
            // soft_type as the GET queries. The "&" inside the content has to arrive intact at the
            // stub.
            var content = new Dictionary<string, string>
            {
                { "key", "QQ:12345" },
                { "content", "录制时卡顿 & 闪退" },
                { "class", "System" },
                { "type", "feedback" },
                { "token", "YOUR_FEEDBACK_TOKEN" },
                { "soft_type", UrlHelp.SoftType },
                { "user_id", "u1" },
                { "version", "1.0.0.0" },
            };
            var (success, data) = await UrlHelp.PostAsync(UrlHelp.BaseUrl, content);
            Assert.True(success);
            Assert.True(JsonSerializer.Deserialize<JsonElement>(data).GetProperty("success").GetBoolean());
            Assert.Contains("录制时卡顿 & 闪退", StubServer.Feedback);
        }
    }
}
