/*
 * Turns EWGW enum values and scaled prices into short display labels, and reformats a timestamp
 * string for display. The methods share no state and can be called in any order. Prices arrive as
 * integers scaled by 10000 and are shown divided back to decimals.
 */
using System;

namespace SolviMex
{
    internal class SelectConditionStrategyFUNC
    {
        /// <summary>
        /// Joins transaction type, side and time in force, so Cash, Sell, IOC gives 現賣IOC. Any side
        /// other than Buy is shown as 賣.
        /// </summary>
        internal string GetOrderKind(EWGW.eTxnType TxnType, EWGW.eTIF tIF, EWGW.eSide side)
        {
            string sRs, sSide;
            sSide = side == EWGW.eSide.Buy ? "買" : "賣";

            // A time in force other than ROD, IOC or FOK leaves that part empty, so Cash and Buy
            // with such a value give 現買.
            switch (tIF)
            {
                case EWGW.eTIF.ROD:
                    sRs = "ROD";
                    break;
                case EWGW.eTIF.IOC:
                    sRs = "IOC";
                    break;
                case EWGW.eTIF.FOK:
                    sRs = "FOK";
                    break;
                default:
                    sRs = string.Empty;
                    break;
            }

            switch (TxnType)
            {
                case EWGW.eTxnType.Cash:
                    sRs = "現" + sSide + sRs;
                    break;
                case EWGW.eTxnType.MarginPurchase:
                    sRs = "融" + sSide + sRs;
                    break;
                case EWGW.eTxnType.ShortSell:
                    sRs = "劵" + sSide + sRs;
                    break;
                // Securities lending yields a label only for sells, such as 借賣ROD; a buy gives an
                // empty string.
                case EWGW.eTxnType.SBL:
                    if (side == EWGW.eSide.Sell)
                        sRs = "借賣" + sRs;
                    else
                        sRs = string.Empty;
                    break;
                // An unknown transaction type returns an empty string even when the time in force
                // was known.
                default:
                    sRs = string.Empty;
                    break;
            }


            return sRs;
        }

        /// <summary>
        /// OrderPrice is read only for Limit, where 253500 gives 限價25.35. PxTicks is read only for
        /// TradePxTicks, where -2 gives 成交價-2tick.
        /// </summary>
        internal string GetPrice(EWGW.eExecPxType type, ulong OrderPrice, Int32 PxTicks)
        {
            string sRs;
            switch (type)
            {
                case EWGW.eExecPxType.Market:
                    sRs = "市價";
                    break;
                case EWGW.eExecPxType.Limit:
                    sRs = $"限價{OrderPrice / 10000.00}";
                    break;
                case EWGW.eExecPxType.TradePxTicks:
                    sRs = $"成交價{PxTicks}tick";
                    break;
                case EWGW.eExecPxType.MarketRef:
                    sRs = "平盤價";
                    break;
                case EWGW.eExecPxType.MarketLimitUp:
                    sRs = "漲停價";
                    break;
                case EWGW.eExecPxType.MarketLimitDown:
                    sRs = "跌停價";
                    break;
                case EWGW.eExecPxType.Open:
                    sRs = "開盤價";
                    break;
                default:
                    sRs = string.Empty;
                    break;
            }
            return sRs;
        }

        /// <summary>
        /// Unlike GetPrice, every listed non-market type shows the scaled price as a plain number,
        /// so 125000 gives 12.5. Market shows text, and unknown types give an empty string.
        /// </summary>
        internal string GetOrderPrice(EWGW.eExecPxType type, ulong OrderPrice)
        {
            string sRs;
            switch (type)
            {
                case EWGW.eExecPxType.Market:
                    sRs = "市價";
                    break;
                case EWGW.eExecPxType.Limit:
                case EWGW.eExecPxType.TradePxTicks:
                case EWGW.eExecPxType.MarketRef:
                case EWGW.eExecPxType.MarketLimitUp:
                case EWGW.eExecPxType.MarketLimitDown:
                case EWGW.eExecPxType.Open:
                    sRs = $"{OrderPrice / 10000.00}";
                    break;
                default:
                    sRs = string.Empty;
                    break;
            }
            return sRs;
        }

        /// <summary>
        /// True for exactly five strategy values: STO, MLP, OCO, Arb and BTM.
        /// </summary>
        internal bool IsAPIStrategy(EWGW.eStrategy strategy)
        {
            return strategy == EWGW.eStrategy.STO
                || strategy == EWGW.eStrategy.MLP
                || strategy == EWGW.eStrategy.OCO
                || strategy == EWGW.eStrategy.Arb
                || strategy == EWGW.eStrategy.BTM;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Other input must match yyyyMMdd
        /// HH:mm:ss.ffffff exactly, with six fractional digits, and is reformatted to the minute,
        /// dropping seconds. Input that fails to parse is returned unchanged. The '/' in the output
        /// is the current culture's date separator.
        /// </summary>
        internal string ConvertDateTimeFormat(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            try
            {
                DateTime dateTime = DateTime.ParseExact(input, "yyyyMMdd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture);
                return dateTime.ToString("yyyy/MM/dd HH:mm");
            }
            catch
            {
                return input;
            }
        }
    }
}
