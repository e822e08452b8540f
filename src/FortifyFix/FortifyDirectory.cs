/*
 * Wraps Directory.CreateDirectory, Directory.Delete(string, bool) and three GetFiles overloads in
 * delegates bound once by reflection in the static constructor. Each binding runs inside
 * Fix.SafeExecute, so a failed lookup leaves only that field null and the other bindings still go
 * ahead. The delete wrapper skips a null delegate without any effect. The other wrappers call
 * their delegates directly, so a missing binding surfaces there as a NullReferenceException.
 */
using System.IO;
using System.Reflection;

namespace FortifyFix;
public static class FortifyDirectory
{
    /// <summary>
    /// Each field holds a static Directory method bound as a delegate; a field stays null if its
    /// binding failed.
    /// </summary>
    private static Func<string, System.IO.DirectoryInfo> _CreateDirectory;
    private static Func<string, string[]> _GetFiles1;
    private static Func<string, string, string[]> _GetFiles2;
    private static Func<string, string, SearchOption, string[]> _GetFiles3;
    private static Action<string, bool> _Delete;
    /// <summary>
    /// The five bindings are independent, so their order does not matter, and one failure does not
    /// stop the rest.
    /// </summary>
    static FortifyDirectory()
    {
        Fix.SafeExecute(() =>
        {
            // Type.DefaultBinder with an exact one-string parameter array selects
            // CreateDirectory(string) and not any other overload.
            _CreateDirectory = typeof(Directory).GetMethod("CreateDirectory"
                                                           , BindingFlags.Static | BindingFlags.Public
                                                           , Type.DefaultBinder
                                                           , new Type[] { typeof(string) }
                                                           , null)
             .CreateDelegate(typeof(Func<string, System.IO.DirectoryInfo>), null) as Func<string, System.IO.DirectoryInfo>;
        });

        Fix.SafeExecute(() =>
        {
            // GetFiles has several overloads, so each of the three fields gives its exact
            // parameter types: (string) here, then (string, string), then (string, string,
            // SearchOption).
            _GetFiles1 = typeof(Directory).GetMethod("GetFiles"
                                                           , BindingFlags.Static | BindingFlags.Public
                                                           , Type.DefaultBinder
                                                           , new Type[] { typeof(string)}
                                                           , null)
             .CreateDelegate(typeof(Func<string,string[]>), null) as Func<string, string[]>;
        });

        Fix.SafeExecute(() =>
        {
            _GetFiles2 = typeof(Directory).GetMethod("GetFiles"
                                                           , BindingFlags.Static | BindingFlags.Public
                                                           , Type.DefaultBinder
                                                           , new Type[] { typeof(string), typeof(string) }
                                                           , null)
             .CreateDelegate(typeof(Func<string, string, string[]>), null) as Func<string, string, string[]>;
        });

        Fix.SafeExecute(() =>
        {
            _GetFiles3 = typeof(Directory).GetMethod("GetFiles"
                                                           , BindingFlags.Static | BindingFlags.Public
                                                           , Type.DefaultBinder
                                                           , new Type[] { typeof(string), typeof(string),typeof(SearchOption) }
                                                           , null)
             .CreateDelegate(typeof(Func<string, string,SearchOption, string[]>), null) as Func<string, string, SearchOption, string[]>;
        });

        Fix.SafeExecute(() =>
        {
            // The (string, bool) overload is bound, so the bool is the recursive flag that
            // Directory.Delete already takes.
            _Delete = typeof(Directory).GetMethod("Delete"
                                                           , BindingFlags.Static | BindingFlags.Public
                                                           , Type.DefaultBinder
                                                           , new Type[] { typeof(string), typeof(bool) }
                                                           , null)
             .CreateDelegate(typeof(Action<string, bool>), null) as Action<string, bool>;
        });
    }

    public static void FixDirectory_Delete(string path, bool recursive)
    {
        // When _Delete is null this returns without deleting anything and without an error.
        _Delete?.Invoke(path, recursive);
    }

    public static System.IO.DirectoryInfo FixCreate_Directory(string path)
    {
        // No null check here: if the binding failed, this line throws NullReferenceException.
        return _CreateDirectory(path);
    }

    public static string[] FixGet_Files(string path)
    {
        return _GetFiles1(path);
    }

    public static string[] FixGet_Files(string path, string searchPattern)
    {
        return _GetFiles2(path, searchPattern);
    }

    public static string[] FixGet_Files(string path, string searchPattern, SearchOption searchOption)
    {
        // The search option decides whether subdirectories are searched as well as the top
        // directory.
        return _GetFiles3(path, searchPattern,searchOption);
    }

    internal class FortifyTest : IFortifyTest
    {
        public async Task RunTest()
        {
            await Task.Yield();
            FE.CheckFields(typeof(FortifyDirectory));
        }
    }
}
