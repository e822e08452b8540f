/*
 * Shared helpers for server information and usage limits. They look up a quote-server connection
 * by service key and count calls per account and function in a one-second sliding window. They
 * test those counts against per-account limits and build the limit messages. They also download
 * the environment's server-info JSON over HTTP and turn it into an APIInfo, together with the host
 * record saved beside the log directory. FunctionCounter has to run for a key before
 * FunctionOverLimit can see anything: a key that was never counted reads as zero calls with no
 * limit.
 */
using System.Text.Json;

namespace SolviMex
{
    /// <summary>
    /// 服務主機設定的共用函式
    /// </summary>
    internal static class APIHandle
    {
        /// <summary>
        /// 依服務鍵取得主機清單中的連線，找不到時為 null
        /// </summary>
        internal static void GetPMMServer(ref List<APIInfo.ServerInfo> lstServerInfo, out ObberaMsg objServer, string strServerKey)
        {
            // A null list or a key with no match gives null; the ref list itself is left
            // unchanged.
            objServer = lstServerInfo?.FirstOrDefault(x => x.ServerKey == strServerKey)?.ObberaPMMServer;
        }

        /// <summary> 各功能鍵最近一秒內的呼叫時間與每秒上限 </summary>
        private static readonly EasyLocker<Dictionary<string, (Queue<DateTime> Calls, int Limit)>> FunctionCalls = EasyLocker.CreateLocker(new Dictionary<string, (Queue<DateTime>, int)>());

        /// <summary>
        /// These four function names are counted against QuoteRQRPSCount instead of the
        /// account-query limit.
        /// </summary>
        private static readonly HashSet<string> QuoteFunctions = new HashSet<string> { "GetStkClassifyPrice", "GetStkTickDetail", "GetWatchListAll", "GetStockInformation" };

        /// <summary>
        /// 記錄一次呼叫 (鍵為 帳號_功能名稱，未登入時為功能名稱)，並依功能類別取得帳號的每秒上限 (0 為不限)
        /// </summary>
        internal static void FunctionCounter(Acno acno, string functionName)
        {
            var control = acno?.AccountControl;
            // The tests run in order, so the first match wins: "SendOrder" or "DeleteStrategy"
            // gives OrderRQRPSCount, "SubscribeStockTick" gives QuoteSubCount, "GetStkTickDetail"
            // gives QuoteRQRPSCount, and "GetBankBalance" falls through to AccountRQRPSCount. With
            // no AccountControl the limit is 0, meaning unlimited.
            int limit = control == null ? 0
                : functionName.StartsWith("Send") || functionName.StartsWith("Delete") ? control.OrderRQRPSCount
                : functionName.Contains("Subscribe") ? control.QuoteSubCount
                : functionName == "GetKLine" ? control.KLineCount
                : QuoteFunctions.Contains(functionName) ? control.QuoteRQRPSCount
                : control.AccountRQRPSCount;
            // Callers of FunctionOverLimit must build the same key, for example "A123_GetKLine"
            // after login and "GetKLine" without an account.
            var key = acno == null ? functionName : $"{acno.HeaderAccount}_{functionName}";
            var now = DateTime.Now;
            FunctionCalls.Execute(x =>
            {
                if (!x.TryGetValue(key, out var calls))
                    calls = (new Queue<DateTime>(), limit);
                // Sliding window: with calls stored at 0.0, 0.3 and 0.9 s, a call at 1.2 s drops
                // 0.0 because it is 1.2 s old, keeps 0.3 and 0.9, then adds 1.2, leaving a count
                // of 3.
                while (calls.Calls.Count > 0 && now - calls.Calls.Peek() >= TimeSpan.FromSeconds(1))
                    calls.Calls.Dequeue();
                calls.Calls.Enqueue(now);
                // The entry is written back with the newest limit, so a changed account control
                // takes effect on the next call while the same queue is kept.
                x[key] = (calls.Calls, limit);
            });
        }

        /// <summary>
        /// 最近一秒內的呼叫是否超過每秒上限，limit 為上限
        /// </summary>
        internal static bool FunctionOverLimit(string key, out int limit)
        {
            var (count, max) = FunctionCalls.Execute(x => x.TryGetValue(key, out var calls) ? (calls.Calls.Count, calls.Limit) : (0, 0));
            limit = max;
            // The count already includes the current call, so with a limit of 5 the sixth call
            // within one second is the first one over; a limit of 0 is never over.
            return max > 0 && count > max;
        }

        /// <summary>
        /// 超過使用限制的訊息
        /// </summary>
        internal static string ShowLimitMessage(enumQueryErrorType type, string functionName, int limit)
        {
            // Any type not listed, including the query type, falls to the per-second query
            // message.
            return type switch
            {
                enumQueryErrorType.OverSBOnceLimit => $"{functionName} 執行異常，超過單次訂閱上限{limit}個商品",
                enumQueryErrorType.OverSBTotalLimit => $"{functionName} 執行異常，超過訂閱總數上限{limit}個商品",
                enumQueryErrorType.OverRQRPOrderLimit => $"{functionName} 執行異常，超過單次下單上限{limit}筆",
                enumQueryErrorType.OverRQRPLoginLimit => $"{functionName} 執行異常，超過每秒登入上限{limit}次",
                _ => $"{functionName} 執行異常，超過每秒查詢上限{limit}次，請稍後再試",
            };
        }

        /// <summary>
        /// 取得環境的服務主機設定檔，位址為設定 SolviMex:APIInfo:{環境}
        /// </summary>
        internal static async Task<APIInfoForJson> GetAPIInfoForJson(enumEnvironmentMode mode)
        {
            var key = $"SolviMex:APIInfo:{mode}";
            // When Configuration is null the url is null, which leads to the exception below.
            var url = BusinessLogicLayer.LogicHandle.Instance.Configuration?[key];
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException($"未設定服務主機設定檔位址 {key}");
            // Each call creates its own client with a 30-second timeout; GetStringAsync throws on
            // a non-success status, and a JSON body of null deserializes to null.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            return JsonSerializer.Deserialize<APIInfoForJson>(await client.GetStringAsync(url));
        }

        /// <summary>
        /// 服務主機設定檔轉為 APIInfo，並讀回 Log 目錄旁保存的主機紀錄
        /// </summary>
        internal static APIInfo GetAPIInfo(APIInfoForJson json)
        {
            // A server with no market list gets an empty list, so later code can read LstMarket
            // without a null check.
            static APIInfo.ServerInfo ToServerInfo(APIInfoForJson.Server x) => new APIInfo.ServerInfo
            {
                ServerKey = x.ServerKey,
                Description = x.Description,
                Host = x.Host,
                Port = x.Port,
                LstMarket = x.LstMarket ?? new List<int>(),
            };
            var info = new APIInfo
            {
                Version = json.Version ?? "",
                ExpireDate = json.ExpireDate ?? "",
                EXpireRemindDate = json.EXpireRemindDate ?? "",
                PostA = json.PostA ?? "",
                RetentionLogDay = json.RetentionLogDay,
                SecurityControl = json.SecurityControl,
                SubscribeTotalCount = json.SubscribeTotalCount,
                OneMKLine = json.OneMKLine,
                FiveMKLine = json.FiveMKLine,
                DayKLine = json.DayKLine,
                WeekKLine = json.WeekKLine,
                MonthKLine = json.MonthKLine,
                GrpcServers = json.GrpcServers?.Select(ToServerInfo).ToList() ?? new List<APIInfo.ServerInfo>(),
                QuoteServers = json.QuoteServers?.Select(ToServerInfo).ToList() ?? new List<APIInfo.ServerInfo>(),
            };
            // Example: SaveLogPath "C:\app\Log\" is trimmed to "C:\app\Log", which gives
            // "C:\app\Log.XChangeLog.json" beside the Log folder; a null SaveLogPath leaves only
            // ".XChangeLog.json", relative to the working directory.
            var logPath = Path.TrimEndingDirectorySeparator(LogHandle.SaveLogPath ?? "");
            info.PersistencePath = Path.Combine(Path.GetDirectoryName(logPath) ?? "", $"{Path.GetFileName(logPath)}.XChangeLog.json");
            if (File.Exists(info.PersistencePath))
                info.Persistence = JsonSerializer.Deserialize<APIInfo.PersistenceData>(File.ReadAllText(info.PersistencePath)) ?? info.Persistence;
            return info;
        }

        /// <summary>
        /// 本機 IP
        /// </summary>
        internal static string GetLocalAddress()
        {
            return JalsaZo.Extension.PropertyExtension.LocalIPAddress;
        }
    }
}
