using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Retries
{
    public static class RetryHelper
    {
        /// <summary>Runs the specified task with retries according to the specified retry strategy.</summary>
        /// <param name="createTask">A method that creates a <see cref="Task"/>.</param>
        /// <param name="retryStrategy">The retry strategy.</param>
        /// <param name="description">A description of the task to be included in the retry strategy's diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token passed to <paramref name="createTask"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="createTask"/> is <c>null</c>.</exception>
        /// <exception cref="OperationCanceledException">The task was cancelled via the cancellation token.</exception>
        /// <exception cref="AggregateException">An error occurred while attempting to run the task. <see cref="AggregateException.InnerExceptions"/> includes the errors that occurred on each failed attempt.</exception>
        public static Task RunTaskWithRetries(Func<Task> createTask, IRetryStrategy retryStrategy, string description, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (createTask == null)
            {
                throw new ArgumentNullException(nameof(createTask));
            }

            // Without a strategy the task runs once and directly: there are no retries, and no
            // callbacks are made.
            if (retryStrategy == null)
            {
                return createTask();
            }

            // The operation without a result is wrapped to return a placeholder bool, so that one
            // generic loop serves every overload.
            Func<CancellationToken, Task<bool>> convertedCreateTask = ConvertCreateTaskFunction(async (ct) => { await createTask().ConfigureAwait(false); }, true);
            return RunTaskWithRetriesInternal(convertedCreateTask, retryStrategy, description, cancellationToken);
        }

        /// <summary>Runs the specified task with retries according to the specified retry strategy.</summary>
        /// <param name="createTask">A method that creates a <see cref="Task"/>.</param>
        /// <param name="retryStrategy">The retry strategy.</param>
        /// <param name="description">A description of the task to be included in the retry strategy's diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token passed to <paramref name="createTask"/> and relayed to the caller.</param>
        /// <exception cref="ArgumentNullException"><paramref name="createTask"/> is <c>null</c>.</exception>
        /// <exception cref="OperationCanceledException">The task was cancelled via the cancellation token.</exception>
        /// <exception cref="AggregateException">An error occurred while attempting to run the task. <see cref="AggregateException.InnerExceptions"/> includes the errors that occurred on each failed attempt.</exception>
        public static Task RunTaskWithRetries(Func<CancellationToken, Task> createTask, IRetryStrategy retryStrategy, string description, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (createTask == null)
            {
                throw new ArgumentNullException(nameof(createTask));
            }

            if (retryStrategy == null)
            {
                return createTask(cancellationToken);
            }

            Func<CancellationToken, Task<bool>> convertedCreateTask = ConvertCreateTaskFunction(async (ct) => { await createTask(ct).ConfigureAwait(false); }, true);
            return RunTaskWithRetriesInternal(convertedCreateTask, retryStrategy, description, cancellationToken);
        }

        /// <summary>Runs the specified task with retries according to the specified retry strategy.</summary>
        /// <typeparam name="T">The return type of the task.</typeparam>
        /// <param name="createTask">A method that creates a <see cref="Task"/>.</param>
        /// <param name="retryStrategy">The retry strategy.</param>
        /// <param name="description">A description of the task to be included in the retry strategy's diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token passed to <paramref name="createTask"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="createTask"/> is <c>null</c>.</exception>
        /// <exception cref="OperationCanceledException">The task was cancelled via the cancellation token.</exception>
        /// <exception cref="AggregateException">An error occurred while attempting to run the task. <see cref="AggregateException.InnerExceptions"/> includes the errors that occurred on each failed attempt.</exception>
        public static Task<T> RunTaskWithRetries<T>(Func<Task<T>> createTask, IRetryStrategy retryStrategy, string description, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (createTask == null)
            {
                throw new ArgumentNullException(nameof(createTask));
            }

            if (retryStrategy == null)
            {
                return createTask();
            }

            // The token is not passed to createTask here; it is only checked between attempts and
            // passed to the delay.
            return RunTaskWithRetriesInternal((ct) => createTask(), retryStrategy, description, cancellationToken);
        }

        /// <summary>Runs the specified task with retries according to the specified retry strategy.</summary>
        /// <typeparam name="T">The return type of the task.</typeparam>
        /// <param name="createTask">A method that creates a <see cref="Task"/>.</param>
        /// <param name="retryStrategy">The retry strategy.</param>
        /// <param name="description">A description of the task to be included in the retry strategy's diagnostics.</param>
        /// <param name="cancellationToken">Cancellation token passed to <paramref name="createTask"/> and relayed to the caller.</param>
        /// <exception cref="ArgumentNullException"><paramref name="createTask"/> is <c>null</c>.</exception>
        /// <exception cref="OperationCanceledException">The task was cancelled via the cancellation token.</exception>
        /// <exception cref="AggregateException">An error occurred while attempting to run the task. <see cref="AggregateException.InnerExceptions"/> includes the errors that occurred on each failed attempt.</exception>
        public static Task<T> RunTaskWithRetries<T>(Func<CancellationToken, Task<T>> createTask, IRetryStrategy retryStrategy, string description, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (createTask == null)
            {
                throw new ArgumentNullException(nameof(createTask));
            }

            if (retryStrategy == null)
            {
                return createTask(cancellationToken);
            }

            return RunTaskWithRetriesInternal(createTask, retryStrategy, description, cancellationToken);
        }

        /// <summary>Gets the failure reason.</summary>
        /// <param name="ex">The exception.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The failure reason.</returns>
        public static FailureReason GetFailureReason(Exception ex, CancellationToken cancellationToken)
        {
            // A null exception, or any exception type not handled below, is reported as Unknown.
            if (ex != null)
            {
                if (ex is OperationCanceledException)
                {
                    return FailureReason.Abort;
                }
                else if (ex is SqlException sqlEx)
                {
                    return GetFailureReason(sqlEx, cancellationToken);
                }
                else if (ex is InvalidOperationException invalidOpEx)
                {
                    // The connection-closed failures are recognised only by their message text, so
                    // they match only when the message is exactly this text.
                    if (invalidOpEx.Message == "Invalid operation. The connection is closed.")
                    {
                        return FailureReason.ConnectionNotOpen;
                    }
                    else
                    {
                        // This matches messages such as "X requires an open and available
                        // Connection. The connection's current state is closed." The whole message
                        // must match, from the first word to the final period.
                        Regex connectionNotOpenErrorRegex = new Regex("^\\S+ requires an open and available Connection. The connection's current state[^.]+\\.$");
                        if (connectionNotOpenErrorRegex.IsMatch(invalidOpEx.Message))
                        {
                            return FailureReason.ConnectionNotOpen;
                        }
                    }
                }
            }

            return FailureReason.Unknown;
        }

        /// <summary>Gets the failure reason.</summary>
        /// <param name="ex">The SQL exception.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The failure reason.</returns>
        public static FailureReason GetFailureReason(SqlException ex, CancellationToken ct)
        {
            if (ex != null)
            {
                switch (ex.Number)
                {
                    case -2: // timeout
                        return FailureReason.Timeout;
                    // Error number 0 can mean either a timeout or a cancellation, so the caller's
                    // token decides between them.
                    case 0: // timeout or cancelled
                        return ct.IsCancellationRequested ? FailureReason.Abort : FailureReason.Timeout;
                    case 1205: // deadlock
                        return FailureReason.TransactionWasDeadlockVictim;
                    // Without a requested cancellation, this abort is not classified, so it is
                    // reported as Unknown.
                    case 3980: // cancelled
                        return ct.IsCancellationRequested ? FailureReason.Abort : FailureReason.Unknown;
                    default:
                        break;
                }
            }

            return FailureReason.Unknown;
        }

        private static async Task<T> RunTaskWithRetriesInternal<T>(Func<CancellationToken, Task<T>> createTask, IRetryStrategy retryStrategy, string description, CancellationToken cancellationToken)
        {
            // The state returned here is handed back on every later callback, so one state object
            // follows every attempt of this operation.
            object state = retryStrategy.ActionStarting(description);
            // The loop ends only through a successful return or a throw; how many attempts are
            // made is decided entirely by ActionFailed.
            while (true)
            {
                T result;
                try
                {
                    result = await createTask(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The reason is computed before the cancellation check so that the cancelled
                    // path can report it to ActionCancelled as well.
                    FailureReason reason = GetFailureReason(ex, cancellationToken);

                    // Cancellation takes priority over the strategy: once the token is signalled,
                    // whatever the exception, the strategy is never asked whether to retry.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        retryStrategy.ActionCancelled(state, reason, ex);
                        // A non-cancellation failure, for example a SqlException raised because
                        // the command was aborted, is rethrown as OperationCanceledException
                        // carrying the original exception as its inner exception and the caller's
                        // token, so callers see a consistent cancellation signal.
                        if (!(ex is OperationCanceledException))
                        {
                            try
                            {
                                // This always throws here because the token was checked above; the
                                // throw and catch only obtain the standard cancellation message
                                // and token.
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                            catch (OperationCanceledException cancelEx)
                            {
                                throw new OperationCanceledException(cancelEx.Message, ex, cancelEx.CancellationToken);
                            }
                        }

                        throw;
                    }

                    (bool retry, Func<CancellationToken, Task> retryTaskCreator) = retryStrategy.ActionFailed(state, reason, ex);

                    if (!retry)
                    {
                        throw;
                    }

                    // A null delay creator means the next attempt starts at once, with no wait.
                    if (retryTaskCreator != null)
                    {
                        try
                        {
                            await retryTaskCreator(cancellationToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // An OperationCanceledException from the wait whose token is not
                            // signalled is swallowed, and the retry goes ahead as if the wait had
                            // finished.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                retryStrategy.ActionCancelled(state, reason, ex);
                                throw;
                            }
                        }
                    }

                    retryStrategy.ActionRetrying(state);
                    continue;
                }

                // ActionSucceeded is reported once, outside the catch, so an exception thrown by
                // the strategy callback is never treated as a failed attempt.
                retryStrategy.ActionSucceeded(state);
                return result;
            }
        }

        /// <summary>
        /// The dummyResult is returned for every successful run, and its value has no meaning to
        /// callers.
        /// </summary>
        private static Func<CancellationToken, Task<T>> ConvertCreateTaskFunction<T>(Func<CancellationToken, Task> createTask, T dummyResult)
        {
            return async (ct) =>
            {
                await createTask(ct).ConfigureAwait(false);
                return dummyResult;
            };
        }
    }
}
