/*
 * Draws a random int in a range from one shared cryptographic generator, and runs an action so
 * that any exception it throws goes to an empty handler and the call returns normally.
 */
using System.Security.Cryptography;

namespace FortifyFix;

public sealed class Fix
{
    public static int GetRandNum(int min, int max)
    {
        Byte[] b = new Byte[4];
        Fix.RNG.GetBytes(b);

        // Widening to long before Math.Abs keeps int.MinValue from overflowing, so r lies in 0 to
        // 2147483648.
        var r = Math.Abs((long)BitConverter.ToInt32(b, 0));

        var diff = max - min;

        // For min 10 and max 20, diff is 10 and div is 0 to 9, so the result is 10 to 19 and max
        // itself is never returned.
        var div = r % diff;

        return min + (int)div;
    }

    public static void SafeExecute(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            e.FortifyEmpty();
        }
    }

    private static RNGCryptoServiceProvider RNG { get; set; } = new RNGCryptoServiceProvider();
}
