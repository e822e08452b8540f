using System.Text.Json;
using SolviMex;

/// <summary>
/// 服務主機設定：版本與到期日、公告、使用限制、服務主機清單
/// </summary>
public class APIInfo
{
    /// <summary> 目前的 API 版本 </summary>
    public string Version = "";
    /// <summary> 舊版終止服務日 yyyyMMdd </summary>
    public string ExpireDate = "";
    /// <summary> 舊版開始提醒更新日 yyyyMMdd </summary>
    public string EXpireRemindDate = "";
    /// <summary> 公告 </summary>
    public string PostA = "";
    /// <summary> Log 保留天數 </summary>
    public int RetentionLogDay;
    /// <summary> 是否啟用使用限制 </summary>
    public bool SecurityControl;
    /// <summary> 訂閱報價總數上限 </summary>
    public int SubscribeTotalCount;
    /// <summary> K線可查範圍：[0] 天數、[1] 年數 </summary>
    public int[] OneMKLine, FiveMKLine, DayKLine, WeekKLine, MonthKLine;
    /// <summary> 登入帳號使用限制(多帳號取最大值) </summary>
    public EasyLocker<AccountControl> AccountControlHandle = new EasyLocker<AccountControl>(null);
    /// <summary> 保存於本機的主機紀錄 </summary>
    public PersistenceData Persistence = new PersistenceData();
    /// <summary> 交易(gRPC)主機 </summary>
    internal List<ServerInfo> GrpcServers = new List<ServerInfo>();
    /// <summary> 報價主機 </summary>
    internal List<ServerInfo> QuoteServers = new List<ServerInfo>();
    /// <summary> 主機紀錄檔 </summary>
    internal string PersistencePath;

    public class PersistenceData
    {
        /// <summary> 各服務上次連線的主機 </summary>
        public Dictionary<string, string> XChangeLog { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 取得環境的主機清單：回傳各服務鍵的主機(第一個為 主機:埠，第二個為主機)，
    /// 並輸出交易主機與報價主機
    /// </summary>
    public IDictionary<string, IList<string>> GenericServer(string env, out List<ServerInfo> outServerList, out List<ServerInfo> outServerListForLog)
    {
        outServerList = GrpcServers;
        outServerListForLog = QuoteServers;
        return GrpcServers.Concat(QuoteServers).GroupBy(x => x.ServerKey)
            .ToDictionary(g => g.Key, g => (IList<string>)new List<string> { $"{g.First().Host}:{g.First().Port}", g.First().Host });
    }

    /// <summary>
    /// 保存目前各服務的主機
    /// </summary>
    public async Task Save()
    {
        foreach (var server in GenericServer("", out _, out _))
            Persistence.XChangeLog[server.Key] = server.Value[0];
        if (!string.IsNullOrEmpty(PersistencePath))
            await File.WriteAllTextAsync(PersistencePath, JsonSerializer.Serialize(Persistence));
    }

    /// <summary>
    /// 一台報價主機（PMM），包一個 ObberaMsg 連線
    /// </summary>
    public class ServerInfo
    {
        /// <summary> 服務鍵（"RQRP" 或報價主機代碼，例如 "TW"） </summary>
        public string ServerKey;
        /// <summary> 主機描述（例如 "台股報價"） </summary>
        public string Description;
        /// <summary> 此主機服務的市場別（enumMarketType） </summary>
        public List<int> LstMarket = new List<int>();
        /// <summary> 主機位址 </summary>
        public string Host;
        /// <summary> 通訊埠（0 = 443） </summary>
        public int Port;

        /// <summary> 此主機的連線 </summary>
        internal ObberaMsg ObberaPMMServer { get; private set; }

        internal bool PMMServerHasHandle()
        {
            return ObberaPMMServer != null;
        }

        internal void PMMServerSetHandle(string serverKey, MessageReceivedEventHandler handler)
        {
            ObberaPMMServer = new ObberaMsg(serverKey);
            ObberaPMMServer.OnReply += handler;
        }

        internal void PMMServerSetDescription(string description)
        {
            ObberaPMMServer.SetDescption(description);
        }

        internal void PMMServerSetServerKey(string serverKey)
        {
            ObberaPMMServer.SetServerKey(serverKey);
        }

        internal void PMMServerSetLanguage(byte language)
        {
            ObberaPMMServer.SetLanguage(language);
        }

        internal bool PMMServerOpen()
        {
            try
            {
                ObberaPMMServer.Open(Host, Port);
                return true;
            }
            catch (Exception ex)
            {
                LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(PMMServerOpen)}] {Description} ErrMsg={ex.Message}", Description, nameof(PMMServerOpen));
                return false;
            }
        }

        internal void PMMServerDisconnect()
        {
            ObberaPMMServer?.Disconnect();
        }

        internal void PMMServerDispose()
        {
            ObberaPMMServer?.DisposeInstance();
        }
    }

    /// <summary>
    /// 帳號使用限制
    /// </summary>
    public class AccountControl
    {
        public string Account;
        /// <summary> 單筆下單每次內含最多筆數 </summary>
        public int BATCHCount;
        /// <summary> 單筆下單每秒限制 </summary>
        public int OrderRQRPSCount;
        /// <summary> 帳務類查詢每秒限制 </summary>
        public int AccountRQRPSCount;
        /// <summary> 報價類查詢每秒限制 </summary>
        public int QuoteRQRPSCount;
        /// <summary> 訂閱報價每秒限制 </summary>
        public int QuoteSubCount;
        /// <summary> 訂閱報價每次最多個商品 </summary>
        public int QuoteSubCountForOnce;
        /// <summary> 訂閱報價上限 </summary>
        public int QuoteSubMax;
        /// <summary> K線查詢每秒限制 </summary>
        public int KLineCount;

        /// <summary> 複本：合併各帳號的上限時不改動帳號自己的 </summary>
        internal AccountControl Clone() => (AccountControl)MemberwiseClone();
    }
}
