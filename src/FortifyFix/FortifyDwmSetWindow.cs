/*
 * Calls the native dwmapi function DwmSetWindowAttribute through a public method that passes its
 * four arguments unchanged and returns the native int result.
 */
using System.Runtime.InteropServices;

namespace FortifyFix;
public static class FortifyDwmSetWindow
{
    /// <summary>
    /// attrValue is passed by reference, and attrSize is the byte size of that value, which is 4
    /// for an Int32.
    /// </summary>
    [DllImport(dllName: "dwmapi.dll",
               EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, Int32 attr, ref Int32 attrValue, Int32 attrSize);

    public static int setwindowattributevalu(IntPtr hwnd, System.Int32 attr, ref System.Int32 attrValue, System.Int32 attrSize)
    {
        return DwmSetWindowAttribute(hwnd, attr, ref attrValue, attrSize);
    }
}
