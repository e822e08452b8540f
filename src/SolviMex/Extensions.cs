/*
 * Turns strategy and order settings into display text, Spider trigger-expression strings and EWGW
 * request values, and checks those settings before a StrategyRQ is built. The text helpers build a
 * string for each condition, and the list variants join those strings. The mapping helpers (order
 * side and type, time in force, trigger and price configuration) feed FillCommonFields,
 * ApplyCondition, ToOcoPrice, ToOcoQty and ToTrigOrder, which fill the request objects. The
 * validators return an empty string when the input is valid, otherwise the first error message.
 * The two date checks read the trading-day list shared through the gRPC client module.
 */
using EWGW;
using static Nexus.TCBus.StrategyBulkRQ.Types;

namespace SolviMex;

internal static class Extensions
{
    /// <summary>
    /// This is read again from the module singleton on every access, so the date checks see
    /// whatever list the client holds at that moment. The checks treat entry 0 as the current
    /// trading day and entry 1 as the next one.
    /// </summary>
    public static List<DateTime> WorkDayList => BusinessLogicLayer.ModuleHandle<GrpcClient>.Instance.WorkDayList;

    /// <summary>
    /// 將選擇的時效轉為廣域要求的規格
    /// </summary>
    internal static string TimeInforceText(this int tif) => tif switch
    {
        0 => "ROD",
        3 => "IOC",
        4 => "FOK",
        _ => string.Empty
    };

    /// <summary>
    /// 將選擇的商品類別及下單價格轉為文字
    /// </summary>
    internal static string FormatPriceText(this IOrderSettings os) => os.PriceType?.ToString() switch
    {
        "成交價" => "成交價 " + os.OrderValue.ToString("+0;-0;0") + " tick",
        "限價" => os.OrderValue.ToString(),
        _ => os.PriceType?.ToString()
    };

    /// <summary>
    /// 將選擇的條件種類及設定條件數格式化
    /// </summary>
    internal static string FormatConditionText(this StrategySettings ss)
    {
        // Any Direction other than 1 renders as 小於等於, including values the validator would reject.
        var dirText = ss.Direction == 1 ? "大於等於" : "小於等於";
        // 總量 is entered in lots and is also shown in shares, so a Value of 5 renders as
        // "5(5000股)". Any other condition gets no value part.
        var valuePart = ss.Condition switch
        {
            StrategyCondition1.成交價 => $"{ss.Value}",
            StrategyCondition1.總量 => $"{ss.Value}({ss.Value * 1000}股)",
            StrategyCondition1.當日漲幅 or StrategyCondition1.當日跌幅 => $"{ss.Value}%",
            _ => string.Empty
        };
        // The result is condition name, then direction, then value. For example, 成交價 with
        // Direction 1 and Value 50 gives "成交價大於等於50".
        return $"{ss.Condition}{dirText}{valuePart}";
    }

    /// <summary>
    /// 條件設定列表所組合的條件結果
    /// </summary>
    internal static string FormatConditionText(this SpiderStrategySettings ss)
    {
        // The limit-up and limit-down conditions always read 等於, whatever Direction holds.
        // Direction 3 or an invalid value falls back to 大於等於 for the other conditions.
        var dirText = ss.StrategyConditions switch
        {
            StrategyCondition2.當日漲停 or StrategyCondition2.當日跌停 => "等於",
            _ => ss.Direction switch
            {
                1 => "大於等於",
                2 => "小於等於",
                _ => "大於等於"
            }
        };
        // The limit conditions show H or L instead of a number. Total rise and fall also show the
        // base Price, so Value 5 with Price 100 gives "5 %(以100為基準)".
        var valuePart = ss.StrategyConditions switch
        {
            StrategyCondition2.成交價 or StrategyCondition2.當日上漲 or StrategyCondition2.當日下跌 => $"{ss.Value} 元",
            StrategyCondition2.總量 => $"{ss.Value} 張",
            StrategyCondition2.當日漲幅 or StrategyCondition2.當日跌幅 => $"{ss.Value}%",
            StrategyCondition2.當日漲停 => "H",
            StrategyCondition2.當日跌停 => "L",
            StrategyCondition2.總漲幅 or StrategyCondition2.總跌幅 => $"{ss.Value} %(以{ss.Price}為基準)",
            _ => ss.Value.ToString()
        };
        return $"{ss.StrategyConditions}{dirText}{valuePart}";
    }

    // 組合條件模式文字
    internal static string EligibleText(this int Eligible) => Eligible switch
    {
        1 => "擇一符合",
        2 => "全部符合",
        _ => string.Empty
    };

    /// <summary>
    /// 條件設定列表所組合的觸發語法
    /// </summary>
    internal static string TrigGrammarText(this SpiderStrategySettings ss)
    {
        // Only total rise and total fall carry a base-price suffix, "@price", placed right after
        // the quote field name.
        string refPx = ss.StrategyConditions switch
        {
            StrategyCondition2.總漲幅 or StrategyCondition2.總跌幅 => $"@{ss.Price}",
            _ => string.Empty
        };
        // Percentages are divided by 100, so 當日漲幅 5 becomes ">=0.05", and falls are negated, so
        // 當日跌幅 3 becomes "<=-0.03". Limit-up and limit-down compare the limit field with the same
        // stock's sept_Deal field. 總量 turns lots into shares, so 5 becomes ">=5000". 成交價 with a
        // Direction other than 1 or 2 gets no comparison at all.
        string numeric = ss.StrategyConditions switch
        {
            StrategyCondition2.當日跌幅 or StrategyCondition2.總跌幅 => $"<=-{ss.Value / 100}",
            StrategyCondition2.當日漲幅 or StrategyCondition2.總漲幅 => $">={ss.Value / 100}",
            StrategyCondition2.當日下跌 => $"<=-{ss.Value}",
            StrategyCondition2.當日上漲 => $">={ss.Value}",
            StrategyCondition2.當日漲停 or StrategyCondition2.當日跌停 => "=$TWN." + ss.StkCode + ".sept_Deal",
            StrategyCondition2.總量 => $">={ss.Value * 1000}",
            StrategyCondition2.成交價 =>
                ss.Direction switch
                {
                    1 => $">={ss.Value}",
                    2 => $"<={ss.Value}",
                    _ => string.Empty
                },
            _ => string.Empty,
        };
        // Builds the full expression, stock code, then quote field, then optional base price, then
        // comparison. For example, stock 1234 with 當日漲幅 5 gives "$TWN.1234.sept_RngPxChgT>=0.05".
        return $"$TWN.{ss.StkCode}.{ss.StrategyConditions.PxTypeText()}{refPx}{numeric}";
    }

    /// <summary>
    /// 條件種類對應的行情PxType
    /// </summary>
    internal static string PxTypeText(this StrategyCondition2 condition) => condition switch
    {
        StrategyCondition2.成交價 => "sept_Deal",
        StrategyCondition2.總量 => "seqt_TotDeals",
        StrategyCondition2.總漲幅 or StrategyCondition2.總跌幅 => "sept_RngPxChgF",
        StrategyCondition2.當日漲停 => "sept_UpLimit",
        StrategyCondition2.當日跌停 => "sept_DownLimit",
        StrategyCondition2.當日漲幅 or StrategyCondition2.當日跌幅 => "sept_RngPxChgT",
        StrategyCondition2.當日上漲 or StrategyCondition2.當日下跌 => "sept_RngPxChgP",
        _ => string.Empty,
    };

    /// <summary>
    /// Items are numbered from 1 and joined with commas. For example, one 成交價 item with Direction 1
    /// and Value 50 gives "條件 1:1234成交價大於等於50 元".
    /// </summary>
    internal static string SpiderSettingsListText(this List<SpiderStrategySettings> list)
        => string.Join(",", list.Select((ss, i) => $"條件 {i + 1}:{ss.StkCode}{FormatConditionText(ss)}"));

    /// <summary>
    /// A leading S in either case is dropped, then the text keeps the first 4 and last 7
    /// characters. For example, "S12345678901" gives "1234-5678901". A remainder shorter than 7
    /// characters makes the range slice throw.
    /// </summary>
    internal static string AccountText(this string account)
    {
        var str = account.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? account[1..] : account;
        return $"{str[..4]}-{str[^7..]}";
    }

    internal static string TrigGrammarListText(this List<SpiderStrategySettings> list, int Eligible)
    {
        // Eligible 1 ("擇一符合") joins the item expressions with "or". Every other value, including
        // invalid ones, joins them with "and".
        string op = Eligible == 1 ? "or" : "and";
        return string.Join($" {op} ", list.Select(ss => TrigGrammarText(ss)));
    }

    /// <summary>
    /// 將單別類型轉換為廣域參數
    /// </summary>
    internal static (eSide, eTxnType) ToEwgwType(this object orderType) => orderType?.ToString() switch
    {
        "現股買進" => (eSide.eSide_Buy, eTxnType.eTxnType_Cash),
        "現股賣出" => (eSide.eSide_Sell, eTxnType.eTxnType_Cash),
        "融資買進" => (eSide.eSide_Buy, eTxnType.eTxnType_Margin),
        "融資賣出" => (eSide.eSide_Sell, eTxnType.eTxnType_Margin),
        "融劵買進" => (eSide.eSide_Buy, eTxnType.eTxnType_Short),
        "融劵賣出" => (eSide.eSide_Sell, eTxnType.eTxnType_Short),
        "借劵賣出" => (eSide.eSide_Sell, eTxnType.eTxnType_BorrowSell),
        _ => (eSide.eSide_Buy, eTxnType.eTxnType_Cash)
    };

    /// <summary>
    /// 委託時間效期轉換為廣域參數
    /// </summary>
    internal static eTIF ToEwgwTif(this int timeInforce) => timeInforce switch
    {
        0 => eTIF.eTIF_ROD,
        3 => eTIF.eTIF_IOC,
        4 => eTIF.eTIF_FOK,
        _ => eTIF.eTIF_ROD
    };

    /// <summary>
    /// 策略類型轉換為廣域參數
    /// </summary>
    internal static eStrategy ToStrategy(this StrategyType type) => type switch
    {
        StrategyType.STO => eStrategy.eStrategyType_STO,
        StrategyType.MLP => eStrategy.eStrategyType_Macro,
        StrategyType.OCO => eStrategy.eStrategyType_OCO,
        StrategyType.Spider => eStrategy.eStrategyType_Spider,
        StrategyType.MS_Spider => eStrategy.eStrategyType_MSS
    };

    /// <summary>
    /// 廣域參數轉換為策略類型
    /// </summary>
    internal static StrategyType ToStrategy(this eStrategy type) => type switch
    {
        eStrategy.eStrategyType_STO => StrategyType.STO,
        eStrategy.eStrategyType_Macro => StrategyType.MLP,
        eStrategy.eStrategyType_OCO => StrategyType.OCO,
        eStrategy.eStrategyType_Spider => StrategyType.Spider,
        eStrategy.eStrategyType_MSS => StrategyType.MS_Spider,
        _ => StrategyType.STO
    };

    /// <summary>
    /// 條件值設定轉換為廣域參數
    /// </summary>
    internal static (eExecPxType, eExecQtyType, eOperator, double, sChgUnitCond) ToTrigConfig(this IStrategySettings ss) => ss.Condition switch
    {
        StrategyCondition1.成交價 => (
            eExecPxType.eExecPxType_FollowtheDeal,
            eExecQtyType.eExecQtyType_TrigLeaves,
            ss.Direction == 2 ? eOperator.eOperator_le : eOperator.eOperator_ge,
            ss.Value * 10000,
            new sChgUnitCond { ChangeUnit = eSChangeUnit.eSChangeUnit_Pricetick, Dev = (int)Math.Round(ss.Value * 10000) }),
        StrategyCondition1.總量 => (
            eExecPxType.eExecPxType_PrepairEstimated,
            eExecQtyType.eExecQtyType_TotDeals,
            eOperator.eOperator_ge,
            ss.Value * 1000, new()),// STO/MLP/OCO用交易量 空白鍵預估揭示量 eExecQtyType.eExecQtyType_TotDeals
        StrategyCondition1.當日漲幅 => (
            eExecPxType.eExecPxType_RangePriceChgPercentToLastPClose,
            eExecQtyType.eExecQtyType_TrigLeaves,
            eOperator.eOperator_ge,
            ss.Value * 10000 / 100,
            new sChgUnitCond { ChangeUnit = eSChangeUnit.eSChangeUnit_Percentage, Dev = (int)Math.Round(ss.Value * 10000 / 100) }),
        StrategyCondition1.當日跌幅 => (
            eExecPxType.eExecPxType_RangePriceChgPercentToLastPClose,
            eExecQtyType.eExecQtyType_TrigLeaves,
            eOperator.eOperator_le,
            -Math.Abs(ss.Value * 10000 / 100),
            new sChgUnitCond { ChangeUnit = eSChangeUnit.eSChangeUnit_Percentage, Dev = (int)Math.Round(ss.Value * -10000 / 100) }),
        _ => (eExecPxType.eExecPxType_PrepairEstimated, eExecQtyType.eExecQtyType_TrigLeaves, eOperator.eOperator_ge, ss.Value, new())
    };

    /// <summary>
    /// 下單價格轉為廣域參數
    /// </summary>
    internal static (eExecPxType, ulong, int) GetPriceConfig(this IOrderSettings os) => os.PriceType?.ToString() switch
    {
        "限價" => (eExecPxType.eExecPxType_Limit, (ulong)Math.Round(os.OrderValue * 10000), 0),
        "成交價" => (eExecPxType.eExecPxType_FollowtheDeal, 0, (int)os.OrderValue),
        "漲停" => (eExecPxType.eExecPxType_PriceLimitUp, 0, 0),
        "平盤" => (eExecPxType.eExecPxType_PriceFlat, 0, 0),
        "跌停" => (eExecPxType.eExecPxType_PriceLimitDown, 0, 0),
        _ => (eExecPxType.eExecPxType_Unspecified, 0, 0)
    };

    #region STO/MLP/OCO/Spider/MS_Spider
    /// <summary>
    /// 將條件選擇後的值填入STO/MLP/OCO相對應的Object
    /// </summary>
    internal static void ApplyCondition(this StrategyRQ.Types.Cond_OCO oco, IStrategySettings ss, bool isSGO)
    {
        // isSGO chooses between the SG and SL field pairs. Conditions that do not appear below
        // leave the object untouched.
        switch (ss.Condition)
        {
            // Price-like conditions (price, daily rise %, daily fall %) set the price block. Their
            // threshold travels as Dev inside PxUnit, which ToTrigConfig fills in.
            case StrategyCondition1.成交價 or StrategyCondition1.當日漲幅 or StrategyCondition1.當日跌幅:
                if (isSGO)
                    oco.SGOCOSetPrice = ss.ToOcoPrice();
                else
                    oco.SLOCOSetPrice = ss.ToOcoPrice();
                break;
            // 總量 sets the quantity block instead, and ToOcoQty turns lots into shares.
            case StrategyCondition1.總量:
                if (isSGO)
                    oco.SGOCOSetQty = ss.ToOcoQty();
                else
                    oco.SLOCOSetQty = ss.ToOcoQty();
                break;
        }
    }

    /// <summary>
    /// 將STO/MLP下單完策略後續動作轉為廣域參數
    /// </summary>
    internal static eExecInst ToEwgwExecInst(this StrategyOrder1 order) => order switch
    {
        StrategyOrder1.成交就停 => eExecInst.eExecInst_ExecUntilPartial,
        StrategyOrder1.觸發就停 => eExecInst.eExecInst_IfCondMetThaEnd,
        StrategyOrder1.下單到滿 => eExecInst.eExecInst_NoneSpecified,
        StrategyOrder1.每次同量 => eExecInst.eExecInst_SameQty,
        _ => eExecInst.eExecInst_NoneSpecified
    };

    /// <summary>
    /// 將Spider/MSS下單完策略後續動作轉為廣域參數
    /// </summary>
    internal static eExecInst ToEwgwExecInst(this StrategyOrder2 order) => order switch
    {
        StrategyOrder2.交易到設定單位全部成交 => eExecInst.eExecInst_NoneSpecified,
        StrategyOrder2.母單成交子單就立即下單 => eExecInst.eExecInst_ExecUntilPartial,
        _ => eExecInst.eExecInst_NoneSpecified
    };

    /// <summary>
    /// Writes the fields shared by every strategy type. StrATSSEQ is built from the local clock as
    /// month-day-time with six fractional-second digits.
    /// </summary>
    private static void InternalFill(StrategyRQ rq, string stkCode, IOrderSettings os, eStrategy strategy, string userDefined)
    {
        // The order type is matched by its ToString text. A null or unmatched type becomes a cash
        // buy.
        var (side, txnType) = os.OrderType.ToEwgwType();
        rq.StrATSSEQ = DateTime.Now.ToString("MMdd-HHmmss.ffffff");
        rq.Strategy = strategy;
        rq.StrStkNo = stkCode;
        rq.BS = side;
        rq.TxnType = txnType;
        rq.TIF = os.TimeInforce.ToEwgwTif();
        rq.UserDefined = userDefined;
    }

    /// <summary>
    /// This overload takes the stock code from the strategy settings. The two overloads below take
    /// it from the order settings.
    /// </summary>
    internal static void FillCommonFields(this StrategyRQ rq, IBaseStrategySettings ss, IOrderSettings os, eStrategy strategy, string userDefined)
        => InternalFill(rq, ss.StkCode, os, strategy, userDefined);

    /// <summary>
    /// Same fill as above, but the stock code comes from an OrderSettings2 with OrderType2.
    /// </summary>
    internal static void FillCommonFields(this StrategyRQ rq, OrderSettings2<OrderType2, OrderPriceType1> os, eStrategy strategy, string userDefined)
        => InternalFill(rq, os.StkCode, os, strategy, userDefined);

    /// <summary>
    /// Same again, for order settings typed with OrderType3.
    /// </summary>
    internal static void FillCommonFields(this StrategyRQ rq, OrderSettings2<OrderType3, OrderPriceType1> os, eStrategy strategy, string userDefined)
        => InternalFill(rq, os.StkCode, os, strategy, userDefined);

    /// <summary>
    /// 條件值轉成STO/MLP/OCO條件所使用的格式
    /// </summary>
    internal static StrategyRQ.Types.Cond_OCO.Types.Cond_OCO_SetPrice ToOcoPrice(this IStrategySettings ss)
    {
        // 將條件轉換為廣域所需的數據
        var (pxType, _, pxROP, _, pxUnit) = ss.ToTrigConfig();

        // Only the price type, operator and unit are used; the threshold sits in PxUnit.Dev. For
        // example, 成交價 50.5 gives Dev 505000 in tick units, and 當日漲幅 3 gives Dev
        // round(3×10000/100) = 300 in percentage units.
        return new StrategyRQ.Types.Cond_OCO.Types.Cond_OCO_SetPrice
        {
            PxType = pxType,
            PxROP = pxROP,
            PxUnit = pxUnit
        };
    }

    /// <summary>
    /// 條件值轉成STO/MLP/OCO條件所使用的格式
    /// </summary>
    internal static StrategyRQ.Types.Cond_OCO.Types.Cond_OCO_SetQty ToOcoQty(this IStrategySettings ss)
    {
        // 將條件轉換為廣域所需的數據
        var (_, _, pxROP, _, _) = ss.ToTrigConfig();

        // The operator comes from ToTrigConfig, which is always eOperator_ge for 總量. Qty turns
        // lots into shares, so 5 becomes 5000.
        return new StrategyRQ.Types.Cond_OCO.Types.Cond_OCO_SetQty
        {
            QtyType = eExecQtyType.eExecQtyType_TotDeals,   //交易量
            QtyROP = pxROP,
            Qty = (ulong)Math.Round(ss.Value * 1000)
        };
    }
    #endregion

    #region Spider/MSS
    /// <summary>
    /// 下單設定轉成Spider/MSS條件所使用的格式
    /// </summary>
    internal static StrategyRQ.Types.Cond_Spider.Types.TrigOrder ToTrigOrder<T>(this OrderSettings2<T, OrderPriceType1> os, string trigGrammar = "1=1")
    {
        // pxROP is the limit price scaled by 10000 for 限價 (12.35 becomes 123500) and 0 otherwise.
        // pxTick carries the tick offset only for 成交價.
        var (pxType, pxROP, pxTick) = os.GetPriceConfig();
        var (side, txnType) = os.OrderType!.ToEwgwType();
        var tif = os.TimeInforce.ToEwgwTif();
        // OrderQty is in lots, so 3 becomes 3000 shares.
        var qty = os.OrderQty * 1000;
        // When no grammar is given, the trigger expression is "1=1".
        return new StrategyRQ.Types.Cond_Spider.Types.TrigOrder
        {
            TrigGrammar = trigGrammar,
            BS = side,
            TxnType = txnType,
            OrdStkNo = os.StkCode,
            OrdQty = qty,
            OrdPxType = pxType,
            OrdPx = pxROP,
            OrdPxTicks = pxTick,
            TIF = tif
        };
    }

    /// <summary>
    /// 檢查後台條件設定Input參數
    /// </summary>
    internal static string CheckStrategySettings(this StrategySettings ss, Dictionary<string, double> stkDic)
    {
        // check收盤參考價
        if (ss.Condition != StrategyCondition1.成交價 && ss.Direction == 2)
            return "條件方向“小於等於”僅用於條件-成交價，請檢查條件參數";
        // The 小於等於 restriction is checked before general direction validity, so an invalid
        // Direction on a non-price condition gets the general message.
        if (ss.Direction is not (1 or 2))
            return "條件方向設定有誤，請檢查條件參數";
        
        // A null dictionary is treated the same as a missing stock code. Either way, no reference
        // price can be found.
        if (stkDic == null || !stkDic.ContainsKey(ss.StkCode))
            return $"市場別或股票代號輸入有誤，無法取得設定之股票{ss.StkCode}開盤參考價，請檢查條件參數";

        double refPrice = stkDic[ss.StkCode];

        switch (ss.Condition)
        {
            case StrategyCondition1.成交價:
                // The price must fall within 0.7 to 1.7 times the reference price, both ends
                // included. A reference of 100 allows 70 through 170.
                if (ss.Value < refPrice * 0.7 || ss.Value > refPrice * 1.7)
                    return "成交價超過開盤參考價0.7~1.7倍，請檢查條件參數";
                break;

            case StrategyCondition1.當日漲幅:
            case StrategyCondition1.當日跌幅:
                // Percentages from 0.01 through 10 pass. A Value of 10.5 fails.
                if (ss.Value < 0.01 || ss.Value > 10)
                    return $"{ss.Condition.GetDescriptionName()}超過範圍0.01~10%，請檢查條件參數";
                break;
            case StrategyCondition1.總量:
                // The lot count must be a positive whole number, so 2.5 and 0 both fail.
                if (ss.Value != Math.Truncate(ss.Value) || ss.Value <= 0)
                    return "總數須為整數並大於0，請檢查條件參數";
                break;
            default:
                break;
        }
        // An empty string means the settings passed. Conditions without a case here are not
        // range-checked.
        return string.Empty;
    }

    /// <summary>
    /// 檢查後台條件設定Input參數
    /// </summary>
    internal static string CheckSettingsListPrice(this List<SpiderStrategySettings> ssList, Dictionary<string, double> stkDic)
    {
        // An empty list returns an empty string without any lookup.
        string msg = string.Empty;
        foreach (var c in ssList)
        {
            if (stkDic == null || !stkDic.ContainsKey(c.StkCode))
                return $"市場別或股票代號輸入有誤，無法取得設定之股票{c.StkCode}開盤參考價，請檢查條件參數";

            double refPrice = stkDic[c.StkCode];

            // Arms are tried in order. For total rise or fall, the percent range is checked before
            // the base price, so only the first failure is reported. Conditions without an arm
            // always pass.
            msg = c.StrategyConditions switch
            {
                StrategyCondition2.成交價 when c.Value < refPrice * 0.7 || c.Value > refPrice * 1.7
                    => "成交價超過開盤參考價0.7~1.7倍，請檢查條件參數",
                StrategyCondition2.當日漲幅 or StrategyCondition2.當日跌幅 when c.Value < 0.01 || c.Value > 10
                    => $"{c.StrategyConditions.GetDescriptionName()}超過範圍0.01~10%，請檢查條件參數",
                StrategyCondition2.總漲幅 or StrategyCondition2.總跌幅 when c.Value < 0.01 || c.Value > 100
                    => $"{c.StrategyConditions.GetDescriptionName()}超過範圍0.01~100%，請檢查條件參數",
                StrategyCondition2.總漲幅 or StrategyCondition2.總跌幅 when c.Price < refPrice * 0.7 || c.Price > refPrice * 1.7
                    => "基準價超過開盤參考價0.7~1.7倍，請檢查條件參數",
                StrategyCondition2.當日上漲 or StrategyCondition2.當日下跌 when c.Value < 0.01 || c.Value > 9999
                    => $"{c.StrategyConditions.GetDescriptionName()}超過範圍0.01~9999，請檢查條件參數",
                StrategyCondition2.總量 when c.Value != Math.Truncate(c.Value) || c.Value <= 0
                    => "總數須為整數並大於0，請檢查條件參數",
                _ => string.Empty,
            };

            // Stops at the first item that fails. A passing item overwrites msg with empty, so the
            // result comes from the last item checked.
            if (!string.IsNullOrEmpty(msg))
                break;
        }
        return msg;
    }
    #endregion

    /// <summary>
    /// 檢查後台委託設定Input參數
    /// </summary>
    internal static string CheckOrderSettings(this IOrderSettings os, Dictionary<string, double> stkDic, string stock)
    {
        //1) check tif
        if (os.TimeInforce is not (0 or 3 or 4))
            return "委託時間效期設定有誤，請檢查條件參數";
        
        // 2) check收盤參考價
        if (stkDic == null || !stkDic.ContainsKey(stock))
            return $"市場別或股票代號輸入有誤，無法取得設定之股票{stock}開盤參考價，請檢查條件參數";

        // The reference price is looked up by the stock argument, not by a field of os.
        double refPrice = stkDic[stock];

        // Only OrderPriceType1 values are range-checked. Any other price type kind skips straight
        // to success.
        if (os.PriceType is OrderPriceType1 priceType)
        {
            switch (priceType)
            {
                case OrderPriceType1.限價:
                    // Same 0.7 to 1.7 times band as the condition check. A reference of 50 allows
                    // limits from 35 through 85.
                    if (os.OrderValue < refPrice * 0.7 || os.OrderValue > refPrice * 1.7)
                        return "限價超過開盤參考價0.7~1.7倍，請檢查條件參數";
                    break;

                case OrderPriceType1.成交價:
                    // The tick offset must be a whole number from -8 through 8, so -8 passes while
                    // 8.5 and 9 fail.
                    if (Math.Abs(os.OrderValue) > 8 || os.OrderValue % 1 != 0)
                        return "成交價+-tick值超出範圍+-8tick，請檢查條件參數";
                    break;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// 檢查條件物組織是否符合各策略的需求
    /// </summary>
    internal static string CheckStrategy(this List<SpiderStrategySettings> ssList, int eligible)
    {
        //1) condition can't be empty.
        if (ssList.Count < 1)
            return "無設定條件，請檢查條件參數";
        
        // A list may hold from 1 to 8 conditions.
        if (ssList.Count > 8)
            return "條件單最多僅能設定8個物件，請檢查條件參數";

        //2) direction should be "大於等於", "小於等於", or "無"
        if (ssList.Any(s => s.Direction is not (1 or 2 or 3)))
            return "條件方向設定有誤，請檢查條件參數";
        
        // Direction 2 (小於等於) is allowed only on 成交價.
        if (ssList.Any(s => s.StrategyConditions != StrategyCondition2.成交價 && s.Direction == 2))
            return "條件方向“小於等於”僅用於條件-成交價，請檢查條件參數";
        
        // Direction 3 ("無") is allowed only on the two limit conditions.
        if (ssList.Any(s => s.StrategyConditions != StrategyCondition2.當日漲停 && s.StrategyConditions != StrategyCondition2.當日跌停 && s.Direction == 3))
            return "條件方向“無”僅用於條件-當日漲停、當日跌停，請檢查條件參數";

        //3) StkCode, Condition, Direction can't be the same
        if (ssList.GroupBy(x => new { x.StkCode, x.StrategyConditions, x.Direction })
            .Where(g => g.Count() > 1).Count() > 0)
            return "同商品同種類同方向不可重複，請檢查條件參數";
        
        // △“當日漲幅及當日跌幅”不能同時設定
        // △“總漲幅及總跌幅”不能同時設定
        // △“當日漲停及當日跌停”不能時設定
        // △“當日上漲及當日下跌”不能同時設定
        if (eligible == 2)
        {
            // Opposite pairs are checked only when every condition must match, and only within one
            // stock. A daily rise on one stock with a daily fall on another is allowed.
            var stkGroups = from ss in ssList group ss by ss.StkCode into CondStk select CondStk;
            foreach (var stkObj in stkGroups)
            {
                // Reduces the stock's items to its distinct condition kinds, so duplicates do not
                // matter here.
                var filterList = stkObj.GroupBy(x => x.StrategyConditions).Select(g => g.Key).ToList();
                // Each pair check returns at once with the message CheckCondition built.
                if (!CheckCondition(filterList,
                    StrategyCondition2.當日漲幅, StrategyCondition2.當日跌幅, out string msg))
                    return msg;

                // Total rise and total fall may not both be set on one stock.
                if (!CheckCondition(filterList,
                    StrategyCondition2.總漲幅, StrategyCondition2.總跌幅, out msg))
                    return msg;

                // Limit-up and limit-down may not both be set on one stock.
                if (!CheckCondition(filterList,
                    StrategyCondition2.當日漲停, StrategyCondition2.當日跌停, out msg))
                    return msg;

                // Daily up-amount and daily down-amount may not both be set on one stock.
                if (!CheckCondition(filterList,
                    StrategyCondition2.當日上漲, StrategyCondition2.當日下跌, out msg))
                    return msg;
            }
        }
        // Empty means the list passed every check.
        return string.Empty;
    }

    /// <summary>
    /// 策略起始日及終止日是否介於交易日起算89個日曆日之內
    /// </summary>
    internal static string CheckDate(this DateTime EffTime, DateTime ExpTime)
    {
        // At least two entries are needed, because after the close the next trading day is used.
        if (WorkDayList == null || WorkDayList.Count < 2)
            return "無法取得交易日清單，請重新嘗試";

        // Before 13:30 local time the window starts on entry 0; from 13:30 on it starts on entry
        // 1.
        DateTime startDate = DateTime.Now.TimeOfDay < new TimeSpan(13, 30, 0)
            ? WorkDayList[0]
            : WorkDayList[1];

        // The window covers the start day plus 89 calendar days, both ends included. A start on
        // day D allows D through D+89.
        DateTime endDate = startDate.AddDays(89);

        // Only the date parts are compared, so the time of day in EffTime or ExpTime does not
        // matter.
        if (EffTime.Date < startDate.Date || EffTime.Date > endDate.Date)
            return $"策略起始日超過範圍，請檢查條件參數";

        // The expiry date is checked against the same window. Its order relative to EffTime is not
        // checked here.
        if (ExpTime.Date < startDate.Date || ExpTime.Date > endDate.Date)
            return $"策略終止日超過範圍，請檢查條件參數";

        return string.Empty;
    }

    /// <summary>
    /// Day-trade strategies must start and end on a single trading day, chosen with the same 13:30
    /// cutoff as CheckDate.
    /// </summary>
    public static string DayTradeCheckDate(DateTime EffTime, DateTime ExpTime)
    {
        if (WorkDayList == null || WorkDayList.Count < 2)
            return "無法取得交易日清單，請重新嘗試";

        bool beforeClose = DateTime.Now.TimeOfDay < new TimeSpan(13, 30, 0);
        DateTime targetDate = beforeClose
            ? WorkDayList[0]
            : WorkDayList[1];
        // The message wording names the same day that was chosen, today's or the next trading
        // day's.
        string txtTargetDay = beforeClose ? "當日" : "下一交易日當日";

        // Dates must equal the target day exactly. A later date inside the normal window still
        // fails.
        if (EffTime.Date != targetDate.Date)
            return $"策略起始日僅限{txtTargetDay}有效，請檢查條件參數";

        // The expiry must fall on that same target day as well.
        if (ExpTime.Date != targetDate.Date)
            return $"策略終止日僅限{txtTargetDay}有效，請檢查條件參數";


        return string.Empty;
    }

    /// <summary>
    /// Returns false with a message naming both conditions when the list holds c1 and c2. Otherwise
    /// it returns true with an empty message.
    /// </summary>
    internal static bool CheckCondition(List<StrategyCondition2> Condition, StrategyCondition2 c1, StrategyCondition2 c2, out string message)
    {
        if (Condition.Contains(c1) && Condition.Contains(c2))
        {
            message = $"當條件全部符合，{c1.GetDescriptionName()}及{c2.GetDescriptionName()}不可同時設定，請檢查條件參數";
            return false;
        }
        message = string.Empty;
        return true;
    }
}
