/*
 * Wraps File.Copy, File.Delete, File.OpenRead, File.OpenWrite and File.ReadAllBytes in readonly
 * delegates that the static constructor binds by reflection. Unlike the directory wrapper, nothing
 * here catches binding errors. Any failed lookup throws from the static constructor, and every
 * later use of the type then fails with TypeInitializationException. Each public method only
 * forwards its arguments, so the File method's results and exceptions pass through unchanged.
 */
using System.IO;
using System.Reflection;

namespace FortifyFix;

public static class FortifyFile
{
    private static readonly Action<string, string> _Copy;
    private static readonly Action<string> _Delete;
    private static readonly Func<string, FileStream> _OpenRead;
    private static readonly Func<string, FileStream> _OpenWrite;
    private static readonly Func<string, byte[]> _ReadAllBytes;


    static FortifyFile()
    {
        // The two-string Copy overload does not overwrite an existing destination file; File.Copy
        // throws IOException in that case.
        _Copy = typeof(File).GetMethod("Copy"
                                                       , BindingFlags.Static | BindingFlags.Public
                                                       , Type.DefaultBinder
                                                       , new Type[] { typeof(string), typeof(string) }
                                                       , null)
         .CreateDelegate(typeof(Action<string, string>), null) as Action<string, string>;

        // Delete is looked up by name alone; GetMethod throws AmbiguousMatchException if File ever
        // has more than one public static Delete.
        _Delete = typeof(File).GetMethod("Delete", BindingFlags.Static | BindingFlags.Public).CreateDelegate(typeof(Action<string>), null) as Action<string>;

        // The returned FileStream belongs to the caller, who must dispose it to release the file
        // handle.
        _OpenRead = typeof(File).GetMethod("OpenRead"
                                                       , BindingFlags.Static | BindingFlags.Public
                                                       , Type.DefaultBinder
                                                       , new Type[] { typeof(string) }
                                                       , null)
         .CreateDelegate(typeof(Func<string, FileStream>), null) as Func<string, FileStream>;

        // File.OpenWrite opens an existing file for writing without truncating it, or creates it
        // if it is missing.
        _OpenWrite = typeof(File).GetMethod("OpenWrite"
                                                       , BindingFlags.Static | BindingFlags.Public
                                                       , Type.DefaultBinder
                                                       , new Type[] { typeof(string) }
                                                       , null)
         .CreateDelegate(typeof(Func<string, FileStream>), null) as Func<string, FileStream>;

        _ReadAllBytes = typeof(File).GetMethod("ReadAllBytes"
                                                       , BindingFlags.Static | BindingFlags.Public
                                                       , Type.DefaultBinder
                                                       , new Type[] { typeof(string) }
                                                       , null)
         .CreateDelegate(typeof(Func<string, byte[]>), null) as Func<string, byte[]>;
    }

    public static void FortifyCopy(string sourceFileName, string destFileName)
    {
        _Copy(sourceFileName, destFileName);
    }

    public static void FortifyDelete(string path)
    {
        _Delete(path);
    }

    public static FileStream FixOpen_Read(string path)
    {
        return _OpenRead(path);
    }

    public static FileStream FixOpen_Write(string path)
    {
        return _OpenWrite(path);
    }

    public static byte[] FixRead_All_Bytes(string path)
    {
        // The whole file is read into one array, so memory use grows with file size.
        return _ReadAllBytes(path);
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(FortifyFile));
        }
    }
}
