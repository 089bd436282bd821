// Stand-in for the Windows Runtime's Windows.Storage.Streams (DataReader, DataWriter and the stream
// interfaces) over a .NET Stream, with the semantics LANRAVEL.Core relies on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    [Flags]
    public enum InputStreamOptions : uint
    {
        None = 0,
        Partial = 1,
        ReadAhead = 2,
    }

    public interface IInputStream : IDisposable
    {
        ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    }

    public interface IOutputStream : IDisposable
    {
        ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken);
    }

    internal sealed class StreamAdapter : IInputStream, IOutputStream
    {
        private readonly Stream stream;

        public StreamAdapter(Stream stream) => this.stream = stream;

        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => stream.ReadAsync(buffer, cancellationToken);

        public async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
        {
            await stream.WriteAsync(buffer, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream input;
        private readonly Queue<byte> buffer = new();

        public DataReader(IInputStream inputStream) => input = inputStream;

        public InputStreamOptions InputStreamOptions { get; set; }

        public uint UnconsumedBufferLength => (uint)buffer.Count;

        public byte ReadByte() => buffer.TryDequeue(out var datum) ? datum : throw new InvalidOperationException("The buffer is empty");

        // Loads up to count bytes; with Partial it completes as soon as any byte has arrived.
        public IAsyncOperation<uint> LoadAsync(uint count) => new AsyncOperation<uint>(async cancellationToken =>
        {
            var chunk = new byte[count];
            uint loaded = 0;
            while (loaded < count)
            {
                int read = await input.ReadAsync(chunk.AsMemory((int)loaded), cancellationToken);
                // At the end of the stream this stub throws EndOfStreamException, whereas the
                // Windows LoadAsync completes with the number of bytes loaded so far.
                if (read == 0)
                    throw new EndOfStreamException();
                for (int i = 0; i < read; ++i)
                    buffer.Enqueue(chunk[loaded + i]);
                loaded += (uint)read;
                if (InputStreamOptions.HasFlag(InputStreamOptions.Partial))
                    break;
            }
            return loaded;
        });

        /// <summary>
        /// This does nothing, whereas disposing a Windows DataReader also closes the stream it
        /// reads from.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly IOutputStream output;
        private readonly List<byte> buffer = new();

        public DataWriter(IOutputStream outputStream) => output = outputStream;

        public void WriteByte(byte value) => buffer.Add(value);

        public void WriteBytes(byte[] value) => buffer.AddRange(value);

        public uint WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            buffer.AddRange(bytes);
            return (uint)bytes.Length;
        }

        // Writes out what was buffered so far.
        public IAsyncOperation<uint> StoreAsync() => new AsyncOperation<uint>(async cancellationToken =>
        {
            var data = buffer.ToArray();
            buffer.Clear();
            await output.WriteAsync(data, cancellationToken);
            return (uint)data.Length;
        });

        public void Dispose() { }
    }
}
