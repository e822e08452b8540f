/*
 * Reads environment variables through a delegate that the static constructor binds to
 * Environment.GetEnvironmentVariable(string). No error handling wraps the binding, so a failed
 * lookup makes the type unusable. The wrapper returns null when the variable is not set.
 */
using FortifyFix;

namespace System;

public static class EnvironmentEx
{
    private static readonly Func<string, string> _GetEnvironmentVariable;

    static EnvironmentEx()
    {
        // The one-string parameter array selects the overload without an EnvironmentVariableTarget
        // argument, which reads the current process environment.
        _GetEnvironmentVariable = typeof(Environment).GetMethod("GetEnvironmentVariable"
                                                                , System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                                                                , Type.DefaultBinder
                                                                , new Type[] { typeof(string) }
                                                                , null)
                                                                .CreateDelegate(typeof(Func<string, string>), null) as Func<string, string>;
    }

    public static string FortifyGetEnvironmentVariable(string variable)
    {
        return _GetEnvironmentVariable(variable);
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            // The test only passes this type to FE.CheckFields; it reads no variable.
            FE.CheckFields(typeof(EnvironmentEx));
        }
    }
}
