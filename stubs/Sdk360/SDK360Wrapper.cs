// Stand-in for the 360 pay SDK's native DLL, which is not available: no order can be paid through
// it, so every order is answered with an error and no QR code, and the status callback never runs.
using System.Runtime.InteropServices;

namespace GifMake._360
{
    public static class SDK360Wrapper
    {
        public static int SDK360_Pay(ref OderRequest orderRequest, out OderResponse orderResponse,
            SDK360_PAYSTATUS_CALLBACK payStatusCallback)
        {
            orderResponse = new OderResponse
            {
                dwSize = (uint) Marshal.SizeOf(typeof(OderResponse)),
                nErrno = -1,
                wszMsg = "支付组件不可用"
            };
            return -1;
        }
    }
}
