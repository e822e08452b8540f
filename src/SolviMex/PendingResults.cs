// TEMPORARY: stands in for the result classes that branch `strat` writes (LoginResult, BankBalanceResult,
// ConditionStrategyResult, HisConditionStrategyResult, DepositOptimumResult, FutInterestStoreResult,
// FutSprStoreResult, FutStoreSummaryResult, RealizedGainLossResult), with their constructors only, so that
// JalsaZoTrader.4.cs compiles; deleted when `strat` is merged.
using NXPositionPortfolio = Nexus.TCBus.NXPositionPortfolio;

namespace SolviMex
{
    public class LoginResult { internal LoginResult(Nexus.TCBus.NXLogin.SgnAPILoginYoRP rp) { Data = rp; } public object Data; }
    public class BankBalanceResult { internal BankBalanceResult(NXPositionPortfolio.PriCustomerBankBalanceYoRP rp, string account) { Data = rp; } public object Data; }
    public class ConditionStrategyResult { internal ConditionStrategyResult(Nexus.TCBus.NXAlgoCO.QryConditionStrategyRP rp) { Data = rp; } public object Data; }
    public class HisConditionStrategyResult { internal HisConditionStrategyResult(Nexus.TCBus.NXAlgoCO.QryConditionStrategyRP rp, DateTime sdate) { Data = rp; } public object Data; }
    public class DepositOptimumResult { internal DepositOptimumResult(NXPositionPortfolio.FutDepositOptimumYoRP rp) { Data = rp; } public object Data; }
    public class FutInterestStoreResult { internal FutInterestStoreResult(NXPositionPortfolio.FutInterestYoRP rp) { Data = rp; } public object Data; }
    public class FutSprStoreResult { internal FutSprStoreResult(NXPositionPortfolio.FutSprStoreYoRP rp) { Data = rp; } public object Data; }
    public class FutStoreSummaryResult { internal FutStoreSummaryResult(NXPositionPortfolio.FutStoreSummaryYoRP rp) { Data = rp; } public object Data; }
    public class RealizedGainLossResult { internal RealizedGainLossResult(NXPositionPortfolio.HisRealizedGainLossYoRP rp) { Data = rp; } public object Data; }
}
