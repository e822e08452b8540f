/*
 * Turns a position-portfolio stock-info reply into a list of StkInformation rows, one per reply
 * item in reply order. Each price is divided by 10000 on the way, so a reply value of 1234500
 * becomes 123.45.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    /// <summary>
    /// One product's quote snapshot; it is plain fields with no checks, and every price is already
    /// scaled down by 10000.
    /// </summary>
    public class StkInformation
    {
        /// <summary>商品市場別</summary>
        public enumMarketType MarketNo;
        /// <summary>商品代號</summary>
        public string StockCode;
        /// <summary>商品名稱</summary>
        public string StkName;
        /// <summary>參考價</summary>
        public double RefPrice;
        /// <summary>漲停價</summary>
        public double UpPrice;
        /// <summary>跌停價</summary>
        public double DownPrice;
        /// <summary>成交價</summary>
        public double DealPrice;
    }

    public class StkInformationResult
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; only the reply constructor fills
        /// it.
        /// </summary>
        public List<StkInformation> StkInformationList;

        public StkInformationResult() { }

        public StkInformationResult(Nexus.TCBus.NXPositionPortfolio.StockInfoYoRP rp)
        {
            // MarketNo is cast straight from the reply's number, so a number with no matching
            // enumMarketType member is kept as it is rather than rejected.
            this.StkInformationList = rp.Result.Select(s => new StkInformation
            {
                MarketNo = (enumMarketType)s.MarketNo,
                StockCode = s.StockID,
                StkName = s.StkName,
                RefPrice = s.RefPrice / 10000d,
                UpPrice = s.UpPrice / 10000d,
                DownPrice = s.DownPrice / 10000d,
                DealPrice = s.DealPrice / 10000d
            }).ToList();
        }
    }
}
