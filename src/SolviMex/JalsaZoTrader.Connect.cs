/*
 * Connection bootstrap for JalsaZoTrader. It keeps a per-instance id for logs and checks that
 * every trading service channel has a host. ConnLogin logs the local address, then sets hosts for
 * each gRPC service group, merges the settings, and registers a GrpcClient. The client's
 * background loop starts only when this call was the one that registered it.
 */
using BusinessLogicLayer;
using GrpcConnects;

namespace SolviMex
{
    public partial class JalsaZoTrader
    {
        /// <summary> 此 API 執行個體的識別碼 </summary>
        private readonly string strUID = Guid.NewGuid().ToString("N");

        /// <summary>
        /// 交易主機的各服務都已連上時為 true
        /// </summary>
        private async Task<bool> SetRunStatus()
        {
            // The result is true only when every listed service channel has a current host, so one
            // missing service makes it false.
            var ok = await 已連到任何服務();
            LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(SetRunStatus)}] 交易主機連線:{ok}", strUID);
            return ok;
        }

        private sealed partial class gu
        {
            /// <summary>
            /// 版本檢查並連線交易主機，此版本已終止服務時為 true
            /// </summary>
            private async Task<bool> alt(bool bShowMsgBox)
            {
                // Open's result is negated, so alt is true exactly when Open returned false.
                return !await doit.Open(bShowMsgBox);
            }
        }
    }

    /// <summary>
    /// 連線交易主機
    /// </summary>
    internal static class ConnLogin
    {
        /// <summary>
        /// 連線前的通道檢查：記錄此執行個體與本機位址
        /// </summary>
        internal static Task 通道檢查(Action<string> onMessage, Action<string> onError, IntPtr handle, string uid)
        {
            try
            {
                // onMessage receives the same text that is logged. An exception from building the
                // address, from logging, or from onMessage reaches onError as its message only.
                var msg = $"[{nameof(通道檢查)}] UID:{uid} IP:{APIHandle.GetLocalAddress()}";
                LogHandle.WriteTxtLog(enumLogType.System, msg, uid);
                onMessage(msg);
            }
            catch (Exception ex)
            {
                onError(ex.Message);
            }
            // All the work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 依交易主機清單為各 gRPC 用戶端設定主機並啟用，回傳 GrpcClient (第一次時建立、註冊並執行)
        /// </summary>
        internal static Task<GrpcClient?> 取得群組連線(List<APIInfo.ServerInfo> serverList, List<APIInfo.ServerInfo> serverListForLog)
        {
            // Each ServerKey gets a single SetHosts call with all its host and port pairs, in list
            // order, and CreateChannel as the factory.
            foreach (var group in serverList.GroupBy(x => x.ServerKey))
            {
                ChannelSetting.SetHosts(group.Key, group.Select(x => (x.Host, x.Port)), GrpcClient.CreateChannel);
                LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(取得群組連線)}] {group.Key}:{string.Join(",", group.Select(x => $"{x.Host}:{x.Port}"))}");
            }
            // These servers are only logged, and a null list is treated as empty.
            foreach (var server in serverListForLog ?? new List<APIInfo.ServerInfo>())
                LogHandle.WriteTxtLog(enumLogType.System, $"[{nameof(取得群組連線)}] {server.Description}:{server.Host}:{server.Port}");
            // Merge runs once, after every group has been set.
            ChannelSetting.Merge();

            var client = new GrpcClient();
            // Run starts only when RegisterModule returns true. The returned value is whatever
            // instance is registered, which may be an earlier client instead of the one created
            // here.
            if (ModuleHandle<GrpcClient>.RegisterModule(() => client, RegisterMode.NullRegister))
                _ = Task.Run(() => client.Run());
            return Task.FromResult<GrpcClient?>(ModuleHandle<GrpcClient>.Instance);
        }
    }
}
