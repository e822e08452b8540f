namespace SolviMex
{
    /// <summary>
    /// 已實現/未實現損益共用欄位
    /// </summary>
    public class GainLossBasic
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>股票代號</summary>
        public string StkCode;
        /// <summary>成交日期</summary>
        public string TradeDate;
        /// <summary>交易類別</summary>
        public string TradeKind;
        /// <summary>價格</summary>
        public double Price;
        /// <summary>成本</summary>
        public long Cost;
    }
}
