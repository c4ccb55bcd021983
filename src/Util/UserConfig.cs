/*
 * Holds the signed-in user's account state as one shared instance that raises PropertyChanged for
 * data binding, and keeps it as encrypted JSON in user.ini in the gifmake folder under local
 * application data. The static constructor loads the file once, Save writes the current Instance
 * back, and Delete removes the file and clears the login fields in memory. Setters skip unchanged
 * values; PackDay and EndTime both recompute IsVip, and PackDay also raises change events for the
 * derived ETime and ShowRenew.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GifMake.Util
{
    public class UserConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Never null once the static constructor has run; callers change this one object and call
        /// Save to persist it.
        /// </summary>
        public static UserConfig Instance { get; private set; }

        static UserConfig()
        {

            _appData = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gifmake", "user.ini");
            if (File.Exists(_appData))
            {
                var fileInfo = new FileInfo(_appData);
                // A file last written more than 10 hours ago is ignored and an empty config is
                // used, so IsLogin starts false; the old file stays until the next Save overwrites
                // it.
                if (fileInfo.LastWriteTime < DateTime.Now.AddHours(-10))
                {
                    Instance = new UserConfig();
                    return;
                }

                var json = File.ReadAllText(_appData);

                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        // Decryption or JSON errors are logged and fall through to the empty
                        // config below; a blank file and a file holding JSON null end the same
                        // way.
                        Instance = JsonSerializer.Deserialize<UserConfig>(AesUtil.Decrypt(json, ""));
                    }
                    catch (Exception e)
                    {
                        LogWriter.Log(e, "Decrypt");
                    }
                }
            }

            if (Instance == null)
            {
                Instance = new UserConfig();
            }
        }

        /// <summary>
        /// Creates the folder and an empty file first if needed, then replaces the whole file with
        /// the encrypted JSON of Instance. Only the serialize and write step is inside the try, so
        /// only its failures are logged.
        /// </summary>
        public static void Save()
        {
            if (!File.Exists(_appData))
            {
                var dirName = Path.GetDirectoryName(_appData);
                if (!string.IsNullOrWhiteSpace(dirName) && !Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                // Dispose closes the handle that File.Create opened, so WriteAllText can open the
                // file.
                File.Create(_appData).Dispose();
            }

            try
            {
                // System.Text.Json also writes the read-only ETime and ShowRenew, and IsVip is not
                // read back through its private setter; on load IsVip comes from the EndTime and
                // PackDay setters instead.
                var json = JsonSerializer.Serialize(Instance);
                File.WriteAllText(_appData, AesUtil.Encrypt(json, ""));
            }
            catch (Exception e)
            {
                LogWriter.Log(e, "Saving settings");
            }
        }

        /// <summary>
        /// Clears only the login fields in memory; Uid, OpenId, OpenKey, Photo and Phone keep their
        /// values. EndTime becomes an empty string, which fails the number conversion in its setter
        /// and so sets IsVip false, as PackDay 0 does too.
        /// </summary>
        public static void Delete()
        {
            if (File.Exists(_appData))
            {
                File.Delete(_appData);
            }

            Instance.IsLogin = false;
            Instance.Nickname = "";
            Instance.EndTime = "";
            Instance.PackDay = 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Shows the date PackDay days from today in the current culture's short format, for
        /// example today plus 30 days for PackDay 30. A date more than 30 years ahead gives a
        /// separate fixed text, and zero days or a count that pushes AddDays past the DateTime
        /// range gives the not-opened text.
        /// </summary>
        public string ETime
        {
            get
            {
                if (PackDay == 0)
                {
                    return "暂未开通";
                }

                try
                {
                    return DateTime.Today.AddDays(PackDay) > DateTime.Today.AddYears(30) ? "永久会员" : DateTime.Today.AddDays(PackDay).ToShortDateString();
                }
                catch
                {
                    return "暂未开通";
                }
            }
        }

        /// <summary>
        /// True when there are no package days or the package ends within 30 years, matching the
        /// threshold in ETime; a PackDay that leaves the DateTime range throws here, while ETime
        /// catches the same case.
        /// </summary>
        public bool ShowRenew
        {
            get
            {
                if (PackDay == 0)
                {
                    return true;
                }

                return DateTime.Today.AddDays(PackDay) < DateTime.Today.AddYears(30);
            }
        }

        /// <summary>
        /// Unix seconds stored as text; the default "0" is treated as not VIP without any parsing.
        /// </summary>
        private string endTime = "0";
        public string EndTime
        {
            get => endTime;
            set
            {
                if (String.Equals(endTime, value, StringComparison.Ordinal))
                {
                    return;
                }

                endTime = value;
                OnPropertyChanged();

                var isvip = 0;
                if (endTime != "0")
                {
                    try
                    {
                        // Rounds the remaining days up, so an end time 2 hours ahead gives 1 and
                        // one 2 hours past gives 0; text that fails to parse, or seconds outside
                        // the DateTimeOffset range, count as 0.
                        isvip = Convert.ToInt32(Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(EndTime)) - new DateTimeOffset(DateTime.Now)).TotalDays));
                    }
                    catch
                    {
                        isvip = 0;
                    }
                }

                // PackDay also assigns IsVip, so whichever of the two setters changed last decides
                // its value.
                IsVip = isvip > 0;
            }
        }

        private bool isVip;
        /// <summary>
        /// Serialized under the short name p.
        /// </summary>
        [JsonPropertyName("p")]
        public bool IsVip
        {
            get => isVip;
            private set
            {
                if (isVip == value)
                {
                    return;
                }

                isVip = value;
                OnPropertyChanged();
            }
        }

        private int packDay;
        public int PackDay
        {
            get => packDay;
            set
            {
                if (packDay == value)
                {
                    return;
                }

                packDay = value;

                // PackDay 0 clears IsVip. ETime and ShowRenew are raised by hand because they are
                // computed from PackDay and have no setters.
                IsVip = value > 0;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ETime));
                OnPropertyChanged(nameof(ShowRenew));
            }
        }





        /// <summary>
        /// This and the string properties below compare ordinally and return early on equal values,
        /// including null to null, so PropertyChanged fires only on a real change.
        /// </summary>
        private string uid;
        public string Uid
        {
            get => uid;
            set
            {
                if (String.Equals(uid, value, StringComparison.Ordinal))
                {
                    return;
                }

                uid = value;
                OnPropertyChanged();
            }
        }

        private string photo;
        public string Photo
        {
            get => photo;
            set
            {
                if (String.Equals(photo, value, StringComparison.Ordinal))
                {
                    return;
                }

                photo = value;
                OnPropertyChanged();
            }
        }
        private string openKey;
        public string OpenKey
        {
            get => openKey;
            set
            {
                if (String.Equals(openKey, value, StringComparison.Ordinal))
                {
                    return;
                }

                openKey = value;
                OnPropertyChanged();
            }
        }

        private string openId;
        public string OpenId
        {
            get => openId;
            set
            {
                if (String.Equals(openId, value, StringComparison.Ordinal))
                {
                    return;
                }

                openId = value;
                OnPropertyChanged();
            }
        }

        private string nickname;
        public string Nickname
        {
            get => nickname;
            set
            {
                if (String.Equals(nickname, value, StringComparison.Ordinal))
                {
                    return;
                }

                nickname = value;
                OnPropertyChanged();
            }
        }

        private string phone;
        public string Phone
        {
            get => phone;
            set
            {
                if (String.Equals(phone, value, StringComparison.Ordinal))
                {
                    return;
                }

                phone = value;
                OnPropertyChanged();
            }
        }

        private bool isLogin;
        /// <summary>
        /// Serialized under the short name l.
        /// </summary>
        [JsonPropertyName("l")]
        public bool IsLogin
        {
            get => isLogin;
            set
            {
                if (isLogin == value)
                {
                    return;
                }

                isLogin = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Full path of user.ini, set in the static constructor, which runs before Save or Delete.
        /// </summary>
        static string _appData;
    }
}
