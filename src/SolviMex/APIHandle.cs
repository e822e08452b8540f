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
            objServer = lstServerInfo?.FirstOrDefault(x => x.ServerKey == strServerKey)?.ObberaPMMServer;
        }

        /// <summary> 各功能鍵最近一秒內的呼叫時間與每秒上限 </summary>
        private static readonly EasyLocker<Dictionary<string, (Queue<DateTime> Calls, int Limit)>> FunctionCalls = EasyLocker.CreateLocker(new Dictionary<string, (Queue<DateTime>, int)>());

        private static readonly HashSet<string> QuoteFunctions = new HashSet<string> { "GetStkClassifyPrice", "GetStkTickDetail", "GetWatchListAll", "GetStockInformation" };

        /// <summary>
        /// 記錄一次呼叫 (鍵為 帳號_功能名稱，未登入時為功能名稱)，並依功能類別取得帳號的每秒上限 (0 為不限)
        /// </summary>
        internal static void FunctionCounter(Acno acno, string functionName)
        {
            var control = acno?.AccountControl;
            int limit = control == null ? 0
                : functionName.StartsWith("Send") || functionName.StartsWith("Delete") ? control.OrderRQRPSCount
                : functionName.Contains("Subscribe") ? control.QuoteSubCount
                : functionName == "GetKLine" ? control.KLineCount
                : QuoteFunctions.Contains(functionName) ? control.QuoteRQRPSCount
                : control.AccountRQRPSCount;
            var key = acno == null ? functionName : $"{acno.HeaderAccount}_{functionName}";
            var now = DateTime.Now;
            FunctionCalls.Execute(x =>
            {
                if (!x.TryGetValue(key, out var calls))
                    calls = (new Queue<DateTime>(), limit);
                while (calls.Calls.Count > 0 && now - calls.Calls.Peek() >= TimeSpan.FromSeconds(1))
                    calls.Calls.Dequeue();
                calls.Calls.Enqueue(now);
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
            return max > 0 && count > max;
        }

        /// <summary>
        /// 超過使用限制的訊息
        /// </summary>
        internal static string ShowLimitMessage(enumQueryErrorType type, string functionName, int limit)
        {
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
        /// 本機 IP
        /// </summary>
        internal static string GetLocalAddress()
        {
            return JalsaZo.Extension.PropertyExtension.LocalIPAddress;
        }
    }
}
