namespace SolviMex
{
    #region 類別別-查詢項目類型
    public enum enumMessageQueryIndex
    {
        无 = 0,
        msgHash = 1,//訊息編碼
    }
    #endregion

    #region 類別別-商品類型
    public enum enumQuoteType
    {
        StockQuote,//股票商品
        FutureQuote,//期權商品
        IXQuote, //盤中指數
        TickLBPCQuote,// 分時大票揭露(全)_買超
        TickSRPCQuote,// 分時大票揭露(全)_賣超
        TickLBPQuote,// 分時大票揭露(篩選)_買超
        TickSRPQuote,// 分時大票揭露(篩選)_賣超
        TickITSQuote,//投信分時成交統計
        GrpBSLPQuote, //個股主力進出報價
    }
    #endregion
}
