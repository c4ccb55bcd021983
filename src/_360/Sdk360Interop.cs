/*
 * Declares the fixed-layout structures and callback signatures for passing order requests, order
 * results and payment status to and from native code. Each struct is marshaled field by field in
 * declaration order, and each callback reports back with a uint ticket.
 */
using System.Runtime.InteropServices;

namespace GifMake._360
{
    /// <summary>
    /// Pack = 1 removes padding, and ByValTStr with the Unicode charset stores each string inline
    /// as a fixed array of SizeConst UTF-16 characters, so reordering fields or changing a
    /// SizeConst alters the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct OderRequest
    {
        public uint dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string wszOrderId;
        public uint dwAmount;
        public long tOrderCreateTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string wszUserId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string wszProductId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 400)] public string wszProductDescription;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string wszAttach;
        public uint dwDeductionType;
        public uint dwDeductionAmount;
        public uint dwDeductionPeriod;
        public long tFirstDeductionTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] public string wszContractNotify;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct OderResponse
    {
        public uint dwSize;
        public uint dwTicket;
        public int nErrno;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string wszMsg;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string wszQrCode;
        public uint dwAmount;
        public long tExpireTime;
        public uint dwLive;
    }

    public delegate void SDK360_ORDERRESULT_CALLBACK(uint ticket, OderResponse orderResponse);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void SDK360_PAYSTATUS_CALLBACK(uint ticket, int orderStatus, int paymentChannel);
}
