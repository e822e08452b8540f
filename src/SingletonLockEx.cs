/// <summary>
/// Runs delegates under a lock chosen by type: each closed SingletonLockEx&lt;T&gt; has its own
/// static LockerObj, so SingletonExecute calls on any instances of the same T run one at a time,
/// while calls for different T values do not block each other. The instance argument only selects
/// T.
/// </summary>
internal static class SingletonLockEx<T>
{

    #region 單純使用靜態去訂threading.lock 物件
    public static readonly object LockerObj = new object();

    static public void Execute(T instance, Action action)
    {
        lock (LockerObj)
        {
            action.Invoke();
        }
    }
    static public R Execute<R>(T instance, Func<R> action)
    {
        lock (LockerObj)
        {
            return action.Invoke();
        }
    }
    #endregion
}

public static class SingletonLockEx
{
    #region 單純使用靜態去訂threading.lock 物件
    public static readonly object LockerObj = new object();
    #endregion

    static public void SingletonExecute<T>(this T instance, Action action)
    {
        SingletonLockEx<T>.Execute(instance, action);
    }

    static public R SingletonExecute<T, R>(this T instance, Func<R> action)
    {
        return SingletonLockEx<T>.Execute<R>(instance, action);
    }
}
