/*
 * Contracts for connections that a switch health-checks every Rate seconds, plus a handle
 * identifier.
 */
namespace NX_LiteShareLibrary.Switch
{
    /// <summary>
    /// 可檢查的連線：Rate 為檢查週期(秒)
    /// </summary>
    public interface ICheck
    {
        double Rate { get; }
        Task<bool> CheckAsync();
    }

    public interface IHandleID
    {
        string HandleID { get; }
    }
}
