using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Retries;

/// <summary>
/// Provides a strategy for retrying failed operations.
/// </summary>
public interface IRetryStrategy
{
    /// <summary>
    /// Should be called by client code when an action is starting.
    /// </summary>
    /// <param name="description">A description of the operation that will be retried.</param>
    /// <returns>A state object that can be reused for subsequent attempts and ultimately passed to <see cref="ActionSucceeded"/> or <see cref="ActionFailed"/>.</returns>
    object ActionStarting(string description);

    /// <summary>
    /// Should be called by client code when an action completes successfully. 
    /// </summary>
    /// <param name="state">The state object originally returned by <see cref="ActionStarting"/>.</param>
    void ActionSucceeded(object state);

    /// <summary>
    /// Should be called by the client code when it decides to cancel the action the implementation is
    /// wrapping such as breaking out of an iteration.
    /// </summary>
    /// <param name="state">The state object originally returned by <see cref="ActionStarting"/>.</param>
    void ActionCancelled(object state, FailureReason reason, Exception exception);

    /// <summary>
    /// Should be called by client code when an action returns a condition that should be retried or throws an exception.
    /// </summary>
    /// <param name="state">The state object originally returned by <see cref="ActionStarting"/>.</param>
    /// <returns>A function that can be executed to re-attempt the original operation.</returns>
    (bool ShouldRetry, Func<CancellationToken, Task> Retry) ActionFailed(object state, FailureReason reason, Exception exception);

    /// <summary>
    /// Should be called by client code after deciding to re-attempt the original operation but before it is actually retried.
    /// </summary>
    /// <param name="state">The state object originally returned by <see cref="ActionStarting"/>.</param>
    void ActionRetrying(object state);
}

/// <summary>
/// Contains the possible reasons an action was retried.
/// </summary>
public enum FailureReason
{
    /// <summary>
    /// There is no known failure reason. The action should not be retried.
    /// </summary>
    Unknown,

    /// <summary>
    /// The transaction the command executed in was the deadlock victim. The command can be retried.
    /// </summary>
    TransactionWasDeadlockVictim,

    /// <summary>
    /// The command timed out before completing. The command can be retried.
    /// </summary>
    Timeout,

    /// <summary>
    /// The action was aborted by the database. The command can be retried.
    /// </summary>
    Abort,

    /// <summary>
    /// The connection is not open. The command can be retried.
    /// </summary>
    ConnectionNotOpen,
}
