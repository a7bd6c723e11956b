// Stands in for the WinRT Windows.Storage.Streams types (IRandomAccessStream, InMemoryRandomAccessStream)
// and the AsRandomAccessStream extension of System.IO.WindowsRuntimeStreamExtensions, over .NET streams.
namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        internal Stream Stream { get; }
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        private readonly MemoryStream _stream = new();

        Stream IRandomAccessStream.Stream => _stream;

        public void Seek(ulong position) => _stream.Position = (long)position;

        public void Dispose() => _stream.Dispose();
    }

    internal sealed class StreamOverStream(Stream stream) : IRandomAccessStream
    {
        Stream IRandomAccessStream.Stream => stream;

        public void Dispose() => stream.Dispose();
    }
}

namespace System.IO
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// A null stream is wrapped here without a check, unlike the .NET extension, which throws
        /// ArgumentNullException for it.
        /// </summary>
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamOverStream(stream);
    }
}
