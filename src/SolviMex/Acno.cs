/*
 * Holds the state of one logged-in account: the credentials as typed, account details, usage
 * limits, function and market rights, and a lock-guarded table of quote subscriptions keyed by
 * market and stock code. StartTokenCheck arms a timer for the token's TTL that only writes a log
 * line when the token expires. Dispose cancels that timer, so an account disposed before its TTL
 * runs out logs nothing.
 */
using JalsaZo.Extension;

namespace SolviMex
{
    /// <summary>
    /// 已登入帳號的連線資料
    /// </summary>
    internal class Acno : IDisposable
    {
        /// <summary> 登入時輸入的帳號 </summary>
        public string HeaderAccount;
        /// <summary> 登入時輸入的密碼 </summary>
        public string HeaderPass;
        /// <summary> 憑證資訊 </summary>
        public string CertInfo;
        public AcnoDetail AcnoDetail;
        public APIInfo.AccountControl AccountControl;
        public List<FCodeRight> LstFCodeRight = new List<FCodeRight>();
        public List<MarketRight> LstMarketRight = new List<MarketRight>();
        /// <summary> 報價訂閱商品表: "市場別|商品代碼" → "報價類型|欄位" </summary>
        public EasyLocker<Dictionary<string, HashSet<string>>> 報價訂閱商品表 = EasyLocker.CreateLocker(new Dictionary<string, HashSet<string>>());

        /// <summary>
        /// Set only by StartTokenCheck; it stays null when there is no TTL, which Dispose handles
        /// through ?..
        /// </summary>
        private CancellationTokenSource TokenCheck;

        public FCodeRight GetFCodeRight(string gsFunctionName)
        {
            // Returns the first entry whose FCode equals the function name, or null when there is
            // none or the list is null.
            return LstFCodeRight?.FirstOrDefault(x => x.FCode == gsFunctionName);
        }

        /// <summary>
        /// Token 到期時記錄，帳號需重新登入
        /// </summary>
        public void StartTokenCheck()
        {
            // No details or a TTL of zero or less means no expiry timer is armed.
            if (AcnoDetail == null || AcnoDetail.TTL <= 0)
                return;
            TokenCheck = new CancellationTokenSource();
            var token = TokenCheck.Token;
            // Example: with TTL 3600 the log line is written after one hour. A cancelled delay
            // still runs this continuation, but IsCanceled is then true and nothing is logged.
            Task.Delay(TimeSpan.FromSeconds(AcnoDetail.TTL), token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                    LogHandle.WriteTxtLog(enumLogType.System, $"[{HeaderAccount}] Token已逾期，請重新登入", HeaderAccount, nameof(StartTokenCheck));
            });
        }

        public void Dispose()
        {
            // ?. skips accounts that never armed a timer; Cancel is handed to SafeDispose together
            // with the source.
            TokenCheck?.SafeDispose(TokenCheck.Cancel);
        }
    }

    /// <summary>
    /// 帳號明細
    /// </summary>
    internal class AcnoDetail
    {
        public string Account;
        public string Pass;
        public bool IsSubAccount;
        public string ID;
        public string SalesmanNo;
        public byte AttributeFlag;
        public string Token;
        /// <summary> Token 有效秒數 </summary>
        public int TTL;
        public string ECToken;
        public string SubAccount;
        public string Pfxpath;
        public string PfxPass;
        public string PrivateHash;
        public string SecuritiesCompanyIsHasSubbranch;
        /// <summary> 可使用的條件單種類 </summary>
        public List<StrategyType> StrategyPermissions = new List<StrategyType>();
    }

    /// <summary>
    /// 市場權限
    /// </summary>
    internal class MarketRight
    {
        public int MarketNo;
        public string Item;
        public string StkCode;
        public string Right;
    }

    /// <summary>
    /// 功能權限
    /// </summary>
    internal class FCodeRight
    {
        public string FCode;
        public string Desc;
        public bool IsEnabled;
        public bool IsSignature;
    }

    internal class Authority
    {
    }
}
