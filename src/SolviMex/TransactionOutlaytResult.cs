/*
 * Maps a transaction-outlay reply into settlement rows, one per record. Each row gets the composed
 * account, the settlement day from T2Date via ShareFunc.ChangeTaiwanDateTime, and the net amount
 * divided by 100.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class TransactionOutlay
    {
        /// <summary>帳號</summary>
        public string Account;
        /// <summary>交割日</summary>
        public string SettlementDay;
        /// <summary>交割金額</summary>
        public double SettlementAmt;
    }

    public class TransactionOutlaytResult
    {
        public List<TransactionOutlay> TransactionOutlayList;

        public TransactionOutlaytResult() { }

        public TransactionOutlaytResult(Nexus.TCBus.NXPositionPortfolio.PriStkTransactionOutlayYoRP reoutlayRP)
        {
            // TrimEnd strips NUL characters only from the end of the joined account string. A
            // NetAmt of 123456 becomes 1234.56.
            this.TransactionOutlayList = reoutlayRP.TransactionOutlayList.Select(t => new TransactionOutlay
            {
                Account = $"{t.SAccount.Type}{t.SAccount.Unit}{t.SAccount.Acno} {t.SAccount.SubAcno}".TrimEnd('\0'),
                SettlementDay = new ShareFunc().ChangeTaiwanDateTime(t.T2Date).ToString("yyyy/MM/dd"),
                SettlementAmt = t.NetAmt / 100d
            }).ToList();
        }
    }
}
