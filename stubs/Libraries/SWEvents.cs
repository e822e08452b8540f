// Stands in for the outside library SWEvents: LockObject runs an action while holding a lock on the
// given object, so that orders of one account are built and sent one at a time.
namespace SWEvents
{
    public static class SWEvents
    {
        public static object LockObject<T>(T obj, Func<T, object> action) where T : class
        {
            lock (obj)
                return action(obj);
        }
    }
}
