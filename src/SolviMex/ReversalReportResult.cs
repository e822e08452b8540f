/*
 * Converts a reversal history reply into ReversalReport rows that all carry the one account
 * supplied by the caller. Each raw figure is scaled by its own fixed divisor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class ReversalReport
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>建倉日期</summary>
        public string ReversalDate;
        /// <summary>現指/復指價</summary>
        public double ReversalPrice;
        /// <summary>現指/復指股數</summary>
        public long ReversalQty;
        /// <summary>資金成本/利息</summary>
        public double GlAmt;
    }

    public class ReversalReportResult
    {
        public List<ReversalReport> ReversalReportList;

        public ReversalReportResult() { }

        public ReversalReportResult(Nexus.TCBus.NXPositionPortfolio.HisStkHistoryReportReversalYoRP reversalYoRP,string Account)
        {
            // Price is divided by 100000000, so 2550000000 becomes 25.5. Quantity is divided by
            // 100. GlAmt is divided by 100 and rounded half away from zero to a whole number, so
            // 12350 gives 123.5 and then 124.
            this.ReversalReportList = reversalYoRP.StkHistoryReport.Select(s => new ReversalReport
            {
                Account = Account,
                ReversalDate = new ShareFunc().ChangeTaiwanDateTime(s.OpenDate).ToString("yyyy/MM/dd"),
                ReversalPrice = s.BuyTradePrice / 100000000d,
                ReversalQty = s.ReTradeQty / 100,
                GlAmt = Math.Round(s.GlAmt / 100d, 0, MidpointRounding.AwayFromZero)
            }).ToList();
        }
    }
}
