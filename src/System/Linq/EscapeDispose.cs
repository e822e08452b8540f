/*
 * Turns an Action into an IDisposable that runs the action once, on the first Dispose, so a using
 * block can carry cleanup code. Exceptions from the action are passed to LogException and are not
 * rethrown.
 */
namespace System.Linq;

public static class EscapeDispose
{
    public static IDisposable Escape(Action action)
    {
        return new _Dispose() { Action = action };
    }

    private class _Dispose : IDisposable
    {
        public Action Action;

        // 偵測多餘的呼叫
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        // A null Action is allowed and simply runs nothing.
                        Action?.Invoke();
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                    }
                }

                // The flag is set even if the action threw, so a failed cleanup is never retried.
                disposedValue = true;
            }
        }

        // 加入這個程式碼的目的在正確實作可處置的模式。
        public void Dispose()
        {
            // 請勿變更此程式碼。請將清除程式碼放入上方的 Dispose(disposing As Boolean) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
