/*
 * Maps type names to Type objects only for the names on a fixed list, System.String and
 * System.Int32. Every other name gives null, and so do assembly-qualified or differently cased
 * forms, because the HashSet compares with case-sensitive ordinal equality.
 */
using System.Collections.Generic;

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
            // For "System.Int32" this returns typeof(int); for "System.Int64" the Contains check
            // fails and it returns null without calling Type.GetType.
            return allowedTypes.Contains(typeName) ? System.Type.GetType(typeName) : null;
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
