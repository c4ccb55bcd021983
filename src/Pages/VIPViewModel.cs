/*
 * Runs the membership purchase dialog: it loads three priced plans, opens a server order for one,
 * shows that order's QR code with a countdown, and closes once the server confirms payment. The
 * constructor loads the plans in the background and opens an order for the top plan, and
 * PaymentQRCmd opens one for SelectVipPackage. GetPaymentQRAsync registers the order with the
 * server, passes it to SDK360_Pay along with PayStatusCallback, and ties the countdown to
 * tokenSource. Certain SDK statuses start CheckAsync, which polls until payment is confirmed,
 * calls UrlHelp.GetUserInfonAsync, publishes a message and closes. Background threads and the UI
 * thread share olPageId, outTradeNo, tokenSource and expireCancel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GifMake._360;
using GifMake.Util;
using SkiaSharp.QrCode.Image;
using Stylet;


namespace GifMake.Pages
{
    public class VIPViewModel : Screen
    {
        /// <summary>
        /// Static, so every instance publishes through the aggregator given to the most recently
        /// constructed view model.
        /// </summary>
        private static IEventAggregator _events;

        public Action CloseAction
        {
            get => closeAction;
            set
            {
                if (Equals(closeAction, value))
                    return;
                closeAction = value;
                OnPropertyChanged(nameof(CloseAction));
            }
        }

        public bool? DialogResult
        {
            get => dialogResult;
            set
            {
                if (Equals(DialogResult, value))
                    return;
                dialogResult = value;
                OnPropertyChanged(nameof(DialogResult));
            }
        }

        public bool Loading
        {
            get => loading;
            set
            {
                if (loading == value)
                    return;
                loading = value;
                OnPropertyChanged(nameof(Loading));
            }
        }

        public bool ShowRefresh
        {
            get => showRefresh;
            set
            {
                if (showRefresh == value)
                    return;
                showRefresh = value;
                OnPropertyChanged(nameof(ShowRefresh));
            }
        }

        public bool ShowWarning
        {
            get => showWarning;
            set
            {
                if (showWarning == value)
                    return;
                showWarning = value;
                OnPropertyChanged(nameof(ShowWarning));
            }
        }

        public string Warning
        {
            get => warning;
            set
            {
                if (string.Equals(warning, value, StringComparison.Ordinal))
                    return;
                warning = value;
                OnPropertyChanged(nameof(Warning));
            }
        }

        public VipPackage SelectVipPackage
        {
            get => selectVipPackage;
            set
            {
                if (object.Equals(selectVipPackage, value))
                {
                    return;
                }

                selectVipPackage = value;
                OnPropertyChanged(nameof(SelectVipPackage));
            }
        }

        public VipPackage VipPackage1
        {
            get => vipPackage1;
            set
            {
                if (vipPackage1 == value)
                    return;
                vipPackage1 = value;
                OnPropertyChanged(nameof(VipPackage1));
            }
        }

        public VipPackage VipPackage2
        {
            get => vipPackage2;
            set
            {
                if (vipPackage2 == value)
                    return;
                vipPackage2 = value;
                OnPropertyChanged(nameof(VipPackage2));
            }
        }

        public VipPackage VipPackage3
        {
            get => vipPackage3;
            set
            {
                if (vipPackage3 == value)
                    return;
                vipPackage3 = value;
                OnPropertyChanged(nameof(VipPackage3));
            }
        }

        /// <summary>
        /// PNG bytes of the current order's QR code. Arrays compare by reference here, so each new
        /// code raises a change even when its bytes match the old ones.
        /// </summary>
        public byte[] PaymentQr
        {
            get => paymentQr;
            set
            {
                if (Equals(PaymentQr, value))
                    return;
                paymentQr = value;
                OnPropertyChanged(nameof(PaymentQr));
            }
        }

        public string TipMessage
        {
            get => tipMessage;
            set
            {
                if (string.Equals(tipMessage, value, StringComparison.Ordinal))
                    return;
                tipMessage = value;
                OnPropertyChanged(nameof(TipMessage));
            }
        }



        private Action closeAction;

        private bool? dialogResult;

        private bool loading;

        private bool showRefresh;

        private bool showWarning;

        private string warning;

        private VipPackage selectVipPackage;

        private VipPackage vipPackage1;

        private VipPackage vipPackage2;

        private VipPackage vipPackage3;

        private byte[] paymentQr;

        /// <summary>
        /// Starts as the same prompt GetPaymentQRAsync restores whenever a new code is shown; the
        /// countdown and the expiry handler overwrite it.
        /// </summary>
        private string tipMessage = "请扫描支付";

        /// <summary>
        /// Times out the current order. Cancelling it stops the countdown, ends CheckAsync's
        /// polling loop and runs CancelHandleRegister. A new source is made for each new code, and
        /// Close and CloseCmd cancel it.
        /// </summary>
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Set true by CheckAsync and reset to false only when a still-live source is replaced;
        /// CancelHandleRegister reads it to decide whether to offer a refresh.
        /// </summary>
        private bool expireCancel;

        /// <summary>
        /// Id of the plan whose order was last requested. GetPaymentQRAsync ignores a request for
        /// the same id until that request fails or its order expires.
        /// </summary>
        private int olPageId;

        /// <summary>
        /// Order number from the server. It is stored before SDK360_Pay is called, so
        /// PayStatusCallback can poll for it.
        /// </summary>
        private string outTradeNo;

        /// <summary>
        /// Keeps the delegate handed to SDK360_Pay referenced for the view model's lifetime, not
        /// just during the call.
        /// </summary>
        private SDK360_PAYSTATUS_CALLBACK payStatusCallback;

        public VIPViewModel(IEventAggregator events)
        {
            _events = events;
            // Above 18250 only the warning is shown; the plans still load and an order is still
            // opened.
            if (UserConfig.Instance.PackDay > 18250)
            {
                ShowWarning = true;
                Warning = "您已是为永久会员了，无须再购买了！";
            }

            Loading = true;
            // StartNew with an async lambda returns once the lambda first awaits, so the
            // constructor does not wait. Properties bound to the UI are set through
            // Execute.PostToUIThread from this background work.
            Task.Factory.StartNew(async () =>
            {
                var result = await GetPackage();
                if (result)
                {
                    olPageId = VipPackage2.Id;
                    // Opens the top plan's order without posting Loading. SelectVipPackage is set
                    // only after the code is ready, and its setter itself only raises a change.
                    await GetPaymentQRAsync(false, VipPackage3);
                    Execute.PostToUIThread(() => { SelectVipPackage = VipPackage3; });
                }

                // Runs whether or not the plans loaded, so a failed load leaves the dialog with
                // neither spinner nor code.
                Execute.PostToUIThread(() => { Loading = false; });
            });
        }


        /// <summary>
        /// Does the same as CloseCmd. The close delegate runs first, then cancelling tokenSource
        /// stops the countdown and any polling and runs CancelHandleRegister. If no code was ever
        /// shown, tokenSource is null and nothing is cancelled.
        /// </summary>
        public void Close()
        {
            CloseAction?.Invoke();
            tokenSource?.Cancel();
        }

        public async Task PaymentQRCmd()
        {
            await GetPaymentQRAsync();
        }

        public void OpenUrlCmd(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            // UseShellExecute lets the shell open the URL with its default handler. Close releases
            // only this Process object; the launched program keeps running.
            var p = new Process
            {
                StartInfo =
                {
                    FileName = url,
                    UseShellExecute = true
                }
            };
            p.Start();
            p.Close();
        }

        public void CloseCmd()
        {
            CloseAction?.Invoke();
            tokenSource?.Cancel();
        }

        /// <summary>
        /// Statuses 20, 30 and 50 start polling and all others are ignored. Channel 1 polls with
        /// pay_type GetPayCode and any other channel with GetAliPays. Wait returns once CheckAsync
        /// has started its loop, not when polling ends, and the token used belongs to whichever
        /// source is current when the callback fires.
        /// </summary>
        private void PayStatusCallback(uint ticket, int orderStatus, int paymentChannel)
        {
            switch (orderStatus)
            {
                case 20:
                case 30:
                case 50:
                {
                    string type;
                    switch (paymentChannel)
                    {
                        case 1:
                            type = "GetPayCode";
                            break;
                        default:
                            type = "GetAliPays";
                            break;
                    }

                    CheckAsync(outTradeNo, type, tokenSource.Token).Wait();
                    break;
                }
            }
        }

        private async Task GetPaymentQRAsync(bool showloading = true, VipPackage vipPackage = null)
        {
            if (SelectVipPackage == null && vipPackage == null)
            {
                return;
            }

            var sp = vipPackage ?? SelectVipPackage;
            // olPageId is set before the request goes out, so repeats are suppressed while it is
            // in flight. Because 0 also stands for no pending plan, a plan with Id 0 is skipped.
            if (olPageId == sp.Id)
            {
                return;
            }

            olPageId = sp.Id;
            if (showloading)
                Execute.PostToUIThread(() =>
                {
                    Loading = true;
                    ShowRefresh = false;
                });
            var (success, data) = await UrlHelp.GetAsync(UrlHelp.BaseUrl
                                                         + $"?class=Qihu&type=pay&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&user_id={UserConfig.Instance.Uid}&pack_id={sp.Id}&packagename={UrlHelp.Packagename}&version={Config.Version}&mac_id=");
            // A failed request forgets the plan's id, so the same plan can be asked for again.
            if (!success)
            {
                olPageId = 0;
                Execute.PostToUIThread(() => { Loading = false; });
                return;
            }

            // A response with no success property counts as success; only an explicit false stops
            // here. The GetProperty calls below throw if out_trade_no, create_time,
            // product_description or product_id is missing.
            var jsonResult = JsonSerializer.Deserialize<JsonElement>(data);
            if (jsonResult.TryGetProperty("success", out var success_pro))
            {
                if (!success_pro.GetBoolean())
                {
                    olPageId = 0;
                    Execute.PostToUIThread(() => { Loading = false; });
                    return;
                }
            }

            outTradeNo = jsonResult.GetProperty("out_trade_no").GetString();
            //发起支付
            var realPrice = sp.Price * 100;
            // dwSize carries the struct's marshalled size. Creation time, description and product
            // id come from the server's order response, and the user id from UserConfig.
            var orderRequest = new OderRequest
            {
                dwSize = (uint) Marshal.SizeOf(typeof(OderRequest)),
                dwAmount = (uint) realPrice,
                tOrderCreateTime = jsonResult.GetProperty("create_time").GetInt64(),
                // 订单编号
                wszOrderId = outTradeNo,
                wszProductDescription = jsonResult.GetProperty("product_description").ToString(),
                wszProductId = jsonResult.GetProperty("product_id").ToString(),
                wszUserId = UserConfig.Instance.Uid.ToString()
            };


            payStatusCallback = PayStatusCallback;
            SDK360Wrapper.SDK360_Pay(ref orderRequest, out var oderResponse, payStatusCallback);

            // A nonzero SDK error sets DialogResult true and shows no QR code; like a failed
            // request, it forgets the plan's id.
            if (oderResponse.nErrno != 0)
            {
                olPageId = 0;
                Execute.PostToUIThread(() => { DialogResult = true; Loading = false; });

                return;
            }

            //qrcode
            using var qrImageStream = new MemoryStream();
            var qrcode = new QrCode(oderResponse.wszQrCode, new Vector2Slim(256, 256),
                SkiaSharp.SKEncodedImageFormat.Png);
            qrcode.GenerateImage(qrImageStream, true, SkiaSharp.QrCode.ECCLevel.L);
            // Rewinding lets ReadBytes start at the first byte that GenerateImage wrote. The code
            // is a 256 by 256 PNG at error correction level L.
            qrImageStream.Position = 0;
            var bytes = StreamHelpers.ReadBytes(qrImageStream, (int) qrImageStream.Length);
            Execute.PostToUIThread(() =>
            {
                PaymentQr = bytes;
                TipMessage = "请扫描支付";
                Loading = false;
            });

            // A previous source that is still live is cancelled with expireCancel cleared. Its
            // CancelHandleRegister then only clears Loading, and its countdown stops without
            // offering a refresh.
            if (tokenSource != null)
            {
                if (!tokenSource.Token.IsCancellationRequested)
                {
                    expireCancel = false;
                    tokenSource.Cancel();
                }
            }

            // The countdown ends 60 seconds before the order's dwLive runs out. For example,
            // dwLive 900 gives validtime 840 and a timeout of 840000 ms, and the first tick (l =
            // 0, one second in) shows 839.
            var validtime = (int) oderResponse.dwLive - 60;
            tokenSource = new CancellationTokenSource(validtime * 1000);
            // CancelHandleRegister runs once when this source is cancelled, whether by timeout, by
            // Close, by a newer order or by the close that follows a confirmed payment.
            tokenSource.Token.Register(() => { CancelHandleRegister(); }, true);
            // Observable.Interval ticks once a second, counting from 0, and passing the token to
            // Subscribe ends the subscription on cancel. TipMessage is set directly from the timer
            // callback, not posted to the UI thread.
            Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(l =>
            {
                if (l <= validtime)
                {
                    TipMessage = $"还剩 {validtime - l - 1} 秒";
                }
            }, tokenSource.Token);
        }

        private void CancelHandleRegister()
        {
            Execute.PostToUIThread(() => { Loading = false; });
            // With expireCancel false, as after a replacement, only Loading is cleared.
            if (!expireCancel)
                return;
            // A polled order has ended, so refreshing the same plan opens a new one.
            olPageId = 0;
            Execute.PostToUIThread(() =>
            {
                ShowRefresh = true;
                TipMessage = "点击刷新二维码";
            });
        }


        /// <summary>
        /// 验证
        /// </summary>
        /// <param name="outTradeNo">订单号</param>
        private async Task CheckAsync(string outTradeNo, string payType, CancellationToken cancellation)
        {
            // Set before polling so that, unless a newer order replaces this one first, the
            // cancellation that ends it shows the refresh prompt.
            expireCancel = true;

            // StartNew with an async lambda yields a Task<Task>, and awaiting only the outer task
            // lets CheckAsync return once the loop reaches its first await. The token is checked
            // only at the top of each pass, so a pending request or delay still finishes after
            // cancellation.
            await Task.Factory.StartNew(async () =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    var (success, data) =
                        await UrlHelp.GetAsync(
                            UrlHelp.BaseUrl +
                            $"?class=Pays&type=Polling&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}&out_trade_no={outTradeNo}&pay_type={payType}");

                    if (!success)
                    {
                        await Task.Delay(1500);
                        continue;
                    }

                    var jsonResult = JsonSerializer.Deserialize<JsonElement>(data);
                    // Only the presence of success is tested here. The order counts as paid when
                    // result.status is the string success; otherwise the loop waits 1500 ms and
                    // polls again.
                    if (!jsonResult.TryGetProperty("success", out var success_pro))
                    {
                        await Task.Delay(1500);
                        continue;
                    }

                    var result = jsonResult.GetProperty("result");
                    var status = result.GetProperty("status");
                    if (status.ToString() != "success")
                    {
                        await Task.Delay(1500);
                        continue;
                    }

                    // The account is reloaded before the event is published, so MainViewModel sees
                    // the message only after the reload.
                    await UrlHelp.GetUserInfonAsync();
                    _events.Publish(new MsgHandle { Do = "UserInfo", Data = "Reload" });
                    // CloseCmd cancels tokenSource, and because expireCancel is still true this
                    // runs CancelHandleRegister's refresh branch as the dialog closes.
                    Execute.PostToUIThread(() => { CloseCmd(); });
                    break;
                }
            }, cancellation);
        }

        private async Task<bool> GetPackage()
        {
            var (success, data) =
                await UrlHelp.GetAsync(
                    UrlHelp.BaseUrl +
                    $"?class=System&type=GetMemberPrice&token=YOUR_API_TOKEN&soft_type={UrlHelp.SoftType}");
            // Loading is cleared as soon as the request returns, before the plans are parsed.
            Execute.PostToUIThread(() => { Loading = false; });
            if (!success)
            {
                return false;
            }
            var jsonResult = JsonSerializer.Deserialize<JsonElement>(data);
            if (!jsonResult.TryGetProperty("success", out var success_pro) || !success_pro.GetBoolean())
            {
                return false;
            }

            // Each item's id and total_price arrive as JSON strings and are converted with
            // Convert; GetString throws if either is sent as a number. Items whose name matches
            // none of the three plan names are ignored, and a repeated name overwrites the earlier
            // plan.
            var result = jsonResult.GetProperty("result").EnumerateArray();
            foreach (var item in result)
            {
                var id = Convert.ToInt32(item.GetProperty("id").GetString());
                var name = item.GetProperty("name").GetString();
                var total_price = Convert.ToDouble(item.GetProperty("total_price").GetString());
                if (name == "永久会员")
                {
                    // The top plan's list price is ten times Price and its saving nine times, so
                    // 98 gives 980 and 882. The yearly plan uses five and four, and the quarterly
                    // plan two and one.
                    VipPackage3 = new VipPackage
                    {
                        Id = id,
                        Name = name,
                        Price = total_price,
                        Abgimg = "/Imgs/vip/bg3.png",
                        Bgimg = @"\Imgs\vip\bg.png",
                        Icon = "/Imgs/vip/s3.png",
                        Discount = "1折",
                        OriginalPrice = total_price * 10,
                        Savemoney = total_price * 9
                    };
                }
                else if (name == "年度会员")
                {
                    VipPackage2 = new VipPackage
                    {
                        Id = id,
                        Name = name,
                        Price = total_price,
                        Discount = "2折",
                        OriginalPrice = total_price * 5,
                        Savemoney = total_price * 4,
                        Abgimg = "/Imgs/vip/bg2.png",
                        Bgimg = "/Imgs/vip/bg.png",
                        Icon = "/Imgs/vip/s2.png",
                    };
                }
                else if (name == "季度会员")
                {
                    VipPackage1 = new VipPackage
                    {
                        Id = id,
                        Name = name,
                        Price = total_price,
                        Discount = "5折",
                        OriginalPrice = total_price * 2,
                        Savemoney = total_price,
                        Abgimg = @"\Imgs\vip\bg1.png",
                        Bgimg = @"\Imgs\vip\bg.png",
                        Icon = @"\Imgs\vip\s1.png",
                    };
                }
            }

            // True only when all three plan names were found; the constructor opens an order only
            // in that case.
            return VipPackage3 != null && VipPackage2 != null && VipPackage1 != null;
        }
    }
}
