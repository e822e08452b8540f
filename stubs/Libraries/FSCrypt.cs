// Stand-in for the outside FSCrypt library (FSCrypt.FSCryptFunction): the quote session's key exchange and AES.
// Only the members ObberaMsg calls, plus AcceptKey, with which the stand-in quote server rebuilds the session key.
// GenKey derives a 256-bit AES key and its IV with PBKDF2-SHA256 from (keyIndex, rand, iteration);
// CryptKey carries rand and iteration to the server masked by the server's start blob; AES runs in CBC/PKCS7.
#pragma warning disable SYSLIB0022 // the callers name Rijndael
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FSCrypt;

public class FSCryptFunction
{
    public Rijndael GenKey(int keyIndex, int randNum, uint iteration, int keyLength)
    {
        var salt = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(salt, randNum);
        BinaryPrimitives.WriteUInt32BigEndian(salt.AsSpan(4), iteration);
        var bytes = Rfc2898DeriveBytes.Pbkdf2("FSCrypt-standin-" + keyIndex, salt, (int)Math.Max(iteration, 1), HashAlgorithmName.SHA256, keyLength + 16);
        var aes = Rijndael.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = bytes[..keyLength];
        aes.IV = bytes[keyLength..];
        return aes;
    }

    public byte[] CryptKey(byte[] serverData, int randNum, uint iteration)
    {
        var blob = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(blob, randNum);
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(4), iteration);
        for (int i = 0; i < blob.Length && serverData != null && i < serverData.Length; i++)
            blob[i] ^= serverData[i];
        return blob;
    }

    /// <summary>Server side: the key the client made with GenKey, from the start blob it sent and the client's CryptKey output.</summary>
    public Rijndael AcceptKey(int keyIndex, byte[] serverData, byte[] cryptKey, int keyLength)
    {
        var plain = CryptKey(serverData, 0, 0);
        for (int i = 0; i < 8; i++)
            plain[i] ^= cryptKey[i];
        return GenKey(keyIndex, BinaryPrimitives.ReadInt32BigEndian(plain), BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(4)), keyLength);
    }

    public object CryptEncrypt(Rijndael key, byte[] data, uint length)
    {
        using var t = key.CreateEncryptor();
        return t.TransformFinalBlock(data, 0, (int)length);
    }

    public object CryptDecrypt(Rijndael key, byte[] data, uint length)
    {
        using var t = key.CreateDecryptor();
        return t.TransformFinalBlock(data, 0, (int)length);
    }
}
