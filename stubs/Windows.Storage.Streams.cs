// Stand-in for the Windows Runtime's Windows.Storage.Streams (an OS API that does not exist here): only
// the members that src/ calls, over a plain byte array.
using System;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>
    /// The bytes behind an IBuffer. Not named Buffer, which would clash with System.Buffer.
    /// </summary>
    internal sealed class ByteArrayBuffer : IBuffer
    {
        internal ByteArrayBuffer(byte[] bytes)
        {
            this.Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public uint Length
        {
            get { return (uint)this.Bytes.Length; }
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            this._bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteArrayBuffer)buffer).Bytes);
        }

        /// <summary>
        /// Fills the whole array from the bytes not read yet.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            Array.Copy(this._bytes, this._position, value, 0, value.Length);
            this._position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            this._bytes.AddRange(value);
        }

        /// <summary>
        /// Hands over what was written and leaves the writer empty.
        /// </summary>
        public IBuffer DetachBuffer()
        {
            var buffer = new ByteArrayBuffer(this._bytes.ToArray());
            this._bytes.Clear();
            return buffer;
        }
    }
}
