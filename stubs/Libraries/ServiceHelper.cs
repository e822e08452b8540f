// Stands in for the gateway's helper library Nexus.TCBus.ServiceHelper (EncryptType, EncryptHelper,
// VerifyHelper): the envelope's encryption schemes and checksum, used alike by the client library and
// the stand-in gateway.
// Key strings are placeholders in the client's settings, so key bytes are derived from them in one way:
// an AES key is SHA-256 of the string's UTF-8 bytes, an IV the first 16 bytes of that hash; an RSA key
// is an XML key as written, or else a 2048-bit key whose primes are drawn from a SHA-256 counter stream
// seeded by the string (so both sides derive the same pair).
using System.Collections.Concurrent;
using Google.Protobuf;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Nexus.TCBus.ServiceHelper.Encypt
{
    /// <summary>The scheme of an envelope; Header.HL carries it as a byte.</summary>
    public enum EncryptType : byte
    {
        None = 0,
        NONE = None,
        Aes = 1,
        UniqueAes = 2,
        Asymmetric = 3,
        AesGcm = 4,
        UniqueAesGcm = 5,
        AsymmetricRsaOAEP = 6,
    }

    public static class EncryptHelper
    {
        static byte[] KeyBytes(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));

        static byte[] IvBytes(string iv) => KeyBytes(iv)[..16];

        public static string EncryptAES256(string plain, string key, string iv)
        {
            using var aes = Aes.Create();
            aes.Key = KeyBytes(key);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), IvBytes(iv)));
        }

        public static string DecryptAES256(string cipher, string key, string iv)
        {
            using var aes = Aes.Create();
            aes.Key = KeyBytes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher), IvBytes(iv)));
        }

        /// <summary>UniqueAes key and IV strings, rebuilt from an envelope's Token and BL.</summary>
        public static Tuple<string, string> GetEncryptKeyIv(string token, string bl) => Tuple.Create(token + bl, bl + token);

        /// <summary>UniqueAesGcm key: Base64 of the first <paramref name="length"/> bytes of HMAC-SHA256(keyTable, token + bl).</summary>
        public static string GetEncryptKey(string token, long bl, string keyTable, int length)
            => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(keyTable), Encoding.UTF8.GetBytes(token + bl))[..length]);

        /// <summary>AES-GCM; returns Base64 of nonce(12) | cipher | tag(16). A "base64" key format takes the key as
        /// Base64 key bytes, a "base64" data format takes the plain text as Base64 bytes.</summary>
        public static string EncryptAesGcmToNCT(string plain, string key, string aad, string keyFormat = "", string dataFormat = "")
        {
            var data = dataFormat == "base64" ? Convert.FromBase64String(plain) : Encoding.UTF8.GetBytes(plain);
            var nct = new byte[12 + data.Length + 16];
            RandomNumberGenerator.Fill(nct.AsSpan(0, 12));
            using var gcm = new AesGcm(keyFormat == "base64" ? Convert.FromBase64String(key) : KeyBytes(key), 16);
            gcm.Encrypt(nct.AsSpan(0, 12), data, nct.AsSpan(12, data.Length), nct.AsSpan(12 + data.Length), Encoding.UTF8.GetBytes(aad ?? ""));
            return Convert.ToBase64String(nct);
        }

        public static string DecryptAesGcmFromNCT(string nct, string key, string aad = "", string keyFormat = "", string dataFormat = "")
        {
            var all = Convert.FromBase64String(nct);
            var data = new byte[all.Length - 28];
            using var gcm = new AesGcm(keyFormat == "base64" ? Convert.FromBase64String(key) : KeyBytes(key), 16);
            gcm.Decrypt(all.AsSpan(0, 12), all.AsSpan(12, data.Length), all.AsSpan(12 + data.Length), data, Encoding.UTF8.GetBytes(aad ?? ""));
            return dataFormat == "base64" ? Convert.ToBase64String(data) : Encoding.UTF8.GetString(data);
        }

        /// <summary>RSA PKCS#1 v1.5 over the UTF-8 text, in blocks; Base64 of the joined blocks.</summary>
        public static string EncryptRSA(string plain, string key) => RsaBlocks(key, Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.Pkcs1, true);

        public static string DecryptRSA(string cipher, string key)
            => Encoding.UTF8.GetString(Convert.FromBase64String(RsaBlocks(key, Convert.FromBase64String(cipher), RSAEncryptionPadding.Pkcs1, false)));

        /// <summary>RSA-OAEP (SHA-256) in blocks; a "base64" data format takes the plain text as Base64 bytes.</summary>
        public static string EncryptRSAOaep(string plain, string key, string dataFormat = "")
            => RsaBlocks(key, dataFormat == "base64" ? Convert.FromBase64String(plain) : Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.OaepSHA256, true);

        public static string DecryptRSAOaep(string cipher, string key, string dataFormat = "")
        {
            var data = Convert.FromBase64String(RsaBlocks(key, Convert.FromBase64String(cipher), RSAEncryptionPadding.OaepSHA256, false));
            return dataFormat == "base64" ? Convert.ToBase64String(data) : Encoding.UTF8.GetString(data);
        }

        static string RsaBlocks(string key, byte[] input, RSAEncryptionPadding padding, bool encrypt)
        {
            using var rsa = RSA.Create();
            if (key.TrimStart().StartsWith("<RSAKeyValue>"))
                rsa.FromXmlString(key);
            else
                rsa.ImportParameters(derivedKeys.GetOrAdd(key, DeriveRsa));
            int k = rsa.KeySize / 8, block = encrypt ? (padding == RSAEncryptionPadding.Pkcs1 ? k - 11 : k - 66) : k;
            var output = new List<byte>();
            for (int i = 0; i < input.Length; i += block)
            {
                var part = input.AsSpan(i, Math.Min(block, input.Length - i)).ToArray();
                output.AddRange(encrypt ? rsa.Encrypt(part, padding) : rsa.Decrypt(part, padding));
            }
            return Convert.ToBase64String(output.ToArray());
        }

        static readonly ConcurrentDictionary<string, RSAParameters> derivedKeys = new();

        static RSAParameters DeriveRsa(string key)
        {
            var seed = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            int counter = 0;
            BigInteger e = 65537;
            BigInteger NextPrime()
            {
                while (true)
                {
                    var bytes = new byte[128];
                    for (int i = 0; i < 128; i += 32)
                        SHA256.HashData([.. seed, .. BitConverter.GetBytes(counter++)]).CopyTo(bytes, i);
                    bytes[0] |= 0xC0;
                    bytes[127] |= 1;
                    var p = new BigInteger(bytes, true, true);
                    if (BigInteger.GreatestCommonDivisor(p - 1, e).IsOne && IsProbablePrime(p))
                        return p;
                }
            }
            BigInteger p = NextPrime(), q = NextPrime();
            var n = p * q;
            var d = ModInverse(e, (p - 1) * (q - 1));
            byte[] Bytes(BigInteger v, int len)
            {
                var b = v.ToByteArray(true, true);
                return b.Length == len ? b : [.. new byte[len - b.Length], .. b];
            }
            return new RSAParameters
            {
                Modulus = Bytes(n, 256), Exponent = Bytes(e, 3), D = Bytes(d, 256), P = Bytes(p, 128), Q = Bytes(q, 128),
                DP = Bytes(d % (p - 1), 128), DQ = Bytes(d % (q - 1), 128), InverseQ = Bytes(ModInverse(q, p), 128),
            };
        }

        static BigInteger ModInverse(BigInteger a, BigInteger m)
        {
            BigInteger r0 = m, r1 = a % m, t0 = 0, t1 = 1;
            while (!r1.IsZero)
            {
                var quotient = r0 / r1;
                (r0, r1) = (r1, r0 - quotient * r1);
                (t0, t1) = (t1, t0 - quotient * t1);
            }
            return t0 < 0 ? t0 + m : t0;
        }

        static readonly int[] smallPrimes = [3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97];

        static bool IsProbablePrime(BigInteger n)
        {
            foreach (var sp in smallPrimes)
                if ((n % sp).IsZero)
                    return false;
            var d = n - 1;
            int s = 0;
            while (d.IsEven) { d >>= 1; s++; }
            foreach (var a in smallPrimes[..16])
            {
                var x = BigInteger.ModPow(a, d, n);
                if (x.IsOne || x == n - 1)
                    continue;
                int r = 1;
                for (; r < s; r++)
                {
                    x = BigInteger.ModPow(x, 2, n);
                    if (x == n - 1)
                        break;
                }
                if (r == s)
                    return false;
            }
            return true;
        }
    }
}

namespace Nexus.TCBus.ServiceHelper.Verify
{
    public static class VerifyHelper
    {
        public static long GetNowMillisecond() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>SHA-256 (hex) over the header without ClientIP, KeyValue and Data, then BodyEnc and the Body bytes.
        /// KeyValue stays out: GrpcClient.Login adds its entries after the envelope is sealed.</summary>
        public static string CalculateChecksum(ObberaPBMsg msg)
        {
            var h = msg.Header;
            var text = new StringBuilder($"{h.BL}|{h.TrackNO}|{h.Account}|{h.Channel}|{h.Token}|{h.HL}|");
            text.Append('|').Append(msg.BodyEnc).Append('|').Append(msg.Body?.ToByteString().ToBase64());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        }
    }
}
