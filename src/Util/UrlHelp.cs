/*
 * Wraps HTTP GET and form POST calls that report a success flag plus response text, and uses them
 * to load the user's account details into UserConfig.Instance. Each request method creates its own
 * HttpClient, logs exceptions through LogWriter, and returns false with an empty string on an
 * exception or a non-success status. GetUserInfonAsync parses the JSON reply, downloads the
 * profile photo through GetImage, fills the shared config and saves it, while CheckUserInfonAsync
 * refreshes only the end time. GetRegistry and SetRegistry read and write values under one fixed
 * local-machine registry key, and Packagename is filled from GetRegistry during static field
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Win32;

namespace GifMake.Util
{
    /// <summary>
    /// 网络请求帮助类
    /// </summary>
    public class UrlHelp
    {
        /// <summary>
        /// The GIFMAKE_BASEURL environment variable overrides the default endpoint, and the
        /// user-info query strings below are appended to this value.
        /// </summary>
        public static string BaseUrl = Environment.GetEnvironmentVariable("GIFMAKE_BASEURL") ?? "http://open.api.example/index.php";
        public static string SoftType = "27";


        public static string MacId => "00:00:00:00:00:00";
        /// <summary>
        /// Interpolation turns GetRegistry's object result into text; it is empty when the key or
        /// value is missing or the read failed.
        /// </summary>
        public static string Packagename = $"{GetRegistry()}";

        /// <summary>
        /// 获取网络数据
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static (bool, string) Get(string url)
        {
            // Synchronous form of GetAsync that waits on each task's Result, so a failure arrives
            // wrapped in an AggregateException, which the catch below still handles.
            using var http = new HttpClient();

            try
            {
                var response = http.GetAsync(url).Result;

                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    return (true, result);
                }

                // A non-success status gives the same pair as an exception, but without a log
                // entry.
                return (false, string.Empty);
            }
            catch (Exception e)
            {
                LogWriter.Log(e, "GetUrl");
                return (false, string.Empty);
            }
        }

        public static async Task<(bool, string)> GetAsync(string url)
        {
            using var http = new HttpClient();
            try
            {
                var response = await http.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    return (true, result);
                }

                return (false, string.Empty);
            }
            catch (Exception e)
            {
                LogWriter.Log(e, "GetUrl");
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// Sends dict as a form-urlencoded body; a null dict makes FormUrlEncodedContent throw
        /// inside the try, so it is logged and reported like a network failure.
        /// </summary>
        public static async Task<(bool, string)> PostAsync(string url, Dictionary<string, string> dict)
        {
            using var http = new HttpClient();
            try
            {
                using HttpContent content = new FormUrlEncodedContent(dict);
                var response = await http.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    return (true, result);
                }
                return (false, string.Empty);
            }
            catch (Exception e)
            {
                LogWriter.Log(e, "PostUrl");
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// With no uid the stored UserConfig.Instance.Uid is used, and the t parameter carries
        /// DateTime.Now.Ticks, so each request URL differs.
        /// </summary>
        public static async Task<bool> GetUserInfonAsync(string uid = null)
        {
            var userId = uid ?? UserConfig.Instance.Uid;
            var (success, content) = await GetAsync($"{BaseUrl}" + string.Format(@"?class=WeChat&type=GetUserInfo&token=YOUR_API_TOKEN&soft_type={0}&user_id={1}&t={2}", SoftType, userId, DateTime.Now.Ticks));

            if (!success)
            {
                return false;
            }

            try
            {
                // A missing property or a value of the wrong JSON type throws inside this try, is
                // logged together with the raw reply, and leads to the false return below.
                var value = JsonSerializer.Deserialize<JsonElement>(content);

                if (value.TryGetProperty("success", out var success1) && success1.GetBoolean())
                {
                    var reslut = value.GetProperty("result");
                    // Package days and end time are copied only when is_package is true. EndTime
                    // is set after PackDay, so when the end time changes, its setter recomputes
                    // IsVip and replaces the value PackDay gave it.
                    if (reslut.GetProperty("is_package").GetBoolean())
                    {
                        UserConfig.Instance.PackDay = reslut.GetProperty("pack_day").GetInt32();
                        UserConfig.Instance.EndTime = reslut.GetProperty("end_time").GetString();
                    }
                    // A failed photo download keeps the previous Photo path but does not stop the
                    // login.
                    var (success2, path) = await GetImage(reslut.GetProperty("photo").GetString());

                    if (success2)
                    {
                        UserConfig.Instance.Photo = path;
                    }

                    UserConfig.Instance.OpenId = reslut.GetProperty("open_id").GetString();
                    UserConfig.Instance.Nickname = reslut.GetProperty("username").GetString();
                    UserConfig.Instance.IsLogin = true;

                    UserConfig.Save();
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWriter.Log(e, $"GetUserInfon:{content}");
            }

            // Reached when the reply's success is false or parsing threw; SetRegistry then stores
            // the id only if no Uid value exists yet.
            SetRegistry(userId);
            return false;
        }

        /// <summary>
        /// Downloads url into Photo.png in the gifmake folder under local application data,
        /// replacing any earlier file, and returns that path; any exception, including a missing
        /// folder, gives (false, empty) without a log entry.
        /// </summary>
        public static async Task<(bool, string)> GetImage(string url)
        {
            using var http = new HttpClient();
            try
            {
                var photo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "Photo.png");

                using var stream = await http.GetStreamAsync(url);
                using (var filestream = File.Open(photo, FileMode.Create))
                {
                    await stream.CopyToAsync(filestream);
                    return (true, photo);
                }

            }
            catch (Exception)
            {
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// Sends the same request as GetUserInfonAsync but only updates and saves EndTime,
        /// returning true just when the server's end time differs from the stored one. This method
        /// has no try block, so JSON errors reach the caller.
        /// </summary>
        public static async Task<bool> CheckUserInfonAsync()
        {
            var userId = UserConfig.Instance.Uid;

            var (success, content) = await GetAsync($"{BaseUrl}" + string.Format(@"?class=WeChat&type=GetUserInfo&token=YOUR_API_TOKEN&soft_type={0}&user_id={1}&t={2}", SoftType, userId, DateTime.Now.Ticks));

            if (!success)
            {
                return false;
            }

            var value = JsonSerializer.Deserialize<JsonElement>(content);

            if (value.TryGetProperty("success", out var success1) && success1.GetBoolean())
            {
                var reslut = value.GetProperty("result");

                if (reslut.GetProperty("is_package").GetBoolean())
                {
                    string pendtime = reslut.GetProperty("end_time").GetString();

                    if (UserConfig.Instance.EndTime != pendtime)
                    {
                        UserConfig.Instance.EndTime = pendtime;
                        UserConfig.Save();

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks in the 64-bit registry view first and then the 32-bit view, so the key is found in
        /// either; it returns the PackageName value, or an empty string when the key or value is
        /// absent or after logging an exception.
        /// </summary>
        public static object GetRegistry()
        {
            object value = string.Empty;

            try
            {

                var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                var subReg = reg.OpenSubKey(@"SOFTWARE\QUADEREX_GIF", false);
                if (subReg == null)
                {
                    // The first base key is released before reg is reassigned to the 32-bit view.
                    reg.Dispose();
                    reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    subReg = reg.OpenSubKey(@"SOFTWARE\QUADEREX_GIF", false);
                }

                if (subReg != null)
                {
                    value = subReg.GetValue("PackageName", "");
                }

                subReg?.Dispose();
                reg?.Dispose();

                return value;
            }
            catch (Exception e)
            {
                LogWriter.Log(e, nameof(GetRegistry));
                return string.Empty;
            }

        }

        /// <summary>
        /// Blank ids are ignored. The key is opened writable in the default view; if it does not
        /// exist, nothing is created, and an existing Uid value is never replaced, so the first id
        /// stored stays. Writing under HKLM usually needs administrator rights, and such failures
        /// are only logged.
        /// </summary>
        public static void SetRegistry(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using var key = hklm.OpenSubKey(@"SOFTWARE\QUADEREX_GIF", true);
                if (key == null)
                {
                    return;
                }

                try
                {
                    if (key.GetValue("Uid") == null)
                    {
                        key.SetValue("Uid", uid);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Log(e, nameof(SetRegistry));
                }
            }
            catch (Exception e)
            {
                LogWriter.Log(e, nameof(SetRegistry));
            }
        }
    }
}
