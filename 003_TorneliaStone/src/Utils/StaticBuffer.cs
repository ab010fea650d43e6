/*
 * Reusable download buffers. A StaticBuffer is one byte array with the length of the data held in
 * it; a StaticBuffersContainer lends a fixed number of them, and a StaticBufferRef hands its buffer
 * back to the container on Dispose.
 */
using System;
using System.Collections.Generic;

namespace Tornelia.Stone.Utils
{
    public class StaticBuffer
    {
        public byte[] Data { get; private set; }

        public int DataLength { get; set; }

        public StaticBuffer(int size)
        {
            Data = new byte[size];
        }

        /// <summary>
        /// Replaces the array with an empty one of the new size; the data held is dropped.
        /// </summary>
        public void Resize(int size)
        {
            Data = new byte[size];
            DataLength = 0;
        }

        public byte[] ToExactBuffer()
        {
            var exact = new byte[DataLength];
            Array.Copy(Data, exact, DataLength);
            return exact;
        }
    }

    public sealed class StaticBufferRef : IDisposable
    {
        private readonly StaticBuffersContainer _container;

        public StaticBuffer Buffer { get; }

        public StaticBufferRef(StaticBuffersContainer container, StaticBuffer buffer)
        {
            _container = container;
            Buffer = buffer;
        }

        public void Dispose()
        {
            _container?.Return(Buffer);
        }
    }

    public class StaticBuffersContainer
    {
        private readonly Stack<StaticBuffer> _free = new Stack<StaticBuffer>();
        private readonly int _size;
        private int _notCreated;

        /// <summary>
        /// Buffers are made on first demand, at most count of them.
        /// </summary>
        public StaticBuffersContainer(int count, int size)
        {
            _notCreated = count;
            _size = size;
        }

        public bool TryObtainBuffer(out StaticBufferRef bufferRef)
        {
            lock (_free)
            {
                bufferRef = null;
                if (_free.Count > 0)
                {
                    bufferRef = new StaticBufferRef(this, _free.Pop());
                }
                else if (_notCreated > 0)
                {
                    _notCreated--;
                    bufferRef = new StaticBufferRef(this, new StaticBuffer(_size));
                }
                return bufferRef != null;
            }
        }

        internal void Return(StaticBuffer buffer)
        {
            lock (_free)
            {
                _free.Push(buffer);
            }
        }
    }
}
