// Stand-ins for the certificate signers that JalsaZoTrader.CheckSign calls (JalsaZoTrader.ServerEventsAndLogin.cs): the native
// PKCS#12-file signer libCGCrypt.CGCrypt (Linux), its macOS P/Invoke wrapper SolviMex.Comm.CGCryptWrapper, and the
// Windows certificate-store signer FSCAPI_Base. All three sign for real with System.Security.Cryptography.Pkcs.
// Signature format: base64 of a DER CMS/PKCS#7 SignedData with the content attached (the Big5 bytes of the plain
// text), one signer identified by issuer and serial number, the signer's certificate included, signed attributes,
// RSA/ECDSA signature with digest SHA1 (signopt 2 and FSCAPI_Base) or SHA256 (any other signopt).
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace libCGCrypt
{
    public static class CGCrypt
    {
        // Error codes (0 = success): no or empty file, unreadable file or wrong password, no private key, signing
        // failed, no certificate for the subject (FSCAPI_Base).
        internal const int ErrNoFile = 1, ErrBadPfx = 2, ErrNoKey = 3, ErrSign = 4, ErrNoCert = 5;

        [ThreadStatic] private static int errorCode;

        static CGCrypt() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public static string P12Sign(string pfxPath, string pfxPass, string plainText, long options, long idnum, long signopt)
        {
            errorCode = ErrNoFile;
            if (string.IsNullOrEmpty(pfxPath) || !File.Exists(pfxPath) || new FileInfo(pfxPath).Length == 0) return null;
            X509Certificate2 cert;
            byte[] signed;
            try { cert = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, pfxPass); }
            catch (CryptographicException) { errorCode = ErrBadPfx; return null; }
            using (cert)
                errorCode = Sign(cert, Encoding.GetEncoding("Big5").GetBytes(plainText ?? ""), signopt == 2, out signed);
            return errorCode == 0 ? Encoding.ASCII.GetString(signed) : null;
        }

        /// <summary>Error code of the last P12Sign on this thread.</summary>
        public static int GetErrorCode() => errorCode;

        /// <summary>Signs <paramref name="plain"/>; <paramref name="signed"/> gets the ASCII bytes of the base64 text.</summary>
        internal static int Sign(X509Certificate2 cert, byte[] plain, bool sha1, out byte[] signed)
        {
            signed = null;
            if (!cert.HasPrivateKey) return ErrNoKey;
            try
            {
                var cms = new SignedCms(new ContentInfo(plain));
                cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
                {
                    DigestAlgorithm = new Oid(sha1 ? "1.3.14.3.2.26" : "2.16.840.1.101.3.4.2.1"),
                    IncludeOption = X509IncludeOption.EndCertOnly,
                });
                signed = Encoding.ASCII.GetBytes(Convert.ToBase64String(cms.Encode()));
                return 0;
            }
            catch (CryptographicException) { return ErrSign; }
        }
    }
}

namespace SolviMex.Comm
{
    /// <summary>macOS wrapper: the same signer; the signature is handed over as a native ANSI string, which
    /// ChangeIntPtrToString reads and frees.</summary>
    public static class CGCryptWrapper
    {
        public static IntPtr P12Sign(string pfxPath, string pfxPass, string plainText, long options, long idnum, long signopt)
        {
            var signed = libCGCrypt.CGCrypt.P12Sign(pfxPath, pfxPass, plainText, options, idnum, signopt);
            return signed == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(signed);
        }

        public static string ChangeIntPtrToString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringAnsi(ptr); }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public static int GetErrorCode() => libCGCrypt.CGCrypt.GetErrorCode();
    }
}

/// <summary>Windows certificate-store signer: signs with the first certificate with a private key in the current
/// user's personal store whose subject contains <c>subject</c> (certInfo is not used); loads no native code.</summary>
public class FSCAPI_Base : IDisposable
{
    public int Sign(byte[] plain, string subject, string certInfo, out byte[] signed)
    {
        signed = null;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false).FirstOrDefault(c => c.HasPrivateKey);
            return cert == null ? libCGCrypt.CGCrypt.ErrNoCert : libCGCrypt.CGCrypt.Sign(cert, plain, true, out signed);
        }
        catch (CryptographicException) { return libCGCrypt.CGCrypt.ErrNoCert; }
    }

    public void Dispose() { }
}
