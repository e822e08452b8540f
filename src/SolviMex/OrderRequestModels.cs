/*
 * Request-side models for stock and futures orders, plus a small routing helper for order reports.
 * IOrder lets both order kinds be read through one shape. Each request model bundles the account
 * detail, plain mode, strategy list, order list and the signed text with its signature.
 * FunctionHandle turns sent strategies into query keys. SubFunctionHandle builds a route name from
 * a process and a mode and writes report data to the log under it.
 */
using Nexus.TCBus;

namespace SolviMex
{
    /// <summary>
    /// 委託的共用欄位 (證券與期權)，GrpcClient 展開委託時讀取；另一種委託沒有的欄位為預設值
    /// </summary>
    internal interface IOrder
    {
        string Account { get; }
        /// <summary>
        /// Default-bodied members return 0 or null unless the implementing class declares a
        /// matching public property. A StockOrder therefore reads 0 for FunctionCode, and a
        /// FutureOrder reads 0 for APCode and StkCode.
        /// </summary>
        short APCode => default;
        short TradeKind => default;
        string OrderType { get; }
        string StkCode => default;
        string PriceFlag => default;
        double Price { get; }
        long OrderQty => default;
        string BuySell => default;
        string Time_in_force => default;
        string OrderNo { get; }
        string BasketNo { get; }
        short FunctionCode => default;
        string CommodityID1 => default;
        string CallPut1 => default;
        int SettlementMonth1 => default;
        double StrikePrice1 => default;
        short OrderQty1 => default;
        string BuySell1 => default;
        string CommodityID2 => default;
        string CallPut2 => default;
        int SettlementMonth2 => default;
        double StrikePrice2 => default;
        short OrderQty2 => default;
        string BuySell2 => default;
        string OpenOffsetKind => default;
        string DayTradeID => default;
        string OrderCond => default;
        int SellerNo => default;
        string Session => default;
    }

    /// <summary> 證券下單的請求 </summary>
    internal class StockOrderRequestModel
    {
        public AcnoDetail Detail;
        public PlainModeType PlainMode;
        /// <summary>
        /// Both lists start empty rather than null, so callers can Add to them without a null
        /// check.
        /// </summary>
        public List<IStrategy> Data = new List<IStrategy>();
        public List<IOrder> FStockOrder = new List<IOrder>();
        /// <summary> 加簽原文與簽章 </summary>
        public string PlainText, Signature;
    }

    /// <summary> 期權下單的請求 </summary>
    internal class FutureOrderRequestModel
    {
        public AcnoDetail Detail;
        public PlainModeType PlainMode;
        public List<IStrategy> Data = new List<IStrategy>();
        public List<IOrder> FFutureOrder = new List<IOrder>();
        /// <summary> 加簽原文與簽章 </summary>
        public string PlainText, Signature;
    }

    internal static class FunctionHandle
    {
        /// <summary> 送出的策略轉為查詢用的策略鍵 </summary>
        internal static List<StrategyBulkQRY.Types.Strategy> ToQryStrategyRQ(this List<StrategyBulkRQ.Types.StrategyRQ> list)
            => list.Select(rq => new StrategyBulkQRY.Types.Strategy { StrATSSEQ = rq.StrATSSEQ, StrategyType = rq.Strategy, StrStkNo = rq.StrStkNo }).ToList();

        internal enum enumProcessName { PlainEmail }

        /// <summary>
        /// An empty marker interface that lets the two order data models share one parameter type.
        /// </summary>
        internal interface IReportData { }

        internal class StockOrderDataModel : IReportData
        {
            public TW_StkOrderYo_RQ TW_StkOrderYo_RQ;
            public StrategyBulkRP TW_StkOrderYo_RP;
        }

        internal class FutureOrderDataModel : IReportData
        {
            public Nexus.TCBus.NXTradeTW.TWFutureOrderYoRQ TWFutureOrderYoRQ;
            public Nexus.TCBus.NXTradeTW.TWFutureOrderYoRP TWFutureOrderYoRP;
        }

        /// <summary> 委託回報的路由：依送出模式記錄委託資料 </summary>
        internal class SubFunctionHandle
        {
            /// <summary>
            /// A single shared instance; the class holds no state of its own.
            /// </summary>
            internal static readonly SubFunctionHandle Instance = new SubFunctionHandle();

            /// <summary>
            /// Joins the enum names with an underscore, so PlainEmail with a mode named M gives
            /// "PlainEmail_M".
            /// </summary>
            internal string GetRouteName(enumProcessName process, PlainModeType mode) => $"{process}_{mode}";

            /// <summary>
            /// Returns the passed data object as is.
            /// </summary>
            internal IReportData Get_ReturnModel(object sender, AcnoDetail detail, object param, List<StrategyBulkQRY.Types.Strategy> lstStrategyQry, IReportData data) => data;

            /// <summary>
            /// Writes the bracketed route name followed by data's ToString to the common text log.
            /// Neither data model overrides ToString, so the logged text is the model's type name.
            /// </summary>
            internal void Send_OrderMessage(string routeName, IReportData data)
                => LogHandle.WriteTxtLog(enumLogType.COMMON, $"[{routeName}] {data}");
        }
    }
}
