// Stands in for the gateway's back-end records: the "Gateway" section of data.json (accounts with their
// balances and positions, products with their ticks and day bars, the API-info document's values).
// Prices and amounts are plain numbers here; the gateway scales them as its contracts say.
namespace StandIn.Gateway;

public sealed class GatewayData
{
    public int TokenTTL { get; set; } = 86400;
    public List<DateTime> Holidays { get; set; } = new();
    public List<GwAccount> Accounts { get; set; } = new();
    public List<GwStock> Stocks { get; set; } = new();
    /// <summary>The document's values; settings under Server:ApiInfo override them (e.g. Version, ExpireDate).</summary>
    public APIInfoForJson ApiInfo { get; set; } = new();
}

public sealed class GwAccount
{
    public string Account { get; set; }
    public string Password { get; set; }
    public string ID { get; set; }
    public string Name { get; set; }
    public string CertInfo { get; set; } = "";
    public string CertFlag { get; set; } = "0";
    public int Seller { get; set; }
    /// <summary>"xxNN": NN-1 strategy types are granted.</summary>
    public string Role { get; set; } = "RL06";
    public List<string> SignFunctions { get; set; } = new();
    public List<string> DisabledFunctions { get; set; } = new();
    public Nexus.TCBus.NXLogin.APIPermissionsYoRP.Types.Permission Limits { get; set; } = new();
    public List<GwBank> Bank { get; set; } = new();
    public List<GwPosition> Positions { get; set; } = new();
    public List<GwRealized> Realized { get; set; } = new();
    public List<GwFutPosition> FutPositions { get; set; } = new();
    public List<GwFutEquity> FutEquity { get; set; } = new();
}

public sealed class GwBank { public string BankAccount { get; set; } public decimal Balance { get; set; } }

public sealed class GwPosition
{
    public int MarketNo { get; set; }
    public string StkCode { get; set; }
    public string TradeKind { get; set; } = "0";
    public long Qty { get; set; }
    public decimal Price { get; set; }
    public DateTime TradeDate { get; set; }
    public long Interest { get; set; }
}

public sealed class GwRealized
{
    public int MarketNo { get; set; }
    public string StkCode { get; set; }
    public DateTime TradeDate { get; set; }
    public string TradeKind { get; set; } = "0";
    public string OrderNo { get; set; }
    public decimal Price { get; set; }
    public int Qty { get; set; }
    public int Charge { get; set; }
    public int Tax { get; set; }
    /// <summary>The lots this sale closed.</summary>
    public List<GwReversal> Reversals { get; set; } = new();
}

public sealed class GwReversal { public DateTime OpenDate { get; set; } public decimal BuyPrice { get; set; } public long Qty { get; set; } }

public sealed class GwFutPosition
{
    public string CommodityID { get; set; }
    public string CallPut { get; set; } = "";
    public int SettlementMonth { get; set; }
    public decimal StrikePrice { get; set; }
    public string BuySell { get; set; }
    public int Qty { get; set; }
    public decimal AvgPrice { get; set; }
    public decimal MarketPrice { get; set; }
    public int Multiplier { get; set; } = 1;
    public string Currency { get; set; } = "TWD";
    public bool Overseas { get; set; }
}

public sealed class GwFutEquity { public string Currency { get; set; } public decimal Balance { get; set; } public decimal Margin { get; set; } }

public sealed class GwStock
{
    public int MarketNo { get; set; }
    public string StockID { get; set; }
    public string Name { get; set; }
    public decimal RefPrice { get; set; }
    public List<GwTick> Ticks { get; set; } = new();
    public List<GwBar> Days { get; set; } = new();
}

/// <summary>A deal of today; Time is "HH:mm:ss".</summary>
public sealed class GwTick { public string Time { get; set; } public decimal Price { get; set; } public long Vol { get; set; } public decimal Bid { get; set; } public decimal Ask { get; set; } }

public sealed class GwBar { public DateTime Date { get; set; } public decimal Open { get; set; } public decimal High { get; set; } public decimal Low { get; set; } public decimal Close { get; set; } public long Vol { get; set; } }
