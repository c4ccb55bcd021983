// Stands in for the product's web service (index.php, requests chosen by the query's class and
// type). Answers from in-memory state in the JSON shapes the app parses.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace GifMake.Server
{
    public static class StubServer
    {
        internal record User(string Name, int PackDay, long EndTime);

        /// <summary>
        /// Users by id. Everyone who logs in here starts with no package, as no payment completes.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, User> Users = new();
        internal static readonly ConcurrentDictionary<string, string> Codes = new();
        private static readonly (string Id, string Name, string Price)[] _packs =
        {
            ("1", "季度会员", "30"),
            ("2", "年度会员", "68"),
            ("3", "永久会员", "98"),
        };
        private static HttpListener _listener;
        private static int _statistics;
        private static int _orders;

        /// <summary>
        /// Version the upgrade check offers; only a client older than it is offered the update.
        /// </summary>
        public static string Version = "1.0.0.0";
        public static string DownloadUrl = "";
        public static int Statistics => _statistics;
        public static ConcurrentQueue<string> Feedback { get; } = new();

        public static void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(() => Serve(_listener));
        }

        public static void Stop()
        {
            _listener?.Close();
        }

        private static async Task Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var q = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
                if (ctx.Request.HasEntityBody)
                {
                    using var reader = new StreamReader(ctx.Request.InputStream);
                    q.Add(HttpUtility.ParseQueryString(await reader.ReadToEndAsync()));
                }

                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Reply(q)));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }

        private static object Reply(NameValueCollection q)
        {
            var fail = new { success = false };
            var ok = new { success = true };
            var userId = q["user_id"] ?? "";
            switch ($"{q["class"]}/{q["type"]}")
            {
                case "User/SendCode":
                    var sent = Random.Shared.Next(1000, 10000).ToString();
                    Codes[q["mobile"] ?? ""] = sent;
                    Console.WriteLine($"login code for {q["mobile"]}: {sent}");
                    return ok;
                case "User/Login":
                    var mobile = q["mobile"] ?? "";
                    if (!Codes.TryGetValue(mobile, out var expected) || expected != q["code"])
                    {
                        return new { success = false, msg = "验证码错误" };
                    }

                    Codes.TryRemove(mobile, out _);
                    var id = "m" + mobile;
                    Users.TryAdd(id, new User(mobile, 0, 0));
                    return new { success = true, result = new { user_id = id, open_key = Guid.NewGuid().ToString("N") } };
                case "WeChat/GetUserInfo":
                    if (!Users.TryGetValue(userId, out var user))
                    {
                        return fail;
                    }

                    return new
                    {
                        success = true,
                        result = new
                        {
                            is_package = user.PackDay > 0,
                            pack_day = user.PackDay,
                            end_time = user.EndTime.ToString(),
                            photo = "",
                            open_id = "o" + userId,
                            username = user.Name,
                        },
                    };
                case "WeChat/Logout":
                    return Users.TryRemove(userId, out _) ? ok : fail;
                case "System/OpenStatistics":
                    Interlocked.Increment(ref _statistics);
                    return ok;
                case "System/Upgrade":
                    if (!System.Version.TryParse(q["version"], out var client) || System.Version.Parse(Version) <= client)
                    {
                        return fail;
                    }

                    return new { success = true, necessary = false, version = Version, url = DownloadUrl };
                case "System/GetMemberPrice":
                    return new { success = true, result = Array.ConvertAll(_packs, x => new { id = x.Id, name = x.Name, total_price = x.Price }) };
                case "Qihu/pay":
                    var pack = Array.Find(_packs, x => x.Id == q["pack_id"]);
                    if (pack.Id == null)
                    {
                        return fail;
                    }

                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    return new
                    {
                        success = true,
                        out_trade_no = $"GM{now}{Interlocked.Increment(ref _orders)}",
                        create_time = now,
                        product_description = pack.Name,
                        product_id = pack.Id,
                    };
                case "Pays/Polling":
                    return new { success = true, result = new { status = "unpaid" } };
                case "System/feedback":
                    Feedback.Enqueue(q["content"]);
                    return ok;
                default:
                    return fail;
            }
        }
    }
}
