/*
 * Stand-in, off Windows, for the WinRT plumbing that MNCReader uses: Windows.Storage.Streams'
 * IBuffer, and the byte[]/IBuffer/Stream conversions of System.Runtime.InteropServices.WindowsRuntime.
 * A buffer here is a byte array.
 */
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        private class ByteBuffer(byte[] bytes) : IBuffer
        {
            public byte[] Bytes { get; } = bytes;
            public uint Length => (uint)Bytes.Length;
        }

        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static Stream AsStream(this IBuffer source) => new MemoryStream(((ByteBuffer)source).Bytes, false);
    }
}
