// Stand-in for the 360 pay SDK's native DLL, which is not available. It answers every order as
// opened and unpaid: no error, the order's amount, a lifetime of five minutes from now, and a QR
// code text made from the order's id and amount. Nobody can pay it, so the pay-status callback
// never runs.
using System;
using System.Runtime.InteropServices;

namespace GifMake._360
{
    public static class SDK360Wrapper
    {
        private const uint LiveSeconds = 300;
        private static uint _ticket;

        public static int SDK360_Pay(ref OderRequest orderRequest, out OderResponse orderResponse,
            SDK360_PAYSTATUS_CALLBACK payStatusCallback)
        {
            orderResponse = new OderResponse
            {
                dwSize = (uint) Marshal.SizeOf(typeof(OderResponse)),
                dwTicket = ++_ticket,
                nErrno = 0,
                wszMsg = "",
                wszQrCode = $"pay:{orderRequest.wszOrderId}?amount={orderRequest.dwAmount}",
                dwAmount = orderRequest.dwAmount,
                tExpireTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + LiveSeconds,
                dwLive = LiveSeconds
            };
            return 0;
        }
    }
}
