/*
 * Builds a conditional-order request that deletes an existing strategy by its number. It clones a
 * shared request template, puts StrategyNo into StrATSSEQ and sets the strategy kind. It refers to
 * no stocks, so it returns an empty quote list and reports no content errors.
 */
using static Nexus.TCBus.StrategyBulkRQ.Types;

namespace SolviMex
{
    /// <summary>
    /// 刪除條件單：依策略編號刪除已保留的策略
    /// </summary>
    /// <seealso cref="SolviMex.ConditionStrategyBasic" />
    /// <seealso cref="SolviMex.IStrategy" />
    public class DeleteStrategy : ConditionStrategyBasic, IStrategy
    {
        StrategyType IStrategy.StrategyType => StrategyType;

        /// <summary>
        /// 以共用欄位的範本產生刪除的策略 (策略編號放在 StrATSSEQ)
        /// </summary>
        public StrategyRQ ToStrategyRQ(StrategyRQ sampleRQ)
        {
            // Cloning leaves the shared template unchanged, so it can be reused for other
            // strategies.
            var setRQ = sampleRQ.Clone();
            setRQ.StrATSSEQ = StrategyNo;
            setRQ.Strategy = StrategyType.ToStrategy();
            return setRQ;
        }

        public string ToPlainText()
        {
            // "/" in the format string is replaced by the current culture's date separator, so the
            // date text depends on the machine culture.
            return $"日期:{DateTime.Now.ToString("yyyy/MM/dd")},帳號{Account.AccountText()},策略種類:{EnumEx.GetDescriptionName(StrategyType)},策略編號:{StrategyNo},刪除";
        }

        public List<Quote> GetSettingsStock() => new List<Quote>();

        public string CheckStrategyContents(Dictionary<string, double> stkDic) => null;
    }
}
