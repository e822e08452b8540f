/*
 * Turns a futures open-position summary reply into plain records, one per position row, converting
 * the scaled integer prices into decimal values.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class FutStoreSummary
    {
        /// <summary>期貨帳號</summary>
        public string FutAccount;
        /// <summary>商品代號</summary>
        public string CommodityID;
        /// <summary>買賣權</summary>
        public string CallPut;
        /// <summary>商品年月</summary>
        public int SettlementMonth;
        /// <summary>履約價</summary>
        public double StrikePrice;
        /// <summary>買賣別</summary>
        public string BuySell;
        /// <summary>未平倉口數</summary>
        public int Qty;
        /// <summary>成交均價</summary>
        public double AvgPrice;
        /// <summary>市價</summary>
        public double MarketPrice;
        /// <summary>未平倉損益</summary>
        public long ProfitLoss;
        /// <summary>幣別</summary>
        public string Currency;
    }

    public class FutStoreSummaryResult
    {
        public List<FutStoreSummary> FutStoreSummaryList;

        /// <summary>
        /// The parameterless constructor leaves FutStoreSummaryList null.
        /// </summary>
        public FutStoreSummaryResult() { }

        public FutStoreSummaryResult(Nexus.TCBus.NXPositionPortfolio.FutStoreSummaryYoRP storeSummaryRP)
        {
            // StrikePrice is divided by 1000 while AvgPrice and MarketPrice are divided by 10000:
            // a raw strike of 17500000 gives 17500.0, and a raw average of 175005000 gives
            // 17500.5. Qty and ProfitLoss are copied unscaled, and the account text joins Type,
            // Broker, IBCode and Acno with no separator.
            this.FutStoreSummaryList = storeSummaryRP.Result.Select(s => new FutStoreSummary
            {
                FutAccount = $"{s.FAccount.Type}{s.FAccount.Broker}{s.FAccount.IBCode}{s.FAccount.Acno}",
                CommodityID = s.CommodityID,
                CallPut = s.CallPut,
                SettlementMonth = s.SettlementMonth,
                StrikePrice = s.StrikePrice / 1000d,
                BuySell = s.BuySell,
                Qty = s.Qty,
                AvgPrice = s.AvgPrice / 10000d,
                MarketPrice = s.MarketPrice / 10000d,
                ProfitLoss = s.ProfitLoss,
                Currency = s.Currency
            }).ToList();
        }
    }
}
