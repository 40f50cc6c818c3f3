using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A block of memory at a fixed address.
    /// </summary>
    public abstract class MemorySegment : IDisposable
    {
        private readonly IntPtr ptr;
        private readonly int size;

        protected MemorySegment(IntPtr ptr, int size)
        {
            this.ptr = ptr;
            this.size = size;
        }

        public IntPtr Ptr { get { return ptr; } }

        public int Size { get { return size; } }

        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// A block of unmanaged memory that lives until it is released.
    /// </summary>
    public sealed class GCMemorySegment
    {
        private IntPtr ptr;
        private readonly int size;

        public GCMemorySegment(int size)
        {
            this.ptr = Marshal.AllocHGlobal(size);
            this.size = size;
        }

        public IntPtr Ptr { get { return ptr; } }

        public int Size { get { return size; } }

        /// <summary>
        /// Frees the memory.
        /// </summary>
        public void Release()
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A managed array pinned in place until the segment is disposed.
    /// </summary>
    public class PinnedMemorySegment : MemorySegment
    {
        private GCHandle handle;

        protected PinnedMemorySegment(byte[] buffer) : this(GCHandle.Alloc(buffer, GCHandleType.Pinned), buffer.Length) { }

        private PinnedMemorySegment(GCHandle handle, int size) : base(handle.AddrOfPinnedObject(), size)
        {
            this.handle = handle;
        }

        protected override void Dispose(bool disposing)
        {
            if (handle.IsAllocated)
                handle.Free();
        }
    }
}
