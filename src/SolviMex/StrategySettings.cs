/*
 * Holds trigger settings as a market, a stock code and trigger values, exposing StkCode through
 * explicit interface members. StrategySettings also exposes its condition, direction and value
 * that way. MLPStrategySettings holds a base price and a pullback in the unit Pullback_Uint
 * selects. SpiderSettings and DayTradeSpiderSettings pair a list of spider triggers with one order
 * setting that names its own stock.
 */
using System.Collections.Generic;

namespace SolviMex
{
    public class StrategySettings : IStrategySettings
    {
        public enumMarketType MarketType;
        public string StkCode;
        public StrategyCondition1 Condition;
        public int Direction;
        public double Value;

        string IBaseStrategySettings.StkCode => StkCode;
        StrategyCondition1 IStrategySettings.Condition => Condition;
        int IStrategySettings.Direction => Direction;
        double IStrategySettings.Value => Value;
    }

    public class MLPStrategySettings : IBaseStrategySettings
    {
        public enumMarketType MarketType;
        public string StkCode;
        /// <summary>
        /// MLPStrategy sends this scaled by 10000 and requires it to be 0.7 to 1.7 times the
        /// opening reference price.
        /// </summary>
        public double Price;
        //回檔單位 1:%，2:元
        public int Pullback_Uint;
        //回檔值
        public double Pullback_Value;
        string IBaseStrategySettings.StkCode => StkCode;
    }

    public class SpiderSettings
    {
        public int Eligible;
        public List<SpiderStrategySettings> lstSettings;
        //委託設定
        public OrderSettings2<OrderType2, OrderPriceType1> OrderSettings;
    }

    public class SpiderStrategySettings : IBaseStrategySettings
    {
        public enumMarketType MarketType;
        public string StkCode;
        public StrategyCondition2 StrategyConditions;
        public int Direction;
        public double Price;
        public double Value;

        string IBaseStrategySettings.StkCode => StkCode;
    }

    public class DayTradeSpiderSettings
    {
        public int Eligible;
        public List<SpiderStrategySettings> lstSettings;
        //委託設定
        public OrderSettings2<OrderType3, OrderPriceType1> OrderSettings;
    }
}
