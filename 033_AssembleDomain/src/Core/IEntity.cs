namespace Assemble.Domain.Core
{
    /// <summary>
    /// Marks a persisted entity whatever the type of its id.
    /// </summary>
    public interface IEntity
    {
    }

    /// <summary>
    /// Because the type parameter is declared with out, it is covariant: an IEntity&lt;string&gt;
    /// can be used where an IEntity&lt;object&gt; is expected, for reference types only.
    /// </summary>
    public interface IEntity<out T>
    {
        T Id { get; }
    }
}
