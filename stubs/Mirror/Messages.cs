// Stand-in for the Mirror network library's messages, writers and readers; not Mirror's code.
using System;

namespace Mirror
{
    /// <summary>Marks a struct that can be sent; it is written by Writer&lt;T&gt;.write and read by Reader&lt;T&gt;.read.</summary>
    public interface NetworkMessage { }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    /// <summary>A growing byte buffer.</summary>
    public class NetworkWriter
    {
        byte[] _buffer = new byte[256];

        public int Position { get; set; }

        public void Reset() { Position = 0; }

        void Ensure(int more)
        {
            if (Position + more <= _buffer.Length) return;
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Position + more));
        }

        public void WriteByte(byte value) { Ensure(1); _buffer[Position++] = value; }

        public void WriteBytes(byte[] array, int offset, int count)
        {
            Ensure(count);
            Buffer.BlockCopy(array, offset, _buffer, Position, count);
            Position += count;
        }

        /// <summary>Writes a value with the writer registered in Writer&lt;T&gt;.write.</summary>
        public void Write<T>(T value)
        {
            Action<NetworkWriter, T> write = Writer<T>.write ?? throw new InvalidOperationException("No writer for " + typeof(T).FullName);
            write(this, value);
        }

        public byte[] ToArray()
        {
            var copy = new byte[Position];
            Buffer.BlockCopy(_buffer, 0, copy, 0, Position);
            return copy;
        }
    }

    /// <summary>Reads from a byte buffer; reading past its end throws EndOfStreamException.</summary>
    public class NetworkReader
    {
        readonly byte[] _buffer;

        public NetworkReader(byte[] bytes) { _buffer = bytes ?? throw new ArgumentNullException(nameof(bytes)); }

        public int Position { get; set; }
        public int Remaining => _buffer.Length - Position;

        public byte ReadByte()
        {
            if (Remaining < 1) throw new System.IO.EndOfStreamException("ReadByte past the end of the buffer");
            return _buffer[Position++];
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || Remaining < count) throw new System.IO.EndOfStreamException("ReadBytes(" + count + ") past the end of the buffer");
            var bytes = new byte[count];
            Buffer.BlockCopy(_buffer, Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        /// <summary>Reads a value with the reader registered in Reader&lt;T&gt;.read.</summary>
        public T Read<T>()
        {
            Func<NetworkReader, T> read = Reader<T>.read ?? throw new InvalidOperationException("No reader for " + typeof(T).FullName);
            return read(this);
        }
    }

    public static class NetworkWriterExtensions
    {
        public static void WriteUInt(this NetworkWriter writer, uint value)
        {
            for (int i = 0; i < 4; i++) writer.WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>Writes the length plus one (0 for null), then the bytes.</summary>
        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] buffer)
        {
            if (buffer == null) { writer.WriteUInt(0u); return; }
            writer.WriteUInt(checked((uint)buffer.Length + 1u));
            writer.WriteBytes(buffer, 0, buffer.Length);
        }
    }

    public static class NetworkReaderExtensions
    {
        public static uint ReadUInt(this NetworkReader reader)
        {
            uint value = 0;
            for (int i = 0; i < 4; i++) value |= (uint)reader.ReadByte() << (8 * i);
            return value;
        }

        /// <summary>Reads what WriteBytesAndSize wrote: null or the bytes.</summary>
        public static byte[] ReadBytesAndSize(this NetworkReader reader)
        {
            uint count = reader.ReadUInt();
            return count == 0 ? null : reader.ReadBytes(checked((int)(count - 1)));
        }
    }
}
