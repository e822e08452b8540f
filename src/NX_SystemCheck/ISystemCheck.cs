/*
 * A system check item exposes an enable flag, a display name and an async check.
 */
namespace NX_SystemCheck
{
    /// <summary>
    /// 系統檢查項目：SystemCheckAsync 以反射找出並執行
    /// </summary>
    public interface ISystemCheck
    {
        bool IsEnable { get; }
        string 檢查項目名稱 { get; }
        Task<SystemCheckDetail> CheckAsync();
    }
}
