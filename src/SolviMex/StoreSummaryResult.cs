/*
 * Turns a stock-holding summary reply into StoreSummary rows, one per reply item in reply order.
 * Each row gets an account text built from the reply's account parts, and its average and market
 * prices divided by 10000. Quantity, cost and profit/loss are copied unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// One holding row: Qty, Cost and ProfitLoss are whole numbers taken as sent, while AvgPrice
    /// and MarketPrice are doubles scaled down by 10000.
    /// </summary>
    public class StoreSummary
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>商品市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>商品代號</summary>
        public string StkCode;
        /// <summary>交易類別</summary>
        public string TradeKind;
        /// <summary>庫存股數</summary>
        public long Qty;
        /// <summary>成本均價</summary>
        public double AvgPrice;
        /// <summary>成本</summary>
        public long Cost;
        /// <summary>市價</summary>
        public double MarketPrice;
        /// <summary>未實現損益</summary>
        public long ProfitLoss;
    }

    public class StoreSummaryResult
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; only the reply constructor fills
        /// it.
        /// </summary>
        public List<StoreSummary> StoreSummaryList;

        public StoreSummaryResult() { }

        public StoreSummaryResult(Nexus.TCBus.NXPositionPortfolio.StoStoreSummaryGroupYoRP rp)
        {
            // Account joins Type, Unit and Acno with no separator, then a space and SubAcno.
            // TrimEnd drops that space when SubAcno is empty, so parts "S", "9A00", "1234567", ""
            // give "S9A001234567". An AvgPrice of 105000 becomes 10.5.
            this.StoreSummaryList = rp.Result.Select(s => new StoreSummary
            {
                Account = $"{s.SAccount.Type}{s.SAccount.Unit}{s.SAccount.Acno} {s.SAccount.SubAcno}".TrimEnd(),
                MarketNo = (enumMarketType)s.MarketNo,
                StkCode = s.StkCode,
                TradeKind = s.TradeKind,
                Qty = s.Qty,
                AvgPrice = s.AvgPrice / 10000d,
                Cost = s.Cost,
                MarketPrice = s.MarketPrice / 10000d,
                ProfitLoss = s.ProfitLoss
            }).ToList();
        }
    }
}
