/*
 * Converts a watch-list quote reply into QueryWatchList rows. Scaled prices are divided by 10000,
 * and the market number is cast to enumMarketType.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class QueryWatchList
    {
        /// <summary>商品市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>商品代號</summary>
        public string StkCode;
        /// <summary>開盤參考價</summary>
        public double OpenRefPrice;
        /// <summary>成交價</summary>
        public double DealPrice;
        /// <summary>最高價</summary>
        public double HighPrice;
        /// <summary>最低價</summary>
        public double LowPrice;
        /// <summary>總量</summary>
        public long TotalVol;
    }

    /// <summary>
    /// 自選股報價清單；Ignore 時不引發 OnResponse (條件單檢查參考價時使用)
    /// </summary>
    public class QueryWatchListResult : IIgnoreResponse
    {
        public List<QueryWatchList> QueryWatchList;

        public bool Ignore { get; }

        public QueryWatchListResult() { }

        /// <summary>
        /// Ignore is set only here and is read-only afterwards. The parameterless constructor
        /// leaves it false and the list null.
        /// </summary>
        public QueryWatchListResult(Nexus.TCBus.TW.WatchListAllYoRP rp, bool Ignore)
        {
            this.Ignore = Ignore;
            // Each result item becomes one row, in order. For example, a DealPrice of 605000
            // becomes 60.5, while TotalVol is copied unscaled. A market number outside the enum
            // still casts without error.
            this.QueryWatchList = rp.Result.Select(q => new QueryWatchList
            {
                MarketNo = (enumMarketType)q.MarketNo,
                StkCode = q.StockID,
                OpenRefPrice = q.OpenRefPrice / 10000d,
                DealPrice = q.DealPrice / 10000d,
                HighPrice = q.HighPrice / 10000d,
                LowPrice = q.LowPrice / 10000d,
                TotalVol = q.TotalVol
            }).ToList();
        }
    }
}
