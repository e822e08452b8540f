/*
 * Turns a futures optimum-deposit reply into plain records, one for each result row, each
 * describing the two legs of a combination and the number of lots that can be combined.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class FutDepositOptimum
    {
        /// <summary>期貨帳號</summary>
        public string FutAccountInfo;
        /// <summary>商品代號1</summary>
        public string CommodityID1;
        /// <summary>買賣權1</summary>
        public string CallPut1;
        /// <summary>商品年月1</summary>
        public int SettlementMonth1;
        /// <summary>履約價1</summary>
        public double StrikePrice1;
        /// <summary>買賣別1</summary>
        public string BuySell1;
        /// <summary>商品代號2</summary>
        public string CommodityID2;
        /// <summary>買賣權2</summary>
        public string CallPut2;
        /// <summary>商品年月2</summary>
        public int SettlementMonth2;
        /// <summary>履約價2</summary>
        public double StrikePrice2;
        /// <summary>買賣別2</summary>
        public string BuySell2;
        /// <summary>可組合口數</summary>
        public short Qty;
    }

    public class DepositOptimumResult
    {
        public List<FutDepositOptimum> DepositOptimumList;

        /// <summary>
        /// The parameterless constructor leaves DepositOptimumList null.
        /// </summary>
        public DepositOptimumResult() { }

        public DepositOptimumResult(Nexus.TCBus.NXPositionPortfolio.FutDepositOptimumYoRP depositOptimumRP)
        {
            // The account text joins Type, Broker, IBCode and Acno with no separator. Both strikes
            // are divided by 1000, so a raw 17500000 becomes 17500.0. Qty is cast to short, which
            // in the default unchecked context wraps for counts above 32767.
            this.DepositOptimumList = depositOptimumRP.Result.Select(d => new FutDepositOptimum
            {
                FutAccountInfo = $"{d.FAccount.Type}{d.FAccount.Broker}{d.FAccount.IBCode}{d.FAccount.Acno}",
                CommodityID1 = d.CommodityID1,
                CallPut1 = d.CallPut1,
                SettlementMonth1 = d.SettlementMonth1,
                StrikePrice1 = d.StrikePrice1 / 1000d,
                BuySell1 = d.BuySell1,
                CommodityID2 = d.CommodityID2,
                CallPut2 = d.CallPut2,
                SettlementMonth2 = d.SettlementMonth2,
                StrikePrice2 = d.StrikePrice2 / 1000d,
                BuySell2 = d.BuySell2,
                Qty = (short)d.Qty
            }).ToList();
        }
    }
}
