/*
 * Turns a futures interest reply into one plain record for each currency row.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviMex
{
    public class FutInterestStore
    {
        /// <summary>幣別</summary>
        public string Currency;
        /// <summary>帳戶餘額</summary>
        public long Balance;
        /// <summary>未平倉損益</summary>
        public long ProfitLoss;
        /// <summary>權益數</summary>
        public long Equity;
        /// <summary>保證金</summary>
        public long Margin;
        /// <summary>可動用餘額</summary>
        public long Available;
    }

    public class FutInterestStoreResult
    {
        public List<FutInterestStore> FutInterestStoreList;

        /// <summary>
        /// The parameterless constructor leaves FutInterestStoreList null.
        /// </summary>
        public FutInterestStoreResult() { }

        public FutInterestStoreResult(Nexus.TCBus.NXPositionPortfolio.FutInterestYoRP interestRP)
        {
            // Amounts are copied as they are, with none of the 1000 or 10000 scaling used for
            // prices in the other futures results.
            this.FutInterestStoreList = interestRP.Result.Select(i => new FutInterestStore
            {
                Currency = i.Currency,
                Balance = i.Balance,
                ProfitLoss = i.ProfitLoss,
                Equity = i.Equity,
                Margin = i.Margin,
                Available = i.Available
            }).ToList();
        }
    }
}
