/*
 * Produces random integers from a cryptographic generator, reusing one shared four-byte buffer for
 * every draw.
 */
using System;
using System.Security.Cryptography;

namespace SolviMex
{
    public static class RNG //RDG General Classes
    {
        static RNGCryptoServiceProvider rngProvider = new();
        static byte[] abyRandom = new byte[4];

        public static int Next()
        {
            rngProvider.GetBytes(abyRandom);
            var value = BitConverter.ToInt32(abyRandom, 0);
            if (value < 0) value = -value;
            return value;
        }

        public static int Next(int max)
        {
            rngProvider.GetBytes(abyRandom);
            var value = BitConverter.ToInt32(abyRandom, 0);
            // The remainder falls between -max and max and its sign is dropped, so Next(5) gives 0
            // to 5 inclusive. Next(3, 7) calls Next(4) and adds 3, giving 3 to 7.
            value %= (max + 1);
            if (value < 0) value = -value;
            return value;
        }

        public static int Next(int min, int max)
        {
            return Next(max - min) + min;
        }
    }
}
