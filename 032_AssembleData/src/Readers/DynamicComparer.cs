namespace Assemble.Domain.Utility;

/// <summary>
/// Equality comparer built from an equality function and a hash function.
/// </summary>
public class DynamicComparer<T>(Func<T, T, bool> equals, Func<T, int> hash) : IEqualityComparer<T>
{
    public bool Equals(T x, T y) => equals(x, y);

    public int GetHashCode(T obj) => hash(obj);
}
