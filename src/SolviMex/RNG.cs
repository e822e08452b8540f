using System;
using System.Security.Cryptography;

namespace SolviMex
{
    public static class RNG //RDG General Classes
    {
        static RNGCryptoServiceProvider rngp = new();
        static byte[] rb = new byte[4];

        public static int Next()
        {
            rngp.GetBytes(rb);
            var value = BitConverter.ToInt32(rb, 0);
            if (value < 0) value = -value;
            return value;
        }

        public static int Next(int max)
        {
            rngp.GetBytes(rb);
            var value = BitConverter.ToInt32(rb, 0);
            // Gives 0 to max inclusive. Next(5) yields 0..5, and Next(2, 5) yields 2..5.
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
