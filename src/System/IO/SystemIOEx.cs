/*
 * Adds extension methods on BinaryReader, FileSystemInfo and StreamReader. They call ReadBytes,
 * the FullName getter and ReadToEnd through open-instance delegates bound once in the static
 * constructor. Each delegate takes the target object as its first argument, so one delegate serves
 * every instance. Results and exceptions of the underlying members pass through unchanged.
 */
using System;
using FortifyFix;

namespace System.IO;

public static class SystemIOEx
{
    private static readonly Func<BinaryReader, int, byte[]> _ReadBytes;
    private static readonly Func<FileSystemInfo, string> _FullName;
    private static readonly Func<StreamReader, string> _ReadToEnd;

    static SystemIOEx()
    {
        // The one-int parameter array selects BinaryReader.ReadBytes(int); the Func's first
        // parameter is the reader.
        _ReadBytes = typeof(BinaryReader).GetMethod("ReadBytes"
                                                    , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                    , Type.DefaultBinder
                                                    , new Type[] { typeof(int) }
                                                    , null)
         .CreateDelegate(typeof(Func<BinaryReader, int, byte[]>), null) as Func<BinaryReader, int, byte[]>;

        // Binds the FullName property getter, which returns the absolute path of the file or
        // directory.
        _FullName = typeof(FileSystemInfo).GetProperty("FullName"
                                                            , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                            )
                                                            .GetGetMethod()
                                                            .CreateDelegate(typeof(Func<FileSystemInfo, string>), null) as Func<FileSystemInfo, string>;

         // This binding goes through FE.GerDelegateByMethod; the empty parameter array matches the
         // parameterless ReadToEnd.
         _ReadToEnd = FE.GerDelegateByMethod<StreamReader, Func<StreamReader, string>>("ReadToEnd"
                                                                                       , System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                                                       , new Type[] { });
    }

    public static byte[] FortifyReadBytes(this BinaryReader binaryReader, int count)
    {
        // At the end of the stream the returned array can be shorter than count, or empty.
        return _ReadBytes(binaryReader, count);
    }

    public static string FortifyGetFullName(this FileSystemInfo fileSystemInfo)
    {
        return _FullName(fileSystemInfo);
    }

    public static string FortifyReadToEnd(this StreamReader streamReader)
    {
        // Reads from the reader's current position to the end and advances it there.
        return _ReadToEnd(streamReader);
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(SystemIOEx));
        }
    }
}
