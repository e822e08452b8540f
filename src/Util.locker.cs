/// <summary>
/// Serializes access to one object. EasyLocker holds the instance and runs each Execute callback
/// and each Update under a private lock, so callbacks never overlap with each other or with
/// swapping the instance. The extension methods are shortcuts that default to log off and a 3000 ms
/// timeout.
/// </summary>
public static class EasyLocker
{
    public static EasyLocker<T> CreateLocker<T>(this T instance) where T : class
    {
        return CreateLocker(instance, false);
    }

    public static EasyLocker<T> CreateLocker<T>(this T instance, bool log) where T : class
    {
        return new EasyLocker<T>(instance, log, 3000);
    }

    public static EasyLocker<T> CreateLocker<T>(this T instance, bool log, int timeoutMS) where T : class
    {
        return new EasyLocker<T>(instance, log, timeoutMS);
    }
}


public class EasyLocker<T> where T : class
{
    public EasyLocker(T instance) : this(instance, false, 3000)
    {
    }

    #region 屬性
    private string Hash;
    /// <summary>
    /// A private lock object keeps outside code from taking the same monitor.
    /// </summary>
    private readonly object LockerObj = new();
    private T Instance;
    private readonly bool Log;
    private readonly int TimeOutMS;
    #endregion
    public EasyLocker(T instance, bool log, int timeoutMS)
    {
        TimeOutMS = timeoutMS;
        Hash = GetHashCode().ToString();
        Log = log;
        Update(instance);
    }

    public void Update(T instance)
    {
        lock (this.LockerObj)
        {
            Instance = instance;
        }
    }

    public void Execute(Action<T> action)
    {
        lock (this.LockerObj)
        {
            // The lock is held for the whole callback; a nested Execute on the same thread
            // re-enters, because Monitor locks are reentrant.
            action(Instance);
        }
    }

    public R Execute<R>(Func<T, R> action)
    {
        lock (this.LockerObj)
        {
            return action(Instance);
        }
    }


}
