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
    }
}
