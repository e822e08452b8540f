/// <summary>
/// Builds an IEqualityComparer from a delegate that decides equality. Every object hashes to 0, so
/// hash-based collections fall through to the delegate for each comparison.
/// </summary>
public static class DyEqualityComparer
{
    public static IEqualityComparer<T> CreateComparer<T>(Func<T, T, bool> func)
    {
        var result = new DyIEqualityComparer<T>();
        result.OnCompare += func;
        return result;
    }
    private sealed class DyIEqualityComparer<T> : IEqualityComparer<T>
    {
        public event Func<T, T, bool> OnCompare;

        public bool Equals(T x, T y)
        {
            return OnCompare(x, y);
        }

        public int GetHashCode(T obj)
        {
            return 0;
        }
    }
}
