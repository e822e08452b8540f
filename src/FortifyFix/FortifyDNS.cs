/*
 * Resolves host names through delegates that static field initialisers bind once, by reflection,
 * to the public static Dns methods GetHostAddresses(string), GetHostName() and
 * GetHostEntry(string). The binding happens when the type is first used. Each public method
 * invokes its delegate and returns null when the field holds none. The nested test hands the type
 * to FE.CheckFields.
 */
namespace FortifyFix;

public static class FortifyDNS
{
    /// <summary>
    /// The Type array selects the GetHostAddresses overload that takes one string, which matches
    /// the Func signature of the field.
    /// </summary>
    private static Func<string, System.Net.IPAddress[]>? funcGetHostAddress = (Func<string, System.Net.IPAddress[]>)Delegate.CreateDelegate(typeof(Func<string, System.Net.IPAddress[]>), typeof(System.Net.Dns).GetMethod("GetHostAddresses"
                                                                                                                                                                              , System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                                                                                                                                                                              , null
                                                                                                                                                                              , new Type[] { typeof(string) }
                                                                                                                                                                              , null));

    public static System.Net.IPAddress[]? GetHostAddressesFortify(string hostNameOrAddress)
    {
        // The null-conditional call gives null instead of throwing when no delegate is bound;
        // otherwise the Dns result or exception passes through unchanged.
        return funcGetHostAddress?.Invoke(hostNameOrAddress);
    }

    /// <summary>
    /// GetHostName takes no parameters, so the name and binding flags alone are enough to find it.
    /// </summary>
    private static Func<string>? funcGetHostName = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), typeof(System.Net.Dns).GetMethod("GetHostName"
                                                                                                                                                                              , System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public));
    public static string? GetHostNameFortify()
    {
        return funcGetHostName?.Invoke();
    }

    /// <summary>
    /// The one-string parameter array picks GetHostEntry(string) over its other overloads.
    /// </summary>
    private static Func<string, System.Net.IPHostEntry>? funcGetHostEntry = (Func<string, System.Net.IPHostEntry>)Delegate.CreateDelegate(typeof(Func<string, System.Net.IPHostEntry>), typeof(System.Net.Dns).GetMethod("GetHostEntry"
                                                                                                                                                , System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                                                                                                                                                , null
                                                                                                                                                , new Type[] { typeof(string) }
                                                                                                                                                , null));
    public static System.Net.IPHostEntry? GetHostEntryFortify(string hostname)
    {
        return funcGetHostEntry?.Invoke(hostname);
    }


    /// <summary>
    /// RunTest yields once, so the check runs as a continuation rather than synchronously inside
    /// the caller's call.
    /// </summary>
    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(FortifyDNS));
        }
    }
}
