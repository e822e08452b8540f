/*
 * Forces a full garbage collection by calling the parameterless GC.Collect through a delegate
 * bound once in the static constructor.
 */
namespace System;

public class GCEx
{
    private static readonly Action _Collect;

    static GCEx()
    {
        // GC.Collect has several overloads; the empty parameter array selects the parameterless
        // one.
        _Collect = typeof(GC).GetMethod("Collect"
                                                  , System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                                                  , Type.DefaultBinder
                                                  , new Type[] {}
                                                  , null)
         .CreateDelegate(typeof(Action), null) as Action;
    }

    public static void FortifyCollect()
    {
        _Collect();
    }
}
