using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TorleZa
{
    /// <summary>
    /// One end of an in-memory duplex pipe. What one end writes the other reads, in order. Read
    /// blocks until bytes arrive, and returns 0 once the other end is closed and all is read.
    /// </summary>
    public sealed class DuplexEndpointStream : Stream
    {
        /// <summary>One direction of the pipe: a byte queue that its writer can close.</summary>
        private sealed class Channel
        {
            public readonly Queue<byte[]> Chunks = new Queue<byte[]>();
            public int Offset;
            public bool Closed;
        }

        private readonly Channel _in;
        private readonly Channel _out;

        private DuplexEndpointStream(Channel input, Channel output)
        {
            _in = input;
            _out = output;
        }

        public static void CreatePair(out DuplexEndpointStream a, out DuplexEndpointStream b)
        {
            Channel ab = new Channel(), ba = new Channel();
            a = new DuplexEndpointStream(ba, ab);
            b = new DuplexEndpointStream(ab, ba);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            lock (_in)
            {
                while (_in.Chunks.Count == 0 && !_in.Closed) Monitor.Wait(_in);
                int read = 0;
                while (read < count && _in.Chunks.Count > 0)
                {
                    byte[] head = _in.Chunks.Peek();
                    int n = Math.Min(count - read, head.Length - _in.Offset);
                    Buffer.BlockCopy(head, _in.Offset, buffer, offset + read, n);
                    read += n;
                    _in.Offset += n;
                    if (_in.Offset == head.Length) { _in.Chunks.Dequeue(); _in.Offset = 0; }
                }
                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;
            byte[] copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            lock (_out)
            {
                if (_out.Closed) throw new IOException("O outro lado do canal foi fechado.");
                _out.Chunks.Enqueue(copy);
                Monitor.PulseAll(_out);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Closing ends both directions: the peer reads what is left, then 0, and this end's
            // pending reads return too.
            foreach (Channel c in new[] { _out, _in })
            {
                lock (c) { c.Closed = true; Monitor.PulseAll(c); }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
