using System.ComponentModel;

namespace SolviMex
{
    /// <summary>
    /// 錯誤回應類型 (intMark)
    /// </summary>
    public enum enumErrorType : int
    {
        /// <summary> 連線等系統錯誤 </summary>
        Error = 0,
        /// <summary> API 功能錯誤 </summary>
        APIError = 1,
    }

    /// <summary>
    /// OnResponse 功能代碼 (dwIndex)
    /// </summary>
    public enum enumOnResponseType : int
    {
        /// <summary> 登出 </summary>
        Logout = 100006,
    }

    /// <summary>
    /// K線類型
    /// </summary>
    public enum KLineType : int
    {
        一分線 = 1,
        五分線 = 5,
        日線 = 11,
        周線 = 12,
        月線 = 13,
    }

    /// <summary>
    /// 條件單送出模式：Yes/Add 為新增(正式送單)，Delete 為刪除
    /// </summary>
    public enum PlainModeType : int
    {
        Yes = 1,
        Add = Yes,
        Delete = 2,
    }

    /// <summary>
    /// 條件單策略種類
    /// </summary>
    public enum StrategyType : int
    {
        [Description("停損單")]
        STO = 1,
        [Description("MLP區間高點單")]
        MLP = 2,
        [Description("OCO單")]
        OCO = 3,
        Spider = 4,
        MS_Spider = 5,
    }

    /// <summary>
    /// 委託類別 (STO/MLP)
    /// </summary>
    public enum OrderType1 : int
    {
        現股買進, 現股賣出, 融資買進, 融資賣出, 融劵買進, 融劵賣出, 借劵賣出,
    }

    /// <summary>
    /// 委託類別 (OCO/蜘蛛單)
    /// </summary>
    public enum OrderType2 : int
    {
        現股買進, 現股賣出, 融資買進, 融資賣出, 融劵買進, 融劵賣出, 借劵賣出,
    }

    /// <summary>
    /// 委託類別 (當沖蜘蛛單)
    /// </summary>
    public enum OrderType3 : int
    {
        現股買進, 現股賣出,
    }

    /// <summary>
    /// 委託價格類別
    /// </summary>
    public enum OrderPriceType1 : int
    {
        限價, 成交價, 漲停, 平盤, 跌停,
    }

    /// <summary>
    /// 委託價格類別 (MLP)
    /// </summary>
    public enum OrderPriceType2 : int
    {
        成交價, 漲停, 平盤, 跌停, 市價,
    }

    /// <summary>
    /// 下單方式
    /// </summary>
    public enum StrategyOrder1 : int
    {
        成交就停, 觸發就停, 下單到滿, 每次同量, 等待成交就停, 等待成交停損,
    }

    /// <summary>
    /// 下單方式 (蜘蛛單)
    /// </summary>
    public enum StrategyOrder2 : int
    {
        交易到設定單位全部成交, 母單成交子單就立即下單,
    }

    /// <summary>
    /// 觸發條件
    /// </summary>
    public enum StrategyCondition1 : int
    {
        成交價, 總量, 當日漲幅, 當日跌幅,
    }

    /// <summary>
    /// 觸發條件 (蜘蛛單)
    /// </summary>
    public enum StrategyCondition2 : int
    {
        成交價, 總量, 當日漲幅, 當日跌幅, 總漲幅, 總跌幅, 當日漲停, 當日跌停, 當日上漲, 當日下跌,
    }

    public static class EnumEx
    {
        /// <summary>
        /// 取得列舉的 Description，沒有則回傳名稱
        /// </summary>
        public static string GetDescriptionName(this System.Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() is DescriptionAttribute d ? d.Description : value.ToString();
        }
    }
}
