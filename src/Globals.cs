using System;
using Melretro.SQLsafe.Shared;
using System.Reflection;
using log4net;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    #region ReentrantWorker Class

    /// <summary>
    /// This class takes a provided Action, and creates the ability to
    /// preform that action out of band, on a configurable time interval
    /// offset.
    /// </summary>
    public sealed partial class ReentrantWorker<TState> : IDisposable
    {
        /// <summary>
        /// Name of te thread that will get started.
        /// </summary>
        readonly string mName;
        /// <summary>
        /// Sync'd Thread that we create and join to when needed.
        /// </summary>
        readonly Sync<Thread> mWorkerThread;
        /// <summary>
        /// Action delegate that we call when we are supposed to preform our action.
        /// </summary>
        readonly Action<TState> mAction;
        /// <summary>
        /// Request data that we pass to the worker thread.
        /// </summary>
        readonly WorkerRequest<TState> mRequest;
        /// <summary>
        /// Time seperation between actions.
        /// </summary>
        readonly TimeSpan mReportingInterval;
        /// <summary>
        /// Controls if we're running or not.
        /// </summary>
        volatile bool mRunning;

        /// <summary>
        /// Creates an instance of the ReentrantWorker class.
        /// </summary>
        /// <param name="name">The name of the thread that the class will create and/or use.</param>
        /// <param name="seperation">The time between actions.</param>
        /// <param name="action">The action that we will be executing.</param>
        public ReentrantWorker(string name, TimeSpan seperation, Action<TState> action)
        {
            // The thread reference is wrapped with its own lock object, so starting and stopping
            // the worker go through one lock.
            mWorkerThread   = new Sync<Thread>();
            mRequest        = new WorkerRequest<TState>();

            // The name is given to every thread the worker spawns. Each run after the loop exits
            // starts a new thread with this name.
            mName           = name;
            // The time the worker waits after each run of the action.
            mReportingInterval  = seperation;
            mAction         = action;
        }

        /// <summary>
        /// Starts the worker thread.
        /// </summary>
        void StartWorker()
        {
            // The whole start sequence holds the SyncRoot, so two callers cannot both see a null
            // thread and each spawn a worker.
            Monitor.Enter(mWorkerThread.SyncRoot);
            try
            {
                //Check to see if we're already running
                if (mWorkerThread.Value != null)
                    return;

                //Get a wait lock so we can stop this thread from continuing
                // until the thread has actually started.
                object waitLock = new object();
                // Take waitLock before starting the thread, so the thread's pulse blocks until
                // this thread is waiting.
                Monitor.Enter(waitLock);
                try
                {
                    //Create the thread
                    mWorkerThread.Value = ThreadSpawner.StartBackground(mName,
                        delegate()
                        {
                            //Unblock our main thread so it can exit.
                            lock (waitLock)
                            {
                                // Pulse while holding waitLock, which can only happen after the
                                // starting thread has entered Monitor.Wait.
                                Monitor.Pulse(waitLock);
                            }
                            // Holds the request Id that was current when the action last ran, or 0
                            // if no request was pending, so a request arriving during the action
                            // can be detected below.
                            uint lastRequest;

                            //Main worker loop.
                            while (mRunning)
                            {
                                //If we need to run, run.
                                if (mRequest.Id > 0)
                                {
                                    // Read the Id before running the action. A request posted
                                    // while the action runs changes Id, and the comparison below
                                    // then runs the loop again.
                                    lastRequest = mRequest.Id;
                                    // The action runs outside any lock, so new requests can be
                                    // posted while it executes.
                                    mAction(mRequest.Data);
                                    // A request posted during the wait is run after it by this
                                    // same thread.
                                    Thread.Sleep(mReportingInterval);
                                }
                                else
                                    lastRequest = 0;

                                // The check for a newer request and the clearing of Value happen
                                // under one lock, so a starter that sees a non-null thread knows
                                // the worker will still notice its request.
                                lock (mWorkerThread.SyncRoot)
                                {
                                    // Loop again only if a new Id appeared since the last run and
                                    // the worker is still meant to run. Otherwise clear the thread
                                    // so the next StartWorker creates a fresh one.
                                    if (lastRequest != mRequest.Id &&
                                        mRunning
                                        )
                                        continue;
                                    // Clearing Value lets StartWorker's "already running" check
                                    // pass next time.
                                    mWorkerThread.Value = null;
                                    break;
                                }
                            }
                        });

                    // Wait releases waitLock so the new thread can take it and pulse, then
                    // reacquires it. Because this thread has held waitLock since before the spawn,
                    // the pulse cannot fire before the wait begins, so StartWorker returns only
                    // once the worker is running.
                    Monitor.Wait(waitLock);
                }
                finally
                {
                    Monitor.Exit(waitLock);
                }
            }
            finally
            {
                Monitor.Exit(mWorkerThread.SyncRoot);
            }
        }

        /// <summary>
        /// Data class that holds requests for this class.
        /// </summary>
        /// <typeparam name="T">State to pass to the client action.</typeparam>
        sealed class WorkerRequest<T>
        {
            /// <summary>
            /// Lock object.
            /// </summary>
            public readonly object SyncRoot;
            /// <summary>
            /// request id.
            /// </summary>
            public volatile uint Id;
            /// <summary>
            /// State to pass.
            /// </summary>
            public T Data;

            /// <summary>
            /// Creates an instance of the WorkerRequest class.
            /// </summary>
            public WorkerRequest()
            {
                // Data starts at its default value until a request supplies state. An Id of 0
                // means no request, so the action is not called.
                this.SyncRoot   = new Object();
                this.Data       = default(T);
            }
        }
    }
    #endregion

    #region UnmanagedBufferPool Class

    /// <summary>
    /// The UnmanagedBufferPool provides means to use special buffers from the default memory pool
    /// for such purposes as unmanaged system calls and native memory communication.  Some notes:
    ///   1. Buffers may be reused!  Make sure that all buffers are zeroed before using them to prevent sensitive information from leaking across calls.
    ///   2. Buffers may not be moved from one thread's memory space to another thread's memory space 
    /// </summary>
    public sealed class UnmanagedBufferPool
    {
        #region Fields

        /// <summary>
        /// Unmanaged Buffer Pool singleton.
        /// </summary>
        public static readonly UnmanagedBufferPool Default = new UnmanagedBufferPool();
        /// <summary>
        /// Thread-Safe Lock Object that guards against modifications of the buffer pool.
        /// </summary>
        private readonly object WriteLock = new object();
        /// <summary>
        /// Scoped reference to the first item in the linked list of buffers.
        /// </summary>
        private volatile Buffer FirstBuffer;
        #endregion

        #region Properties

        /// <summary>
        /// Total number of bytes allocated by the BufferPool.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        size += b.Chunk.Size;

                    return size;
                }
            }
        }

        /// <summary>
        /// Total number of bytes which are free.  However, not all buffers are contiguous, so allocating a buffer that fits into this size is not guaranteed.
        /// </summary>
        public long TotalFree
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        if (!b.Used)
                            size += b.Chunk.Size;
                    return size;
                }
            }
        }

        /// <summary>
        /// Total number of bytes which are current in use.
        /// </summary>
        public long TotalUsed
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        if (b.Used)
                            size += b.Chunk.Size;
                    return size;
                }
            }
        }
        #endregion

        #region Buffer Class

        /// <summary>
        /// Buffer class that is used to store information about our pooled memory buffers.
        /// </summary>
        private sealed class Buffer
        {
            /// <summary>
            /// Generator for buffers that are allocated, often used for debugging allocations and leaks.
            /// </summary>
            private static long _bufferId;

            /// <summary>
            /// Unique buffer id.
            /// </summary>
            public readonly long Id;

            /// <summary>
            /// Actual memory segment.
            /// </summary>
            public readonly GCMemorySegment Chunk;

            /// <summary>
            /// Has this buffer been allocated out for use?
            /// </summary>
            public volatile bool Used;

            /// <summary>
            /// Pointer to the next buffer in the linked list.
            /// </summary>
            public volatile Buffer Next;

            /// <summary>
            /// Last time this buffer was unused.
            /// </summary>
            public DateTime LastUnused;

            /// <summary>
            /// Creates a new Buffer of pinned memory.
            /// </summary>
            /// <param name="size">The size, in bytes, to allocate.</param>
            /// <param name="pool">The buffer pool that we were created from.</param>
            public Buffer(int size, UnmanagedBufferPool pool)
            {
                // The id comes from a shared static counter, so each Buffer gets its own value.
                lock (typeof(Buffer))
                {
                    Interlocked.Increment(ref _bufferId);
                    Id = _bufferId;
                }

                Chunk = new GCMemorySegment(size);

                Used = false;
                Next = null;

                // MinValue marks a buffer that has never been released. Buffers are marked Used
                // right after creation, so Trim's age test only matters once they are released.
                LastUnused = DateTime.MinValue;
            }
        }
        #endregion

        #region RegisteredBuffer Class

        /// <summary>
        /// This class handles a buffer that has been allocated.  This shouldn't be exposed publicly.
        /// </summary>
        private sealed class RegisteredBuffer : MemorySegment
        {
            public readonly GCMemorySegment Chunk;
            readonly object BufferLock = new object();
            readonly UnmanagedBufferPool FromPool;
            volatile bool Disposed;

            /// <summary>
            /// Initializes a new instance of the <see cref="RegisteredBuffer"/> class.
            /// </summary>
            public RegisteredBuffer(GCMemorySegment segment, UnmanagedBufferPool pool)
                : base(segment.Ptr, segment.Size)
            {
                Chunk = segment;
                FromPool = pool;
            }
            /// <summary>
            /// Disposes this class.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                lock (BufferLock)
                {
                    // Repeated Dispose calls are no-ops, so the chunk is returned to the pool at
                    // most once.
                    if (Disposed)
                        return;
                    Disposed = true;

                    // The chunk goes back to the pool only on an explicit Dispose, not from a
                    // finalizer, where the pool's lock and list should not be touched.
                    if (disposing)
                        if (FromPool != null)
                            FromPool.UnregisterBuffer(Chunk);

                    // The base release runs after the pool has marked the chunk unused, and only
                    // once.
                    base.Dispose(disposing);
                }
            }
        }
        #endregion

        #region Native Methods

        /// <summary>
        /// Invoke RtlZeroMemory from Kernel32.dll to quickly zero memory.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        static extern void ZeroMemory(IntPtr destination, IntPtr length);
        #endregion

        #region Methods

        /// <summary>
        /// Gets a buffer of unmanaged memory from this buffer pool.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, required.</param>
        /// <returns></returns>
        public MemorySegment GetBuffer(int size)
        {
            Buffer buffer;
            lock (WriteLock)
            {
                // On an empty pool, seed the list with a buffer of the requested size.
                // GetBuffer_nl then finds it unused and hands it out, so no second allocation
                // happens.
                if (FirstBuffer == null)
                    FirstBuffer = new Buffer(size, this);
                // Must be called under WriteLock. The list walk and the Used flag changes are not
                // otherwise synchronized.
                buffer = GetBuffer_nl(size);
            }

            //Zero memory
            ZeroMemory(buffer.Chunk.Ptr, (IntPtr)buffer.Chunk.Size);

            //Return it and have it release its buffer to the pool on dispose
            return new RegisteredBuffer(buffer.Chunk, this);
        }
        /// <summary>
        /// Sets a buffer as unused.
        /// </summary>
        /// <param name="ptr">the pointer retrieved from GetBuffer.</param>
        private void UnregisterBuffer(GCMemorySegment ptr)
        {
            lock (WriteLock)
            {
                // Buffers are matched by native pointer. A pointer not in the list, for example
                // one already trimmed, changes nothing.
                for (Buffer pbuf = FirstBuffer; pbuf != null; pbuf = pbuf.Next)
                    if (pbuf.Chunk.Ptr == ptr.Ptr)
                    {
                        //Mark it unused
                        pbuf.Used = false;
                        // The release time is recorded in UTC so that Trim(age), which also uses
                        // UtcNow, compares like with like.
                        pbuf.LastUnused = DateTime.UtcNow;
                        break;
                    }
            }
        }

        /// <summary>
        /// Trims all unused buffers.
        /// </summary>
        public void Trim()
        {
            Trim(0);
        }

        /// <summary>
        /// Trims the buffers older than a certain age.
        /// </summary>
        /// <param name="age">Age in minutes.</param>
        public void Trim(int age)
        {
            // A negative age would move the cutoff into the future, so only zero or more is
            // accepted.
            ArgumentHelper.AssertNotOutOfRange(age, 0, int.MaxValue, "age");

            lock (WriteLock)
            {
                // Buffers released at or before this cutoff are trimmed. With age 0 the cutoff is
                // now, so every unused buffer goes.
                DateTime trimTime = DateTime.UtcNow.AddMinutes(-age);

                // TotalBytes takes WriteLock again. Monitor locks are reentrant, so this does not
                // deadlock.
                long oldSize = TotalBytes;
                //Still have a buffer pool
                if (oldSize > 0)
                {
                    Buffer top = null, prev = null;

                    // Rebuild the list in place, keeping only the buffers that survive. Their
                    // relative order, and with it the size order GetBuffer_nl relies on, is kept.
                    for (Buffer pbuf = FirstBuffer; pbuf != null; pbuf = pbuf.Next)
                        //In use or new enough
                        if (pbuf.Used || pbuf.LastUnused > trimTime)
                        {
                            if (top == null)
                                top = pbuf;
                            if (prev != null)
                                prev.Next = pbuf;
                            prev = pbuf;
                        }
                        //Old and not in use, trim
                        else
                        {
                            // Mark the dropped buffer Used before releasing its memory. If the
                            // buffer is reached again, it is never handed out as free.
                            pbuf.Used = true;
                            pbuf.Chunk.Release();
                        }

                    // End the rebuilt chain so trimmed buffers that came after the last kept one
                    // are cut off.
                    if (prev != null)
                        prev.Next = null;

                    //We have a buffer pool
                    FirstBuffer = top;

                    long newSize = TotalBytes;

                    Logger.DebugFormat("Trimmed Unmanaged Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", oldSize, newSize);
                }
            }
        }

        /// <summary>
        /// Gets a buffer of unmanaged memory from this buffer pool.  This isn't thread-safe, so make sure you hold a lock.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, required.</param>
        /// <returns></returns>
        private Buffer GetBuffer_nl(int size)
        {
            //Start out at the first buffer, we'll traditionally search for a buffer
            // that will work.
            Buffer cur = FirstBuffer, bestFit = null;
            while (cur != null)
            {
                //We found an unused buffer that is big enough, use it.
                if (cur.Used == false && cur.Chunk.Size >= size)
                {
                    cur.Used = true;
                    // First fit: the first unused buffer that is large enough is returned, even if
                    // it is much larger than requested. It is marked Used under the lock, so
                    // zeroing can happen after the lock is released.
                    return cur;
                }

                //We found a buffer smaller than our size.
                if (cur.Chunk.Size <= size)
                    bestFit = cur;

                //Move to the next buffer in the chain
                cur = cur.Next;
            }

            //We're out of buffers, create a new one
            Buffer buffer = new Buffer(size, this);

            //We couldn't find a buffer just smaller than us, so just append the new buffer to the head of the chain
            if (bestFit == null)
            {
                // No buffer is smaller than or equal to the request, so the new buffer becomes the
                // head, ahead of the larger ones.
                buffer.Next = FirstBuffer;
                FirstBuffer = buffer;
            }
                //Insert just after the buffer that is just smaller than us
            else
            {
                // Link the new buffer to the old successor before pointing bestFit at it, so the
                // chain is never cut.
                buffer.Next = bestFit.Next;
                bestFit.Next = buffer;
            }

            //Set it as used and return it.
            buffer.Used = true;

            // The new buffer has exactly the requested size, so it is never larger than needed.
            return buffer;
        }
        #endregion
    }
    #endregion

    #region ManagedBufferPool Class

    /// <summary>
    /// The ManagedBufferPool provides means to use special buffers from the default memory pool
    /// for such purposes as unmanaged system calls and native memory communication.  Some notes:
    ///   1. Buffers may be reused!  Make sure that all buffers are zeroed before using them to prevent sensitive information from leaking across calls.
    ///   2. Buffers may not be moved from one thread's memory space to another thread's memory space 
    /// </summary>
    public sealed class ManagedBufferPool
    {
        #region Fields

        /// <summary>
        /// Shared memory pool singleton.
        /// </summary>
        public static readonly ManagedBufferPool Default = new ManagedBufferPool();
        /// <summary>
        /// Thread-Safe Lock Object that guards against modifications of the buffer pool.
        /// </summary>
        private readonly object WriteLock = new object();
        /// <summary>
        /// Scoped reference to the first item in the buffer linked list.
        /// </summary>
        private volatile Buffer FirstBuffer;
        #endregion

        #region Properties

        /// <summary>
        /// Total number of bytes allocated by the BufferPool.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        size += b.Data.Length;
                    return size;
                }
            }
        }

        /// <summary>
        /// Total number of bytes which are free.  However, not all buffers are contiguous, so allocating a buffer that fits into this size is not guaranteed.
        /// </summary>
        public long TotalFree
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        if (!b.Used)
                            size += b.Data.Length;
                    return size;
                }
            }
        }

        /// <summary>
        /// Total number of bytes which are currently used.
        /// </summary>
        public long TotalUsed
        {
            get
            {
                lock (WriteLock)
                {
                    long size = 0;
                    for (Buffer b = FirstBuffer; b != null; b = b.Next)
                        if (b.Used)
                            size += b.Data.Length;
                    return size;
                }
            }
        }
        #endregion

        #region Buffer Class

        /// <summary>
        /// This class manages a buffer in the ManagedBufferPool.
        /// </summary>
        private sealed class Buffer
        {
            /// <summary>
            /// Unique Buffer ID Generator.  Used for debugging allocations, leaks, and for put-back safeguards.
            /// </summary>
            private static long _id = 0x80000000;

            /// <summary>
            /// The unique buffer id.
            /// </summary>
            public readonly long BufferId;

            /// <summary>
            /// The actual buffer.
            /// </summary>
            public readonly byte[] Data;

            /// <summary>
            /// True if this buffer is being used, false if its free.
            /// </summary>
            public volatile bool Used;

            /// <summary>
            /// Pointer to the next buffer in the buffer linked list.
            /// </summary>
            public volatile Buffer Next;

            /// <summary>
            /// Creates a new Buffer.
            /// </summary>
            /// <param name="size">The minimum size, in bytes, to allocate.</param>
            public Buffer(int size)
            {
                lock (typeof(Buffer))
                {
                    // Managed ids start above 0x80000000, so they never overlap the unmanaged
                    // pool's ids, which start at 1.
                    Interlocked.Increment(ref _id);
                    BufferId = _id;
                }

                Data = new byte[size];

                Used = false;
                Next = null;
            }
        }
        #endregion

        #region ManagedMemorySegment Class

        /// <summary>
        /// This class handles a pinned memory segment
        /// </summary>
        private sealed class ManagedMemorySegment : PinnedMemorySegment
        {
            readonly object BufferLock = new object();
            readonly BufferHandle hBuffer;

            /// <summary>
            /// Creates a new PinnedMemorySegment based on a Buffer handle.
            /// </summary>
            /// <param name="hBuffer">The handle to release when this segment is disposed.</param>
            public ManagedMemorySegment(BufferHandle hBuffer) : base(hBuffer.Buffer)
            {
                this.hBuffer = hBuffer;
            }

            /// <summary>
            /// Disposes this instance and releases the reference to the managed buffer.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                // Unpin first, then return the array to the pool, so the buffer is never handed to
                // another caller while still pinned.
                lock (BufferLock)
                {
                    //Handle own disposal
                    base.Dispose(disposing);

                    //Release buffer
                    if (disposing)
                        hBuffer.Free();
                }
            }
        }

        /// <summary>
        /// Provides storage for a managed buffer.  When this class is disposed, the buffer is released back to the ManagedBufferPool it was allocated from.
        /// </summary>
        public sealed class BufferHandle : IDisposable
        {
            readonly object syncLock = new object();
            readonly ManagedBufferPool hPool;
            readonly byte[] hBuffer;
            bool disposed = false;

            /// <summary>
            /// Internal constructor used by ManagedBufferPool to create a new handle.
            /// </summary>
            /// <param name="pool">The buffer pool that created this handle.</param>
            /// <param name="buffer">The buffer allocated.</param>
            internal BufferHandle(ManagedBufferPool pool, byte[] buffer)
            {
                this.hPool = pool;
                this.hBuffer = buffer;
            }

            /// <summary>
            /// Gets the underlying buffer.
            /// </summary>
            public byte[] Buffer
            {
                get
                {
                    // After Free the handle no longer gives out the array, because the pool may
                    // already have handed it to someone else.
                    if (disposed)
                        throw new ObjectDisposedException("BufferHandle");

                    return hBuffer;
                }
            }

            /// <summary>
            /// Releases the buffer reference back to the ManagedBufferPool.
            /// </summary>
            public void Free()
            {
                // The disposed flag is checked and set under syncLock, so concurrent Free and
                // Dispose calls unregister the buffer only once.
                lock (syncLock)
                    if (!disposed)
                    {
                        disposed = true;
                        hPool.UnregisterBuffer(hBuffer);
                    }
            }

            /// <summary>
            /// Disposes this handle and release its reference on the ManagedBufferPool.
            /// </summary>
            void IDisposable.Dispose()
            {
                Free();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Allocates a buffer of a given size and returns a handle to access the buffer.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, required.</param>
        /// <returns></returns>
        public BufferHandle GetBuffer(int size)
        {
            Buffer buffer;

            lock (WriteLock)
            {
                if (FirstBuffer == null)
                    FirstBuffer = new Buffer(size);
                buffer = GetBuffer_nl(size);
            }

            // Cleared outside WriteLock. The buffer is already marked Used, so no other caller
            // holds it, and each handle gets a zeroed array.
            Array.Clear(buffer.Data, 0, buffer.Data.Length);
            return new BufferHandle(this, buffer.Data);
        }
        
        /// <summary>
        /// Gets a pinned memory segment of managed memory.  Once the segment is disposed, the buffer is released back to the ManagedBufferPool from which it came.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, required.</param>
        /// <returns></returns>
        public PinnedMemorySegment GetPinnedBuffer(int size)
        {
            // The handle is owned by the segment, and disposing the segment frees it.
            return new ManagedMemorySegment(GetBuffer(size));
        }

        /// <summary>
        /// Sets a buffer's handle as being reusable.  This should only be called from the ManagedBufferPool's BufferHandle class.
        /// </summary>
        /// <param name="handle">the pointer retrieved from GetBuffer.</param>
        private void UnregisterBuffer(byte[] handle)
        {
            lock (WriteLock)
            {
                // Matching uses array reference identity, not contents. An array not found in the
                // list changes nothing.
                for (Buffer pbuf = FirstBuffer; pbuf != null; pbuf = pbuf.Next)
                    if (pbuf.Data == handle)
                    {
                        //Mark it unused
                        pbuf.Used = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Trims the buffers pool trimming unused buffers.
        /// </summary>
        public void Trim()
        {
            // Unlike the unmanaged pool, this trims every unused buffer at once. There is no age,
            // because managed buffers keep no release time.
            lock (WriteLock)
            {
                // TotalBytes re-enters WriteLock, and Monitor reentrancy makes that safe.
                long oldSize = TotalBytes;

                //Still have a buffer pool
                if (oldSize > 0)
                {
                    Buffer top = null, prev = null;

                    //Buffer recreation
                    for (Buffer pbuf = FirstBuffer; pbuf != null; pbuf = pbuf.Next)
                        //In use, keep
                        if (pbuf.Used)
                        {
                            if (top == null)
                                top = pbuf;
                            if (prev != null)
                                prev.Next = pbuf;
                            prev = pbuf;
                        }
                        //Not in use, trim
                        else
                            pbuf.Used = true;
                    // Terminate the chain after the last kept buffer so dropped ones are unlinked.
                    if (prev != null)
                        prev.Next = null;

                    // Becomes null when nothing is in use. GetBuffer seeds the list again on the
                    // next call.
                    FirstBuffer = top;

                    long newSize = TotalBytes;

                    Logger.DebugFormat("Trimmed Managed Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", oldSize, newSize);
                }
            }
        }

        /// <summary>
        /// Gets a buffer of managed memory from this buffer pool.  This isn't thread-safe, so make sure you hold a lock.
        /// </summary>
        /// <param name="size">The minimum size, in bytes, required.</param>
        /// <returns></returns>
        private Buffer GetBuffer_nl(int size)
        {
            //Start out at the first buffer, we'll traditionally search for a buffer
            // that will work.
            Buffer cur = FirstBuffer, bestFit = null;
            while (cur != null)
            {
                //We found an unused buffer that is big enough, use it.
                if (cur.Used == false && cur.Data.Length >= size)
                {
                    // First fit: the first free buffer that is large enough wins, even if it is
                    // oversized. It is marked Used under the lock.
                    cur.Used = true;
                    return cur;
                }

                //We found a buffer smaller than our size.
                if (cur.Data.Length <= size)
                    bestFit = cur;

                //Move to the next buffer in the chain
                cur = cur.Next;
            }

            //We're out of buffers, create a new one
            Buffer buffer = new Buffer(size);

            //We couldn't find a buffer just smaller than us, so just append the new buffer to the head of the chain
            if (bestFit == null)
            {
                // No smaller or equal buffer exists, so the new one becomes the head.
                buffer.Next = FirstBuffer;
                FirstBuffer = buffer;
            }
            //Insert just after the buffer that is just smaller than us
            else
            {
                // Link to the successor first, then splice in, so the chain stays intact.
                buffer.Next = bestFit.Next;
                bestFit.Next = buffer;
            }

            //Set it as used and return it.
            buffer.Used = true;

            return buffer;
        }
        #endregion
    }
    #endregion
}
