// Stand-in for Unity Netcode's FastBufferWriter and FastBufferReader: byte buffers of named messages.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // Shared by copies of the writer, as Netcode's native buffer is.
        private sealed class Store
        {
            public byte[] Data;
            public int Length;
        }

        private Store store;

        /// <summary>
        /// The allocator argument is ignored, and a managed array is used. Netcode allocates native
        /// memory of that kind.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            store = new Store { Data = new byte[size] };
        }

        // Past the writer's size it throws, as Netcode does.
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            int end = store.Length + size;
            if (end > store.Data.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, offset, store.Data, store.Length, size);
            store.Length = end;
        }

        public byte[] ToArray()
        {
            byte[] a = new byte[store.Length];
            Array.Copy(store.Data, a, store.Length);
            return a;
        }

        /// <summary>
        /// Only this copy's reference is cleared, and other copies keep the bytes. In Netcode,
        /// disposing frees the native buffer that all copies share.
        /// </summary>
        public void Dispose()
        {
            store = null;
        }
    }

    public struct FastBufferReader
    {
        private readonly byte[] data;

        internal FastBufferReader(byte[] data)
        {
            this.data = data;
            Position = 0;
        }

        public int Length => data.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            if (Position + bytesToRead > data.Length) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(data, Position, value, offset, bytesToRead);
            Position += bytesToRead;
        }
    }
}
