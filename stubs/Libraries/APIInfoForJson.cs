// Stands in for the contract of the remote service-host configuration document ("API info"): the
// library reads it (APIHandle.GetAPIInfoForJson) and the stand-in server writes it, as JSON.
using System.Collections.Generic;

public sealed class APIInfoForJson
{
    /// <summary>The current API version; the library's FileVersion at or below it is old once EXpireRemindDate has passed.</summary>
    public string Version { get; set; }
    /// <summary>"yyyyMMdd": an old version stops working on this day.</summary>
    public string ExpireDate { get; set; }
    /// <summary>"yyyyMMdd": after this day an old version is told to update.</summary>
    public string EXpireRemindDate { get; set; }
    /// <summary>The announcement.</summary>
    public string PostA { get; set; }
    public int RetentionLogDay { get; set; }
    public bool SecurityControl { get; set; }
    public int SubscribeTotalCount { get; set; }
    /// <summary>K-line ranges: [0] most days (minute and day lines) or most years (week and month lines).</summary>
    public int[] OneMKLine { get; set; }
    public int[] FiveMKLine { get; set; }
    public int[] DayKLine { get; set; }
    public int[] WeekKLine { get; set; }
    public int[] MonthKLine { get; set; }
    /// <summary>One entry per gRPC client name (ServerKey), e.g. "NX_LoginSVCClient".</summary>
    public List<Server> GrpcServers { get; set; }
    /// <summary>The quote (PMM) servers: ServerKey "RQRP" for trade reports, others per market.</summary>
    public List<Server> QuoteServers { get; set; }

    public sealed class Server
    {
        public string ServerKey { get; set; }
        public string Description { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public List<int> LstMarket { get; set; }
    }
}
