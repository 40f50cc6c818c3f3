using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A value guarded by its own lock object.
    /// </summary>
    public sealed class Sync<T>
    {
        private readonly object syncRoot = new object();
        private T value;

        /// <summary>
        /// The lock that guards the value.
        /// </summary>
        public object SyncRoot { get { return syncRoot; } }

        public T Value
        {
            get { lock (syncRoot) return value; }
            set { lock (syncRoot) this.value = value; }
        }
    }

    /// <summary>
    /// Starts the library's threads.
    /// </summary>
    public static class ThreadSpawner
    {
        /// <summary>
        /// Starts a named background thread.
        /// </summary>
        public static Thread StartBackground(string name, ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }

    public sealed partial class ReentrantWorker<TState>
    {
        /// <summary>
        /// Hands the worker a state and runs its action on the worker thread, starting the thread
        /// when it is not running.
        /// </summary>
        /// <param name="state">The state passed to the action.</param>
        public void Start(TState state)
        {
            lock (mWorkerThread.SyncRoot)
            {
                mRequest.Data = state;
                mRequest.Id++;
                mRunning = true;
            }
            StartWorker();
        }

        /// <summary>
        /// Stops the worker and waits for its thread to end.
        /// </summary>
        public void Dispose()
        {
            mRunning = false;
            Thread thread = mWorkerThread.Value;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
