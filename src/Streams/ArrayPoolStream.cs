/*
 * Grows by renting a larger pooled array when a write would pass the end, copying the written
 * bytes over and returning the old array. Position and Length are tracked separately, so seeking
 * past the end and then writing leaves a gap that is zero-filled first. Reading and SetLength are
 * unsupported, so the data is reachable only through GetBuffer, valid up to Length.
 */
using System;
using System.Buffers;
using System.IO;

namespace V.DB.Streams
{
    // A writable, seekable stream over an array rented from ArrayPool<byte>.Shared.
    // Disposing it keeps the array: whoever took it with GetBuffer() returns it to the pool.
    public class ArrayPoolStream : Stream
    {
        /// <summary>
        /// Rent may hand back more than 256 bytes, so _buffer.Length is the capacity, not the data
        /// size.
        /// </summary>
        byte[] _buffer = ArrayPool<byte>.Shared.Rent(256);
        int _length;
        int _position;

        public byte[] GetBuffer() => _buffer;

        public override bool CanRead => false;

        public override bool CanSeek => true;

        public override bool CanWrite => true;

        public override long Length => _length;

        public override long Position
        {
            get => _position;
            // checked throws OverflowException for positions above int.MaxValue.
            set => _position = checked((int)value);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                // Current and End turn the offset into an absolute one. For example, Seek(-2,
                // Current) at position 10 lands on 8, while Begin uses the offset as given.
                case SeekOrigin.Current:
                    offset += _position;
                    break;
                case SeekOrigin.End:
                    offset += _length;
                    break;
            }
            return Position = offset;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var end = _position + count;
            if (end > _buffer.Length)
            {
                // Doubling keeps growth amortised. Writing 10 bytes at position 250 into a
                // 256-byte array needs 260 and rents at least 512.
                var larger = ArrayPool<byte>.Shared.Rent(Math.Max(end, _buffer.Length * 2));
                // Only the first _length bytes are copied, since nothing past them has been
                // written.
                Array.Copy(_buffer, larger, _length);
                ArrayPool<byte>.Shared.Return(_buffer);
                _buffer = larger;
            }
            if (_position > _length)
            {
                // A rented array may hold old data, so the gap is zeroed. With length 4 and
                // position 10, bytes 4 to 9 become zero.
                Array.Clear(_buffer, _length, _position - _length);
            }
            Array.Copy(buffer, offset, _buffer, _position, count);
            _position = end;
            // Max keeps the length unchanged when the write overwrites existing data.
            _length = Math.Max(_length, end);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
