using SolviMex;

/// <summary>
/// 服務主機設定：報價主機清單
/// </summary>
public class APIInfo
{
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
    }
}
