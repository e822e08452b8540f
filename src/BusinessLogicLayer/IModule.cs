using Microsoft.Extensions.Configuration;

namespace BusinessLogicLayer
{
    /// <summary>
    /// 模組：第一次取用 ModuleHandle&lt;T&gt;.Instance 時以設定呼叫 Ini
    /// </summary>
    public interface IModule
    {
        void Ini(IConfiguration configuration);
    }

    public enum RegisterMode
    {
        /// <summary>
        /// 已註冊則不再註冊
        /// </summary>
        NullRegister,
        /// <summary>
        /// 一律註冊
        /// </summary>
        AlwaysRegister,
    }
}
