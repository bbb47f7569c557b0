// Stand-in for the RingByteBuffer library's SequentialRingBuffer: a fixed-size byte ring that bytes are put into
// and taken out of in order.
namespace RingByteBuffer
{
    using System;

    public class SequentialRingBuffer
    {
        private readonly byte[] buffer;
        private int head;

        public SequentialRingBuffer(int capacity)
        {
            this.buffer = new byte[capacity];
        }

        public int Capacity => this.buffer.Length;

        public int CurrentLength { get; private set; }

        public int Spare => this.Capacity - this.CurrentLength;

        public void Put(byte[] data)
        {
            if (data.Length > this.Spare)
            {
                throw new ArgumentException("Not enough space in the ring buffer.", nameof(data));
            }

            for (int i = 0; i < data.Length; i++)
            {
                this.buffer[(this.head + this.CurrentLength + i) % this.Capacity] = data[i];
            }

            this.CurrentLength += data.Length;
        }

        public void Take(byte[] destination)
        {
            if (destination.Length > this.CurrentLength)
            {
                throw new ArgumentException("The ring buffer holds fewer bytes.", nameof(destination));
            }

            for (int i = 0; i < destination.Length; i++)
            {
                destination[i] = this.buffer[(this.head + i) % this.Capacity];
            }

            this.Drop(destination.Length);
        }

        public byte[] Take(int count)
        {
            var taken = new byte[Math.Min(count, this.CurrentLength)];
            this.Take(taken);
            return taken;
        }

        public void Reset()
        {
            this.head = 0;
            this.CurrentLength = 0;
        }

        private void Drop(int count)
        {
            this.head = (this.head + count) % this.Capacity;
            this.CurrentLength -= count;
        }
    }
}
