/*
 * Reflection helpers that bind a method or property accessor of T to a delegate of type D and
 * return null on any failure instead of throwing. CheckFields verifies that all of a type's
 * non-public static fields are set.
 */
using System;
using System.Reflection;

internal static class FE
{
    public static D? GerDelegateByMethod<T, D>(string name, BindingFlags bindingFlags, params Type[] types) where D : class
    {
        try
        {
            // A missing method, or a signature that does not match D, throws inside the try and
            // becomes null.
            return typeof(T).GetMethod(name, bindingFlags, types)!.CreateDelegate(typeof(D)) as D;
        }
        catch (Exception)
        {
            return null;
        }
    }


    public static D? GerDelegateByPropertyGet<T, D>(string name, BindingFlags bindingFlags, params Type[] types)
        where D : class
    {
        try
        {
            return typeof(T).GetProperty(name, bindingFlags)!.GetGetMethod()!.CreateDelegate(typeof(D)) as D;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static D? GerDelegateByPropertySet<T, D>(string name, BindingFlags bindingFlags, params Type[] types)
    where D : class
    {
        try
        {
            return typeof(T).GetProperty(name, bindingFlags)!.GetSetMethod()!.CreateDelegate(typeof(D)) as D;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void CheckFields(Type t)
    {
        // Throws NullReferenceException at the first non-public static field that still holds
        // null.
        var fs = t.GetFields(BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var f in fs)
        {
            if (f.GetValue(null) == null)
            {
                throw new NullReferenceException();
            }
        }
    }
}
