namespace FortifyFix;

/// <summary>
/// Fortify 自我檢驗：FortifyTest.RunTest 以反射找出並執行
/// </summary>
public interface IFortifyTest
{
    Task RunTest();
}
