namespace SolviMex
{
    /// <summary>
    /// 證券委託
    /// </summary>
    public class StockOrder : IOrder
    {
        /// <summary>識別碼</summary>
        public int Identify { get; set; }
        /// <summary>帳號</summary>
        public string Account { get; set; }
        /// <summary>交易市場 0:現貨 2:零股 4:盤中零股 7:盤後</summary>
        public short APCode { get; set; }
        /// <summary>委託種類 0:委託 3:改量 4:取消 7:改價</summary>
        public short TradeKind { get; set; }
        /// <summary>委託類別 0:現股 3:融資 4:融券 5,6:借券 9:現股當沖</summary>
        public string OrderType { get; set; }
        /// <summary>股票代號</summary>
        public string StkCode { get; set; }
        /// <summary>價格旗標 H:漲停 L:跌停 -:平盤 M:市價 空白:限價</summary>
        public string PriceFlag { get; set; }
        /// <summary>價格</summary>
        public double Price { get; set; }
        /// <summary>委託數量</summary>
        public long OrderQty { get; set; }
        /// <summary>買賣別 B/S</summary>
        public string BuySell { get; set; }
        /// <summary>委託書號</summary>
        public string OrderNo { get; set; }
        /// <summary>交易日期 yyyy/MM/dd</summary>
        public string TradeDate { get; set; }
        /// <summary>籃子編號 (英數字)</summary>
        public string BasketNo { get; set; }
        /// <summary>委託時間效期 0:ROD 3:IOC 4:FOK</summary>
        public string Time_in_force { get; set; }
    }

    /// <summary>
    /// 期權委託
    /// </summary>
    public class FutureOrder : IOrder
    {
        /// <summary>識別碼</summary>
        public int Identify { get; set; }
        /// <summary>帳號</summary>
        public string Account { get; set; }
        /// <summary>功能別</summary>
        public short FunctionCode { get; set; }
        /// <summary>商品代號1</summary>
        public string CommodityID1 { get; set; }
        /// <summary>買賣權1</summary>
        public string CallPut1 { get; set; }
        /// <summary>商品年月1</summary>
        public int SettlementMonth1 { get; set; }
        /// <summary>履約價1</summary>
        public double StrikePrice1 { get; set; }
        /// <summary>委託價</summary>
        public double Price { get; set; }
        /// <summary>委託口數1</summary>
        public short OrderQty1 { get; set; }
        /// <summary>買賣別1</summary>
        public string BuySell1 { get; set; }
        /// <summary>商品代號2</summary>
        public string CommodityID2 { get; set; }
        /// <summary>買賣權2</summary>
        public string CallPut2 { get; set; }
        /// <summary>商品年月2</summary>
        public int SettlementMonth2 { get; set; }
        /// <summary>履約價2</summary>
        public double StrikePrice2 { get; set; }
        /// <summary>委託口數2</summary>
        public short OrderQty2 { get; set; }
        /// <summary>買賣別2</summary>
        public string BuySell2 { get; set; }
        /// <summary>開平倉碼</summary>
        public string OpenOffsetKind { get; set; }
        /// <summary>當沖註記</summary>
        public string DayTradeID { get; set; }
        /// <summary>委託方式</summary>
        public string OrderType { get; set; }
        /// <summary>委託條件</summary>
        public string OrderCond { get; set; }
        /// <summary>營業員代號</summary>
        public int SellerNo { get; set; }
        /// <summary>委託書號</summary>
        public string OrderNo { get; set; }
        /// <summary>交易日期 yyyy/MM/dd</summary>
        public string TradeDate { get; set; }
        /// <summary>籃子編號 (英數字)</summary>
        public string BasketNo { get; set; }
        /// <summary>交易時段</summary>
        public string Session { get; set; }
    }

    /// <summary>
    /// 查詢個股資訊的商品
    /// </summary>
    public class StkInfo : QuoteBasic { }
}
