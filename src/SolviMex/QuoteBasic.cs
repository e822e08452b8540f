namespace SolviMex
{
    /// <summary>
    /// 報價商品（訂閱/反訂閱的基本單位）
    /// </summary>
    public class QuoteBasic
    {
        /// <summary>商品市場別</summary>
        public enumMarketType MarketType;
        /// <summary>商品代號</summary>
        public string StockCode;

        /// <summary>訂閱總表的商品鍵：「市場別|商品代號」</summary>
        internal string GetUnQuoteIndex() => $"{MarketType}|{StockCode}";
    }

    /// <summary>自選股即時行情（依行情內容訂閱）</summary>
    public class Watchlist : QuoteBasic
    {
        /// <summary>行情內容</summary>
        public enumQuoteIndexType IndexFlag;
    }

    /// <summary>自選股即時行情（全部行情內容）</summary>
    public class WatchlistAll : QuoteBasic { }

    /// <summary>逐筆成交</summary>
    public class StockTick : QuoteBasic { }

    /// <summary>五檔即時行情A</summary>
    public class FiveTickA : QuoteBasic { }

    /// <summary>市場資訊</summary>
    public class MarketInformation : QuoteBasic { }

    /// <summary>個股其他資訊</summary>
    public class StockOtherInformation : QuoteBasic { }

    /// <summary>已訂閱商品</summary>
    public class Quote : QuoteBasic { }
}
