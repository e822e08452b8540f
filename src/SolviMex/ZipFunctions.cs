/*
 * Wraps the ObberaZlib.Zlib compressor for byte arrays and for files, creating a new instance on
 * each call.
 */
using System.IO;


namespace SolviMex
{
    class ZipFunctions
    {
        /// <summary>
        /// Exceptions from the compressor pass straight to the caller in the byte-array methods.
        /// </summary>
        public static byte[] CompressByteArray(byte[] abySendData)
        {
            return new ObberaZlib.Zlib().compressByteArray(abySendData);
        }
        public static byte[] DeCompressByteArray(byte[] abySendData)
        {
            return new ObberaZlib.Zlib().decompressByteArray(abySendData);
        }
        /// <summary>
        /// Returns true when compressFile does not throw and the output file exists afterwards; any
        /// exception gives false. A file already present at OutFilename before the call also counts
        /// as success.
        /// </summary>
        public static bool CompressFile(string InFileName, string OutFilename)
        {
            bool bResult = false;
            ObberaZlib.Zlib zlib = new ObberaZlib.Zlib();
            try
            {
                zlib.compressFile(InFileName, OutFilename);
                if (File.Exists(OutFilename))
                {
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }
        /// <summary>
        /// Uses the same result rule as CompressFile, applied to decompressFile.
        /// </summary>
        public static bool DeCompressFile(string InFileName, string OutFilename)
        {
            bool bResult = false;
            ObberaZlib.Zlib zlib = new ObberaZlib.Zlib();
            try
            {
                zlib.decompressFile(InFileName, OutFilename);
                if (File.Exists(OutFilename))
                {
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }
    }
}
