/*
 * Overseas futures position summary. It adds no fields and passes the bus reply straight to
 * FutStoreSummaryResult.
 */
namespace SolviMex
{
    /// <summary>
    /// 海外期貨未平倉彙總 (欄位同國內期貨)
    /// </summary>
    public class OVFutStoreSummaryResult : FutStoreSummaryResult
    {
        public OVFutStoreSummaryResult() { }

        public OVFutStoreSummaryResult(Nexus.TCBus.NXPositionPortfolio.FutStoreSummaryYoRP rp) : base(rp) { }
    }
}
