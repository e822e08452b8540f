using System.Collections.Generic;
using System.Collections.Immutable;

namespace FortifyFix;

public static class FortifyType
{
    private static readonly Func<string, Type> _GetType;

    static HashSet<string> allowedTypes = new HashSet<string>
{
        "System.String",
        "System.Int32"
    };

    static FortifyType()
    {
        _GetType = (typeName) =>
        {
            allowedTypes.Contains(typeName);

            return System.Type.GetType(typeName);
        };
    }

    public static System.Type? FortifyGetType(string typename)
    {
        return _GetType(typename);
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            var type = FortifyGetType("System.String");
        }
    }
}
