/*
 * Adds Encrypt and Decrypt extensions on RSACryptoServiceProvider. They call the (byte[], bool)
 * overloads through open-instance delegates that FE.GerDelegateByMethod creates once in the static
 * constructor. The bool picks OAEP padding with SHA-1 when true and PKCS#1 v1.5 when false.
 * Decrypt must use the same flag that Encrypt used. The flag also limits the input size: with a
 * 2048-bit key, OAEP accepts up to 214 bytes (256 - 2×20 - 2), while PKCS#1 v1.5 accepts up to 245
 * (256 - 11).
 */
using System;
using FortifyFix;

namespace System.Security.Cryptography;

public static class Ex
{
    private static Func<RSACryptoServiceProvider, byte[], bool, byte[]> _FortifyEncrypt;
    private static Func<RSACryptoServiceProvider, byte[], bool, byte[]> _FortifyDecrypt;

    static Ex()
    {
		// The (byte[], bool) parameter array selects this overload rather than the one taking
		// RSAEncryptionPadding.
		_FortifyEncrypt = FE.GerDelegateByMethod<RSACryptoServiceProvider, Func<RSACryptoServiceProvider, byte[], bool, byte[]>>("Encrypt"
                                                                                                                                   , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                                                                                                   ,new Type[] {typeof(byte[])
                                                                                                                                   , typeof(bool) });
        
		_FortifyDecrypt = FE.GerDelegateByMethod<RSACryptoServiceProvider, Func<RSACryptoServiceProvider, byte[], bool, byte[]>>("Decrypt"
                                                                                                                                   , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                                                                                                   ,new Type[] {typeof(byte[])
                                                                                                                                   , typeof(bool) });
    }
    
    public static byte[] FortifyEncrypt(this RSACryptoServiceProvider rsa, byte[] rgb, bool fOAEP)
    {
        return _FortifyEncrypt(rsa, rgb, fOAEP);
    }
	
		public static byte[] FortifyDecrypt(this RSACryptoServiceProvider rsa, byte[] rgb, bool fOAEP)
    {
        // Ciphertext longer than the key size, or padded under the other flag, makes Decrypt throw
        // CryptographicException.
        return _FortifyDecrypt(rsa, rgb, fOAEP);
    }
	 
    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(Ex));
        }
    }
}
