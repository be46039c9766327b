// Stands in for the Windows Runtime (Windows.Storage.Streams and the buffer interop extensions):
// a buffer is a window on a byte array, a stream is the framework's Stream.
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    class ArrayBuffer : IBuffer
    {
        internal byte[] Array;
        internal int Offset;

        internal ArrayBuffer(byte[] array, int offset, int capacity, int length)
        {
            Array = array;
            Offset = offset;
            Capacity = (uint)capacity;
            Length = (uint)length;
        }

        public uint Capacity { get; private set; }
        public uint Length { get; set; }
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1
    }

    public interface IInputStream : IDisposable
    {
        IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }

    /// <summary>
    /// Reads and writes whatever stream the owner holds now, so a TLS upgrade takes effect at once.
    /// </summary>
    class StreamAdapter : IInputStream, IOutputStream
    {
        Func<Stream> stream;

        internal StreamAdapter(Func<Stream> stream)
        {
            this.stream = stream;
        }

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            return AsyncInfo<IBuffer, uint>.Run(() => Read((ArrayBuffer)buffer, (int)count, options));
        }

        /// <summary>
        /// Partial returns what one read gives; None reads until count bytes or the end of the stream.
        /// </summary>
        IBuffer Read(ArrayBuffer buffer, int count, InputStreamOptions options)
        {
            int total = 0, read;
            do
            {
                read = stream().Read(buffer.Array, buffer.Offset + total, count - total);
                total += read;
            } while (options == InputStreamOptions.None && read > 0 && total < count);
            buffer.Length = (uint)total;
            return buffer;
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            var data = (ArrayBuffer)buffer;
            return AsyncInfo<uint, uint>.Run(() =>
            {
                stream().Write(data.Array, data.Offset, (int)data.Length);
                return data.Length;
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class DataReader : IDisposable
    {
        byte[] data;
        int position;

        internal DataReader(byte[] data)
        {
            this.data = data;
        }

        public uint UnconsumedBufferLength { get { return (uint)(data.Length - position); } }

        public byte ReadByte()
        {
            if (position >= data.Length)
                throw new InvalidOperationException("No data left");
            return data[position++];
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }

        /// <summary>
        /// Big-endian, the Windows Runtime's default byte order.
        /// </summary>
        public short ReadInt16()
        {
            return (short)(ReadByte() << 8 | ReadByte());
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return source.AsBuffer(0, source.Length);
        }

        public static IBuffer AsBuffer(this byte[] source, int offset, int length)
        {
            return new ArrayBuffer(source, offset, length, length);
        }

        /// <summary>
        /// Over the stream's own array: reads land in it, and Length is the stream's length.
        /// </summary>
        public static IBuffer GetWindowsRuntimeBuffer(this MemoryStream underlyingStream)
        {
            return new ArrayBuffer(underlyingStream.GetBuffer(), 0, underlyingStream.Capacity, (int)underlyingStream.Length);
        }
    }
}
