using StrategyRQ = Nexus.TCBus.StrategyBulkRQ.Types.StrategyRQ;

namespace SolviMex
{
    /// <summary>
    /// 條件單策略
    /// </summary>
    public interface IStrategy
    {
        /// <summary> 策略種類 </summary>
        StrategyType StrategyType { get; }

        /// <summary> 以共用欄位的範本產生送出的策略 </summary>
        StrategyRQ ToStrategyRQ(StrategyRQ sampleRQ);

        /// <summary> 加簽用的策略內容 </summary>
        string ToPlainText();

        /// <summary> 策略使用的商品 </summary>
        List<Quote> GetSettingsStock();

        /// <summary> 依商品參考價檢查策略內容，正確時回傳空字串 </summary>
        string CheckStrategyContents(Dictionary<string, double> stkDic);

        /// <summary> 強制單：不送策略，直接成為委託 </summary>
        bool IsForced => false;
    }

    /// <summary>
    /// 委託設定
    /// </summary>
    public interface IOrderSettings
    {
        object OrderType { get; }
        object PriceType { get; }
        double OrderValue { get; }
        int TimeInforce { get; }
        int OrderQty { get; }
    }

    /// <summary>
    /// 策略設定
    /// </summary>
    public interface IBaseStrategySettings
    {
        string StkCode { get; }
    }

    /// <summary>
    /// 觸發條件設定
    /// </summary>
    public interface IStrategySettings : IBaseStrategySettings
    {
        StrategyCondition1 Condition { get; }
        int Direction { get; }
        double Value { get; }
    }
}
