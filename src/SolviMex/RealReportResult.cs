/*
 * Wraps converted order report rows for the real-time view and the merged view. Both constructors
 * call OrderTradeReport.ToList, so the same reply yields identical rows in each. The empty
 * constructors leave the list null.
 */
using System.Collections.Generic;

namespace SolviMex
{
    /// <summary>
    /// 即時回報：每筆委託一行，成交另成一行 (Kind D)
    /// </summary>
    public class RealReportResult
    {
        public List<OrderTradeReport> RealReportList;

        public RealReportResult() { }

        public RealReportResult(Nexus.TCBus.NXPositionPortfolio.OrderReportYoRP rp)
        {
            this.RealReportList = OrderTradeReport.ToList(rp);
        }
    }

    /// <summary>
    /// 即時回報(合併)：每筆委託一行
    /// </summary>
    public class RealReportMergeResult
    {
        public List<OrderTradeReport> RealReportMergeList;

        public RealReportMergeResult() { }

        public RealReportMergeResult(Nexus.TCBus.NXPositionPortfolio.OrderReportYoRP rp)
        {
            this.RealReportMergeList = OrderTradeReport.ToList(rp);
        }
    }
}
