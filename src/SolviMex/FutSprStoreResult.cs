/*
 * Turns a futures spread-combination reply into plain records, one for each combination row,
 * carrying the combination date, sequence and code, its lot count and the two legs' commodity and
 * buy/sell side.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class FutSprStoreDetail
    {
        /// <summary>期貨帳號</summary>
        public string FutAccount;
        /// <summary>組合日期</summary>
        public string TradeDate;
        /// <summary>組合序號</summary>
        public string SeqNo;
        /// <summary>組合代碼</summary>
        public string Trid;
        /// <summary>口數</summary>
        public short Qty;
        /// <summary>商品代號1</summary>
        public string CommodityID1;
        /// <summary>買賣別1</summary>
        public string BuySell1;
        /// <summary>商品代號2</summary>
        public string CommodityID2;
        /// <summary>買賣別2</summary>
        public string BuySell2;
    }

    public class FutSprStoreResult
    {
        public List<FutSprStoreDetail> FutSprStoreList;

        /// <summary>
        /// The parameterless constructor leaves FutSprStoreList null.
        /// </summary>
        public FutSprStoreResult() { }

        public FutSprStoreResult(Nexus.TCBus.NXPositionPortfolio.FutSprStoreYoRP sprStoreRP)
        {
            // The account text joins Type, Broker, IBCode and Acno with no separator. TradeDate
            // goes through ChangeTaiwanDateTime and is then formatted yyyy/MM/dd, where "/"
            // becomes the current culture's date separator. Qty is cast to short, which wraps
            // above 32767 in the default unchecked context.
            this.FutSprStoreList = sprStoreRP.Result.Select(s => new FutSprStoreDetail
            {
                FutAccount = $"{s.FAccount.Type}{s.FAccount.Broker}{s.FAccount.IBCode}{s.FAccount.Acno}",
                TradeDate = new ShareFunc().ChangeTaiwanDateTime(s.TradeDate).ToString("yyyy/MM/dd"),
                SeqNo = s.SeqNo,
                Trid = s.TRID,
                Qty = (short)s.Qty,
                CommodityID1 = s.CommodityID1,
                BuySell1 = s.BuySell1,
                CommodityID2 = s.CommodityID2,
                BuySell2 = s.BuySell2
            }).ToList();
        }
    }
}
