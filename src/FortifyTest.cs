/*
 * Creates an instance of every type that GetTypesWithInterface returns for IFortifyTest and awaits
 * each RunTest in turn. Progress goes to the optional print callback.
 */
using FortifyFix;
using System;
using System.Threading.Tasks;


public static class FortifyTest
{
    public static async Task<Result> RunTest(Action<string>? print)
    {
        var types = typeof(IFortifyTest).GetTypesWithInterface();
        foreach (var type in types)
        {
            
            try
            {
                // Needs a parameterless constructor; a failure here is caught the same way as a
                // failing test.
                var instance = Activator.CreateInstance(type);
                if (instance is IFortifyTest fortifyTest)
                {
                    await fortifyTest.RunTest();
                    print?.Invoke($"[{type.FullName}] Fortify檢驗完成");
                }
            }
            catch (Exception e)
            {
                print?.Invoke(e.Fortify_G_E_T_Msg());
                // Stops at the first failure, so later types are not run.
                return new Result() {Success = false, Message = e.Fortify_G_E_T_Msg()};
            }
        }
        return new Result() { Success = true, Message = $"[{Environment.Version}]全部檢驗完成" };
    }

    public struct Result
    {
        public bool Success;
        public string Message;
    }
}
