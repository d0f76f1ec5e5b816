/*
 * Holds a value of T with two independent synchronization tools: a reader-writer lock guarding
 * SyncValue, and a monitor object for Wait/Pulse signalling between threads. Value is a public
 * field read and written without locking; only SyncValue, ToString and the implicit conversion to
 * T take the lock.
 */
using System.Threading;

namespace Assemble.Publisher.Common
{
    [System.Serializable]
    public sealed class Sync<T>
    {
        public T Value;
        private readonly object syncRoot = new object();
        private readonly ReaderWriterLockSlim syncLock = new ReaderWriterLockSlim();

        public Sync()
        {
            Value = default(T);
        }

        public Sync(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Passing an existing lock lets several instances be guarded by one ReaderWriterLockSlim.
        /// </summary>
        public Sync(T value, ReaderWriterLockSlim syncLock)
        {
            this.syncLock = syncLock;
            Value = value;
        }

        public T SyncValue
        {
            get
            {
                syncLock.EnterReadLock();
                try
                {
                    return Value;
                }
                finally
                {
                    syncLock.ExitReadLock();
                }
            }
            set
            {
                syncLock.EnterWriteLock();
                try
                {
                    Value = value;
                }
                finally
                {
                    syncLock.ExitWriteLock();
                }
            }
        }

        public ReaderWriterLockSlim SyncLock
        {
            get { return syncLock; }
        }

        public object SyncRoot
        {
            get { return syncRoot; }
        }

        /// <summary>
        /// Monitor.Wait releases syncRoot while blocked and reacquires it before returning; without
        /// a later Pulse or PulseAll this overload blocks indefinitely.
        /// </summary>
        public void Wait()
        {
            lock(syncRoot)
            {
                Monitor.Wait(syncRoot);
            }
        }

        public void Wait(int millisecondsTimeout)
        {
            lock(syncRoot)
            {
                Monitor.Wait(syncRoot, millisecondsTimeout);
            }
        }

        public void Pulse()
        {
            lock(syncRoot)
            {
                Monitor.Pulse(syncRoot);
            }
        }

        public void PulseAll()
        {
            lock(syncRoot)
            {
                Monitor.PulseAll(syncRoot);
            }
        }

        /// <summary>
        /// Monitor is reentrant, so on success the caller still holds the SyncRoot monitor after
        /// this returns and must release it with Monitor.Exit.
        /// </summary>
        public bool TryEnter()
        {
            lock(syncRoot)
            {
                return Monitor.TryEnter(syncRoot);
            }
        }

        public override string ToString()
        {
            var value = SyncValue;
            return value == null ? string.Empty : value.ToString();
        }

        public static implicit operator T(Sync<T> value)
        {
            return value.SyncValue;
        }

        /// <summary>
        /// Lets a plain T be assigned where a Sync&lt;T&gt; is expected; each conversion creates a
        /// new instance with its own locks.
        /// </summary>
        public static implicit operator Sync<T>(T value)
        {
            return new Sync<T>(value);
        }
    }
}
