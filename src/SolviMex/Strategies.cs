/*
 * Holds a strategy's plain data. StrategyBasic has the account, the validity window and an order
 * mode of type T. Strategy1 fixes that mode to StrategyOrder1 and adds trigger settings and order
 * settings. ConditionStrategyBasic stands apart, with an account, a type and a number.
 */
using System;

namespace SolviMex
{
    public class StrategyBasic<T>
    {
        //帳號
        public string Account;
        //策略有效起時間
        public DateTime EffTime;
        //策略有效迄時間
        public DateTime ExpTime;
        //下單設定
        public T Order;
    }

    /// <summary>
    /// 停損單、移動小停利單、OCO單、大小單
    /// </summary>
    public class Strategy1<T, T1> : StrategyBasic<StrategyOrder1>
    {
        //策略設定
        public T StrategySettings;
        //委託設定
        public OrderSettings1<OrderType1, T1> OrderSettings;
    }

    public class ConditionStrategyBasic
    {
        //帳號
        public string Account;
        //策略類別
        public StrategyType StrategyType;
        //策略編號
        public string StrategyNo;
    }
}
