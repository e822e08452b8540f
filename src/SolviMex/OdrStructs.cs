/*
 * Sequential, one-byte-packed layouts for the fixed fields of three request kinds: stock orders,
 * futures/options orders and futures combine/split requests. Each layout is nested in its own
 * static class as ChildStruct_In. With Pack = 1 no padding is inserted, so the declared field
 * order is exactly the byte order when the struct is marshalled. Each layout opens with an account
 * block, followed by one-byte codes and fixed-width text arrays.
 */
using System.Runtime.InteropServices;

namespace SolviMex
{
    /// <summary>
    /// 證券委託加簽封包的欄位長度
    /// </summary>
    public static class OdrStkSOrder
    {
        /// <summary>
        /// The stock account block comes first, then one-byte codes such as order type, price flag
        /// and side. Inserting, removing or moving a field shifts every later byte of the layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ChildStruct_In
        {
            public TObberaStkAccount struStkAccountInfo;
            public TByte abyOrderType;
            public TByte6 abyStkCode;
            public TByte abyPriceFlag;
            public TByte abyBuySell;
            public TByte5 abyOrderNo;
            public TByte10 abyBasketNo;
            public TByte2 abyChannel;
            public TByte abyTime_in_force;
        }
    }

    /// <summary>
    /// 期權委託加簽封包的欄位長度
    /// </summary>
    public static class OdrFutOrder
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ChildStruct_In
        {
            /// <summary>
            /// Two legs follow the account block, for spread orders. Each leg is a ten-byte
            /// commodity ID plus a one-byte call/put and a one-byte side.
            /// </summary>
            public TObberaFutAccount struFutAccountInfo;
            public TByte10 abyCommodityID1;
            public TByte abyCallPut1;
            public TByte abyBuySell1;
            public TByte10 abyCommodityID2;
            public TByte abyCallPut2;
            public TByte abyBuySell2;
            public TByte abyOpenOffsetKind;
            public TByte abyDayTradeID;
            public TByte abyOrderType;
            public TByte abyOrderCond;
            public TByte5 abyOrderNo;
            public TByte10 abyBasketNo;
            public TByte2 abyChannel;
            public TByte abySession;
        }
    }

    /// <summary>
    /// 期貨組合/拆解加簽封包的欄位長度
    /// </summary>
    public static class OdrFutCombined
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ChildStruct_In
        {
            /// <summary>
            /// A futures account block comes first. It is followed by six legs of the same shape:
            /// ten-byte commodity ID, one-byte call/put and one-byte side.
            /// </summary>
            public TObberaFutAccount struStkAccountInfo;
            public TByte10 abyCommodityID1;
            public TByte abyCallPut1;
            public TByte abyBuySell1;
            public TByte10 abyCommodityID2;
            public TByte abyCallPut2;
            public TByte abyBuySell2;
            public TByte10 abyCommodityID3;
            public TByte abyCallPut3;
            public TByte abyBuySell3;
            public TByte10 abyCommodityID4;
            public TByte abyCallPut4;
            public TByte abyBuySell4;
            public TByte10 abyCommodityID5;
            public TByte abyCallPut5;
            public TByte abyBuySell5;
            public TByte10 abyCommodityID6;
            public TByte abyCallPut6;
            public TByte abyBuySell6;
        }
    }
}
