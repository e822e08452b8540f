
/*
 * Extension overloads that run an optional callback and then dispose a target, turning exceptions
 * into handler calls and a false result instead of letting them escape. The first overload
 * supplies handlers that log through LogException, the second only reorders its arguments, and
 * both forward to the third.
 */
namespace JalsaZo.Extension;


public static class Ex
{
    public static bool SafeDispose<T>(this T target, Action? beforeDispose = null, bool disposeIfbeforeDisposeThrowException = true) where T : IDisposable
    {
        return SafeDispose(target, beforeDispose, disposeIfbeforeDisposeThrowException, (e) =>
        {
            e.LogException("");
        }, (e) =>
        {
            e.LogException("");
        });
    }

    public static bool SafeDispose<T>(this T target, Action<Exception> beforeException, Action<Exception> onDisposeExceptoon, Action? beforeDispose = null, bool disposeIfbeforeDisposeThrowException = true) where T : IDisposable
    {
        return SafeDispose(target, beforeDispose, disposeIfbeforeDisposeThrowException, beforeException, onDisposeExceptoon);
    }

    public static bool SafeDispose<T>(this T target, Action? beforeDispose, bool disposeIfbeforeDisposeThrowException, Action<Exception>? beforeException, Action<Exception>? onDisposeExceptoon) where T : IDisposable
    {
        try
        {
            try
            {
                beforeDispose?.Invoke();
            }
            catch (Exception e)
            {
                beforeException?.Invoke(e);

                // With the flag false, a throwing callback leaves the target undisposed and the
                // result is false; with the default true, disposal still goes ahead.
                if (disposeIfbeforeDisposeThrowException == false)
                    return false;
            }

            // A null target is skipped and still counts as success.
            target?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            onDisposeExceptoon?.Invoke(e);
            return false;
        }
    }
}
