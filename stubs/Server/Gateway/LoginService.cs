// Stands in for the gateway's NX_LoginSVC: login against the data file's accounts, the hash and
// certificate check, API permissions and limits, work days, and the heartbeat stream.
using System.Security.Cryptography;
using System.Text;
using Grpc.Core;
using Nexus.TCBus;
using Nexus.TCBus.NXLogin;
using Nexus.TCBus.NXPositionPortfolio;
using Nexus.TCBus.NXTradeTW;
using Nexus.TCBus.NXAlgoCOV2;

namespace StandIn.Gateway;

public sealed class LoginService(GatewayState state) : NX_LoginSVC.NX_LoginSVCBase
{
    GwAccount Verify(LoginInfoV2 info)
    {
        var account = state.FindAccount(info.LoginID);
        return account != null && account.Password == info.Miima ? account : null;
    }

    public override Task<ObberaPBMsg> QrySgnAPILoginYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<SgnAPILoginYoRQ>(request, context, (rq, _) =>
        {
            var account = Verify(rq.LoginInfo);
            if (account == null)
                return new SgnAPILoginYoRP { RtnCode = "0002" };
            var session = state.Login(account);
            return new SgnAPILoginYoRP
            {
                RtnCode = "0001",
                Account = account.Account,
                InvesotrID = account.ID,
                Seller = account.Seller,
                CertFlag = account.CertFlag,
                Token = session.Token,
                TTL = state.Data.TokenTTL,
                ECToken = Hash(session.Token, account.Account),
                Name = account.Name,
                CertInfo = account.CertInfo,
            };
        }, needSession: false);

    public override Task<ObberaPBMsg> QrySgnFutFCMLogin(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<SgnFutFCMLoginRQ>(request, context, (rq, _) =>
        {
            var account = Verify(rq.LoginInfo);
            if (account == null)
                return new SgnFutFCMLoginRP { RtnCode = "0002" };
            var rp = new SgnFutFCMLoginRP { RtnCode = "0001" };
            rp.AccountInfoList.Add(state.Data.Accounts.Where(a => a.ID == account.ID)
                .Select(a => new SgnFutFCMLoginRP.Types.AccountInfo { Account = a.Account }));
            return rp;
        }, needSession: false);

    public override Task<ObberaPBMsg> QrySgnAPILoginNxYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<SgnAPILoginNxYoRQ>(request, context, (rq, _) =>
        {
            var account = Verify(rq.LoginInfo);
            return new SgnAPILoginNxYoRP
            {
                CheckFlag = account != null,
                CheckCertFlag = account != null && account.ID == rq.ID && account.CertInfo == rq.CertInfo,
                PrivateHash = account == null ? "" : Hash(account.Account, account.ID, account.CertInfo),
            };
        }, needSession: false);

    public override Task<ObberaPBMsg> QryAPIPermissionsYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var account = session.Account;
            var rp = new APIPermissionsYoRP { Account = account.Account };
            rp.FuncPermissionList.Add(new[] { NX_LoginSVC.Descriptor, NX_PositionPortfolioSVC.Descriptor, NX_Trade_TW_SVC.Descriptor,
                    NX_StockInfoSVC.Descriptor, NX_AlgoCOSVC.Descriptor, NX_UserProfileSVC.Descriptor }
                .SelectMany(s => s.Methods)
                .Select(m => new APIPermissionsYoRP.Types.FuncPermission
                {
                    FuncName = m.Name,
                    Desc = m.Name,
                    IsEnabled = !account.DisabledFunctions.Contains(m.Name),
                    IsSignature = account.SignFunctions.Contains(m.Name),
                }));
            rp.PermissionList.Add(account.Limits);
            return rp;
        });

    /// <summary>Answered without a session: the library asks for it after any login reply, before it holds a token.</summary>
    public override Task<ObberaPBMsg> QryWorkDayListYo(ObberaPBMsg request, ServerCallContext context)
        => state.Answer<AccountRQ>(request, context, (rq, session) =>
        {
            var rp = new WorkDayListYoRP();
            rp.WorkDayList.Add(state.WorkDays(DateTime.Today, 2).Select(GatewayState.Stamp));
            return rp;
        }, needSession: false);

    /// <summary>Heartbeats are answered with JustActive, a subscription count change (Http) with CallOnResponse
    /// carrying the account's total; ForceLogout, sent on each new stream, needs no answer.</summary>
    public override async Task QryHeartBit(IAsyncStreamReader<ObberaPBMsg> requestStream, IServerStreamWriter<ObberaPBMsg> responseStream, ServerCallContext context)
    {
        await foreach (var msg in requestStream.ReadAllAsync(context.CancellationToken))
        {
            HeartBitRQ rq;
            KeySet keys;
            try
            {
                rq = Envelope.Open<HeartBitRQ>(msg, out keys);
            }
            catch (GatewayFault fault)
            {
                await responseStream.WriteAsync(Envelope.Seal(msg, null, null, fault.SysCode));
                continue;
            }
            rq.KeyValue.TryGetValue("Account", out var account);
            var rp = new HeartBitRP { Type = HeartBitType.JustActive };
            switch (rq.Type)
            {
                case HeartBitType.ForceLogout:
                    continue;
                case HeartBitType.Http:
                    if (!state.IsLoggedIn(account) || !rq.KeyValue.TryGetValue("Count", out var count) || !int.TryParse(count, out var n))
                        continue;
                    rp.Type = HeartBitType.CallOnResponse;
                    rp.KeyValue.Add("payload", rq.KeyValue.GetValueOrDefault("payload", ""));
                    rp.KeyValue.Add("Count", state.Subscribe(account, n).ToString());
                    break;
            }
            rp.KeyValue.Add("Account", account ?? "");
            await responseStream.WriteAsync(Envelope.Seal(msg, rp, keys));
        }
    }

    static string Hash(params string[] parts) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))));
}
