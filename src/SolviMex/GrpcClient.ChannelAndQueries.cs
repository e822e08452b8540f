/*
 * Builds the TLS channel for each trading host and wraps GrpcClient's login-time and account
 * queries. CreateChannel is the channel factory that ConnLogin hands to ChannelSetting.SetHosts.
 * Each query method puts the account and any filters into a request message, then passes it to
 * CallAPI with the account, the session token and the matching service method, always asking for
 * AES-GCM. Whatever CallAPI returns, including null, goes straight back to the caller, except in
 * GetWorkDayList, which stores the list itself. Run is a background loop that drops expired
 * account blocks once a minute for as long as this instance is the registered GrpcClient.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.ServiceHelper.Encypt;
using NXLogin = Nexus.TCBus.NXLogin;
using NXPositionPortfolio = Nexus.TCBus.NXPositionPortfolio;
using NXAlgoCO = Nexus.TCBus.NXAlgoCO;

namespace SolviMex
{
    /// <summary>
    /// GrpcClient 的通道建立、登入後查詢與背景工作
    /// </summary>
    internal partial class GrpcClient
    {
        /// <summary>
        /// 建立一台主機的通道：先取得主機憑證，再以 TLS 與 ChannelOptionList 連線
        /// </summary>
        internal static async Task<ChannelBase> CreateChannel(string host, int port)
        {
            // The PEM text is fetched over https from the same host and port and then passed to
            // the SSL credentials of the channel. A failed fetch is not caught here, so it
            // surfaces from the returned task.
            string pem = await Certificate.GetCertificateString($"https://{host}:{port}");
            return new Channel(host, port, new FortifyFix.Grpc.SslCredentials(pem), ChannelOptionList);
        }

        /// <summary>
        /// 背景工作：此執行個體為使用中的 GrpcClient 時，每分鐘清除已過期的帳號封鎖
        /// </summary>
        public async Task Run()
        {
            // The check runs before the first pass and again after each one-minute delay. Once
            // another GrpcClient is registered, or none is, this loop ends and the replaced
            // instance stops pruning.
            while (BusinessLogicLayer.ModuleHandle<GrpcClient>.NullableInstance == this)
            {
                try
                {
                    AccountBlockData.Execute(dic =>
                    {
                        // The expired keys are copied with ToList before any are removed, so
                        // removal happens only after enumeration has finished. For example, an
                        // entry blocked until 10:00 is removed on the first pass at or after
                        // 10:00, which can be up to a minute later.
                        foreach (var key in dic.Where(x => x.Value.BlockUntilDatetime <= DateTime.Now).Select(x => x.Key).ToList())
                            dic.Remove(key);
                    });
                }
                catch (Exception ex)
                {
                    // A failing pass is only logged, and the loop goes on to the next minute.
                    ex.LogException();
                }
                await Task.Delay(TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// 取得交易日清單：[0] 本交易日，[1] 下一交易日
        /// </summary>
        public void GetWorkDayList(string account, string token)
        {
            try
            {
                // On a null reply WorkDayList keeps its previous value. Each timestamp is shifted
                // to local time and then cut to the date. For example, on a UTC+8 machine an
                // instant at 16:00 UTC becomes the following local day.
                var rp = CallAPI<NXLogin.WorkDayListYoRP>(new AccountRQ { Account = account }, account, token, LoginSVCClient.QryWorkDayListYo, EncryptType.AesGcm);
                if (rp != null)
                    WorkDayList = rp.WorkDayList.Select(x => x.ToDateTime().ToLocalTime().Date).ToList();
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers see the old WorkDayList.
                ex.LogException();
            }
        }

        /// <summary>
        /// 帳號密碼與憑證資訊驗證
        /// </summary>
        public NXLogin.SgnAPILoginNxYoRP GetNxHash(string Account, string Pass, string ID, string CertInfo)
        {
            // This call runs before any session exists, so the token passed to CallAPI is an empty
            // string. The password travels in the Miima field.
            var rq = new NXLogin.SgnAPILoginNxYoRQ { LoginInfo = new LoginInfoV2 { LoginID = Account, Miima = Pass }, ID = ID, CertInfo = CertInfo };
            return CallAPI<NXLogin.SgnAPILoginNxYoRP>(rq, Account, "", LoginSVCClient.QrySgnAPILoginNxYo, EncryptType.AesGcm);
        }

        /// <summary>
        /// 使用者角色 (條件單權限)
        /// </summary>
        public GetUserPermissionRP GetUserPermission(AcnoDetail detail)
        {
            // The account and the investor ID both come from the logged-in AcnoDetail.
            var rq = new GetUserPermissionRQ { Account = detail.Account, ID = detail.ID };
            return CallAPI<GetUserPermissionRP>(rq, detail.Account, detail.Token, UserProfileSVCClient.GetUserPermission, EncryptType.AesGcm);
        }

        /// <summary>
        /// API 功能權限與使用限制
        /// </summary>
        public NXLogin.APIPermissionsYoRP GetAPIPermissions(AcnoDetail detail)
        {
            return CallAPI<NXLogin.APIPermissionsYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, LoginSVCClient.QryAPIPermissionsYo, EncryptType.AesGcm);
        }

        /// <summary>
        /// The simple account queries from here on differ only in their reply type and in the
        /// service method passed to CallAPI.
        /// </summary>
        public NXPositionPortfolio.PriCustomerBankBalanceYoRP GetBankBalance(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.PriCustomerBankBalanceYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryPriCustomerBankBalanceYo, EncryptType.AesGcm);

        /// <summary>
        /// Protobuf string fields cannot be set to null, so a null StkCode is sent as an empty
        /// string.
        /// </summary>
        public NXAlgoCO.QryConditionStrategyRP GetConditionStrategy(AcnoDetail detail, int StrategyType, string StkCode)
            => CallAPI<NXAlgoCO.QryConditionStrategyRP>(new NXAlgoCO.QryConditionStrategyRQ { Account = detail.Account, StrategyType = StrategyType, StkCode = StkCode ?? "" }, detail.Account, detail.Token, AlgoCOSVCClient.GetConditionStrategy, EncryptType.AesGcm);

        /// <summary>
        /// SDate and EDate are sent as the caller's strings, without conversion. JalsaZoTrader
        /// checks their "yyyy/MM/dd" form before calling this.
        /// </summary>
        public NXAlgoCO.QryConditionStrategyRP GetHisConditionStrategy(AcnoDetail detail, int StrategyType, string StkCode, string SDate, string EDate)
            => CallAPI<NXAlgoCO.QryConditionStrategyRP>(new NXAlgoCO.QryConditionStrategyRQ { Account = detail.Account, StrategyType = StrategyType, StkCode = StkCode ?? "", SDate = SDate, EDate = EDate }, detail.Account, detail.Token, AlgoCOSVCClient.GetHisConditionStrategy, EncryptType.AesGcm);

        public NXPositionPortfolio.FutDepositOptimumYoRP GetFutDepositOptimum(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.FutDepositOptimumYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryFutDepositOptimumYo, EncryptType.AesGcm);

        /// <summary>
        /// As with StkCode, a null Type or Currency is sent as an empty string.
        /// </summary>
        public NXPositionPortfolio.FutInterestYoRP GetFutInterestStore(AcnoDetail detail, string Type, string Currency)
            => CallAPI<NXPositionPortfolio.FutInterestYoRP>(new NXPositionPortfolio.FutInterestYoRQ { Account = detail.Account, Type = Type ?? "", Currency = Currency ?? "" }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryFutInterestYo, EncryptType.AesGcm);

        public NXPositionPortfolio.FutSprStoreYoRP GetFutSprStore(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.FutSprStoreYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryFutSprStoreYo, EncryptType.AesGcm);

        public NXPositionPortfolio.FutStoreSummaryYoRP GetFutStoreSummary(AcnoDetail detail)
            => CallAPI<NXPositionPortfolio.FutStoreSummaryYoRP>(new AccountRQ { Account = detail.Account }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryFutStoreSummaryYo, EncryptType.AesGcm);

        /// <summary>
        /// Google.Protobuf only builds a Timestamp from a UTC DateTime. ToUniversalTime treats an
        /// Unspecified value as local time, so local midnight on a UTC+8 machine is sent as 16:00
        /// UTC of the previous day.
        /// </summary>
        public NXPositionPortfolio.HisRealizedGainLossYoRP GetHisRealizedGainLoss(AcnoDetail detail, DateTime SDate, DateTime EDate)
            => CallAPI<NXPositionPortfolio.HisRealizedGainLossYoRP>(new NXPositionPortfolio.HisRealizedGainLossYoRQ { Account = detail.Account, SDate = SDate.ToUniversalTime().ToTimestamp(), EDate = EDate.ToUniversalTime().ToTimestamp() }, detail.Account, detail.Token, PositionPortfolioSVCClient.QryHisRealizedGainLossYo, EncryptType.AesGcm);
    }
}
