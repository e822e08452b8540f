/*
 * Plain data holders for two futures requests. FutSprStore is one entry of a combined-position
 * split request. DepositOptimum describes a two-leg combination, each leg with commodity,
 * call/put, settlement month, strike and side, plus one quantity for both legs.
 */
namespace SolviMex
{
    /// <summary> 期貨拆解 (複式部位拆單) </summary>
    public class FutSprStore
    {
        public string FutAccount { get; set; }
        /// <summary>
        /// GrpcClient.SendFutureApart keeps only the first entry for each SeqNo, so entries that
        /// repeat this value are dropped before sending.
        /// </summary>
        public string SeqNo { get; set; }
        public string Trid { get; set; }
        public TObberaDate TradeDate { get; set; }
        public short Qty { get; set; }
    }

    /// <summary> 自訂價格組合 (保證金最佳化) </summary>
    public class DepositOptimum
    {
        public string FutAccountInfo { get; set; }
        public string CommodityID1 { get; set; }
        public string CallPut1 { get; set; }
        public int SettlementMonth1 { get; set; }
        public double StrikePrice1 { get; set; }
        public string BuySell1 { get; set; }
        public string CommodityID2 { get; set; }
        public string CallPut2 { get; set; }
        public int SettlementMonth2 { get; set; }
        public double StrikePrice2 { get; set; }
        public string BuySell2 { get; set; }
        public short Qty { get; set; }
    }
}
