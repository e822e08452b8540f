using Nexus.TCBus;

namespace SolviMex
{
    /// <summary>
    /// 委託的共用欄位 (證券與期權)，GrpcClient 展開委託時讀取
    /// </summary>
    internal interface IOrder
    {
        string Account { get; }
        short APCode { get; }
        short TradeKind { get; }
        string OrderType { get; }
        string StkCode { get; }
        string PriceFlag { get; }
        double Price { get; }
        long OrderQty { get; }
        string BuySell { get; }
        string Time_in_force { get; }
        string OrderNo { get; }
        string BasketNo { get; }
        short FunctionCode { get; }
        string CommodityID1 { get; }
        string CallPut1 { get; }
        int SettlementMonth1 { get; }
        double StrikePrice1 { get; }
        short OrderQty1 { get; }
        string BuySell1 { get; }
        string CommodityID2 { get; }
        string CallPut2 { get; }
        int SettlementMonth2 { get; }
        double StrikePrice2 { get; }
        short OrderQty2 { get; }
        string BuySell2 { get; }
        string OpenOffsetKind { get; }
        string DayTradeID { get; }
        string OrderCond { get; }
        int SellerNo { get; }
        string Session { get; }
    }

    /// <summary> 證券下單的請求 </summary>
    internal class StockOrderRequestModel
    {
        public AcnoDetail Detail;
        public PlainModeType PlainMode;
        public List<IStrategy> Data = new List<IStrategy>();
        public List<IOrder> FStockOrder = new List<IOrder>();
    }

    /// <summary> 期權下單的請求 </summary>
    internal class FutureOrderRequestModel
    {
        public AcnoDetail Detail;
        public PlainModeType PlainMode;
        public List<IStrategy> Data = new List<IStrategy>();
        public List<IOrder> FFutureOrder = new List<IOrder>();
    }

    /// <summary> 自訂價格組合式訂單的請求 </summary>
    internal class FutureCombinedOrder
    {
        public List<DepositOptimum> FDepositOptimum = new List<DepositOptimum>();
    }

    internal static class FunctionHandle
    {
        /// <summary> 送出的策略轉為查詢用的策略鍵 </summary>
        internal static List<StrategyBulkQRY.Types.Strategy> ToQryStrategyRQ(this List<StrategyBulkRQ.Types.StrategyRQ> list)
            => list.Select(rq => new StrategyBulkQRY.Types.Strategy { StrATSSEQ = rq.StrATSSEQ, StrategyType = rq.Strategy, StrStkNo = rq.StrStkNo }).ToList();

        internal enum enumProcessName { PlainEmail }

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
            internal static readonly SubFunctionHandle Instance = new SubFunctionHandle();

            internal string GetRouteName(enumProcessName process, PlainModeType mode) => $"{process}_{mode}";

            internal IReportData Get_ReturnModel(object sender, AcnoDetail detail, object param, List<StrategyBulkQRY.Types.Strategy> lstStrategyQry, IReportData data) => data;

            internal void Send_OrderMessage(string routeName, IReportData data)
                => LogHandle.WriteTxtLog(enumLogType.COMMON, $"[{routeName}] {data}");
        }
    }
}
