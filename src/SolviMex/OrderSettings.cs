/*
 * Holds an order's type, time in force, price type, order value and quantity in four shapes. Each
 * shape exposes these through IOrderSettings with explicit interface members, so shared code can
 * read any shape without knowing its type arguments; enum values come back boxed as object. The
 * two-argument forms type both the order type and the price type, while the one-argument forms
 * keep the order type as object. Only OrderSettings2<T, T1> carries MarketType and StkCode, which
 * lets an order name a stock other than its trigger's.
 */
namespace SolviMex
{
    public class OrderSettings1<T, T1> : IOrderSettings
    {
        public T OrderType;
        public int TimeInforce;
        public T1 PriceType;
        public double OrderValue;
        public int OrderQty;

        object IOrderSettings.OrderType => OrderType;
        object IOrderSettings.PriceType => PriceType;
        double IOrderSettings.OrderValue => OrderValue;
        int IOrderSettings.TimeInforce => TimeInforce;
        int IOrderSettings.OrderQty => OrderQty;
    }

    public class OrderSettings2<T, T1> : IOrderSettings
    {
        public enumMarketType MarketType;
        public string StkCode;
        public T OrderType;
        public int TimeInforce;
        public T1 PriceType;
        public double OrderValue;
        public int OrderQty;

        object IOrderSettings.OrderType => OrderType;
        object IOrderSettings.PriceType => PriceType;
        double IOrderSettings.OrderValue => OrderValue;
        int IOrderSettings.TimeInforce => TimeInforce;
        int IOrderSettings.OrderQty => OrderQty;
    }

    public class OrderSettings1<TPrice> : IOrderSettings
    {
        public object OrderType { get; set; }
        public int TimeInforce { get; set; }
        public TPrice PriceType { get; set; }
        public double OrderValue { get; set; }
        public int OrderQty { get; set; }

        object IOrderSettings.OrderType => OrderType;
        object IOrderSettings.PriceType => PriceType;
        double IOrderSettings.OrderValue => OrderValue;
        int IOrderSettings.TimeInforce => TimeInforce;
        int IOrderSettings.OrderQty => OrderQty;
    }

    public class OrderSettings2<TPrice> : IOrderSettings
    {
        public object OrderType { get; set; }
        /// <summary>
        /// TimeInforce has no setter, and nothing in this class assigns it, so it stays 0 and the
        /// interface reports 0.
        /// </summary>
        public int TimeInforce { get; }
        public TPrice PriceType { get; set; }
        public double OrderValue { get; set; }
        public int OrderQty;

        object IOrderSettings.OrderType => OrderType;
        object IOrderSettings.PriceType => PriceType;
        double IOrderSettings.OrderValue => OrderValue;
        int IOrderSettings.TimeInforce => TimeInforce;
        int IOrderSettings.OrderQty => OrderQty;
    }
}
