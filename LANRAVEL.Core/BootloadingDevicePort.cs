/*
 * Drives a bootloader over a serial device in two ways: single-character commands followed by CR
 * LF, and an S-record image download in which every line must be acknowledged with "ok". Writes go
 * through one DataWriter, and replies are read byte by byte through ReadEachByte into the shared
 * readBuffer by ReceiveInto, which returns one line at a time. deviceMutex is held across each
 * write and its reply, so two exchanges cannot take each other's answers. DownloadImageAsync sends
 * an S0 header, one data record per 128-byte chunk, a record-count record and an S9 terminator,
 * reporting the bytes sent so far as progress.
 */
#nullable enable

using Serilog;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace LANRAVEL.Core
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Calls Read repeatedly until the span is full or Read returns 0, so a short count means
        /// end of stream; a 300-byte stream read into 128-byte spans yields 128, 128, 44, then 0.
        /// </summary>
        public static int ReadUpTo(this Stream stream, Span<byte> buffer)
        {
            int offset = 0;
            int read;
            do
            {
                read = stream.Read(buffer.Slice(offset, buffer.Length - offset));
                offset += read;
            } while (read > 0 && offset < buffer.Length);

            return offset;
        }
    }
    
    internal sealed class BootloadingDevicePort : IDisposable
    {
        private const int CHUNK_SIZE = 128;
        private const string S0 = "S0030000FC\r\n";
        private const string S9 = "S9030000FC\r\n";
        private static readonly byte[] EOL = Encoding.ASCII.GetBytes("\r\n");
        private static readonly byte[] OK = Encoding.ASCII.GetBytes("ok");

        private readonly SerialDevice device;
        private readonly DataReader deviceReader;
        private readonly DataWriter deviceWriter;
        private readonly List<byte> readBuffer = new();
        private readonly SemaphoreSlim deviceMutex = new(1, 1);
        
        private bool isSynchronized = false;
        private bool disposedValue;

        public BootloadingDevicePort(SerialDevice device)
        {
            this.device = device;
            // The 1 ms read timeout, together with Partial input options, lets a load finish with
            // whatever bytes have arrived; ReadEachByte retries when a load brings nothing.
            this.device.ReadTimeout = TimeSpan.FromMilliseconds(1);
            this.deviceReader = new DataReader(device.InputStream)
            {
                InputStreamOptions = InputStreamOptions.Partial,
            };
            this.deviceWriter = new DataWriter(device.OutputStream);
            this.Log.Information("Opened port");
        }

        public IAsyncActionWithProgress<uint> DownloadImageAsync(Stream stream, uint baseAddress)
            => AsyncInfo.Run<uint>(async (token, progress) =>
            {
                uint address = baseAddress;
                uint recordCount = 0;
                byte[] chunkBuffer = ArrayPool<byte>.Shared.Rent(CHUNK_SIZE);
                // Rented arrays may be longer than requested, so every use slices them to
                // CHUNK_SIZE or to the count actually read.
                char[] lineBuffer = ArrayPool<char>.Shared.Rent(SrecFormatter.MaxLength(CHUNK_SIZE));
                try
                {
                    using var timeoutTokenSource = new CancellationTokenSource();
                    // The linked token cancels on the caller's token or on the per-step deadline,
                    // whichever fires first.
                    using var overallTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutTokenSource.Token);
                    // The header record gets 100 ms to be acknowledged.
                    timeoutTokenSource.CancelAfter(100);
                    await SendSrecCommand(S0, overallTokenSource.Token);
                    while (true)
                    {
                        int read = stream.ReadUpTo(chunkBuffer.AsSpan(0, CHUNK_SIZE));
                        if (read == 0)
                            break;
                        // CancelAfter reschedules the same deadline, giving each data record its
                        // own 5 s from this point.
                        timeoutTokenSource.CancelAfter(5000);
                        await SendSrecCommand(FormatData(lineBuffer, address, chunkBuffer.AsSpan(0, read)), overallTokenSource.Token);
                        // The address advances by the bytes sent, so with base 0x8000 two full
                        // chunks put the next record at 0x8100, and the progress reported is 256.
                        address += (uint)read;
                        recordCount++;
                        progress.Report(address - baseAddress);
                    }

                    // The trailing count and terminator records return to the short 100 ms
                    // deadline.
                    timeoutTokenSource.CancelAfter(100);
                    await SendSrecCommand(FormatRecordCount(lineBuffer, recordCount), overallTokenSource.Token);
                    await SendSrecCommand(S9, overallTokenSource.Token);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(chunkBuffer);
                    ArrayPool<char>.Shared.Return(lineBuffer);
                }
            });

        public Task ResetAsync(CancellationToken cancellationToken)
            => ExchangeAsync('V', cancellationToken);

        public Task SendExitDfuModeAsync(CancellationToken cancellationToken = default)
            => ExchangeAsync('Q', cancellationToken);

        public Task<string> SendGetVersionAsync(CancellationToken cancellationToken)
            => ExchangeAsync('V', cancellationToken);

        public Task SendFpgaResetAsync(CancellationToken cancellationToken = default)
            => ExchangeAsync('P', cancellationToken);

        /// <summary>
        /// Holds the mutex from sending until the reply line arrives, so no other exchange or
        /// S-record can consume this reply.
        /// </summary>
        private async Task<string> ExchangeAsync(char command, CancellationToken cancellationToken)
        {
            await deviceMutex.WaitAsync(cancellationToken);
            try
            {
                await SendToAsync(command, cancellationToken);
                return await ReceiveFromAsync(cancellationToken);
            }
            finally
            {
                deviceMutex.Release();
            }
        }

        private async Task<string> ReceiveFromAsync(CancellationToken cancellationToken)
        {
            await ReceiveInto(readBuffer, cancellationToken);
            // The line is decoded without its CR or LF, which ReceiveInto never stores.
            var data = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(readBuffer));
            Log.Verbose("Received {Data}", data);
            return data;
        }

        private async Task ReceiveSrecResponse(CancellationToken cancellationToken)
        {
            await ReceiveInto(readBuffer, cancellationToken);
            // The reply must be exactly the bytes "ok"; any other line is turned into the
            // exception, with its text in the message.
            if (CollectionsMarshal.AsSpan(readBuffer).SequenceEqual(OK))
                return;
            var data = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(readBuffer));
            throw new BootloaderCommunicationException($"Received error response \"{data}\" from bootloader");
        }

        /// <summary>
        /// isSynchronized persists across calls: after the port opens, bytes are dropped until the
        /// first CR or LF, so a partly received line is ignored. After that, zero bytes are skipped
        /// and CR or LF ends the line only when something was collected. For "\r\nok\r\n", '\r'
        /// synchronizes, '\n' is skipped because the buffer is empty, "ok" is collected and the
        /// next '\r' ends the call, leaving '\n' to be skipped next time. The loop waits until a
        /// line ends or the token is cancelled.
        /// </summary>
        private async Task ReceiveInto(List<byte> buffer, CancellationToken cancellationToken)
        {
            buffer.Clear();
            await foreach (var datum in ReadEachByte(deviceReader, cancellationToken))
            {
                var isEol = EOL.Contains(datum);
                if (!isSynchronized)
                    isSynchronized = isEol;
                else if (datum != 0)
                {
                    if (!isEol)
                        buffer.Add(datum);
                    else if (buffer.Count > 0)
                        break;
                }
            }
        }

        private async Task SendToAsync(char command, CancellationToken cancellationToken)
        {
            Log.Verbose("Sending {Data}", command);
            // The char is truncated to one byte, which suits the ASCII command letters used here.
            deviceWriter.WriteByte((byte)command);
            deviceWriter.WriteBytes(EOL);
            // StoreAsync pushes the buffered byte and CR LF to the device before the caller starts
            // waiting for the reply.
            await deviceWriter.StoreAsync().AsTask(cancellationToken);
        }

        private static string FormatData(Span<char> to, uint address, Span<byte> data)
        {
            var formatter = new SrecFormatter(to);
            // The record type follows the address width: an address length of 2 selects '1', 3
            // selects '2' and 4 selects '3'.
            formatter.SetCommand("123"[SrecFormatter.AddressLength(address) - 2]);
            formatter.AppendAddress(address);
            formatter.AppendData(data);
            return formatter.ToStringAndClear();
        }

        private static string FormatRecordCount(Span<char> to, uint recordCount)
        {
            var formatter = new SrecFormatter(to);
            // Same indexing for the count record: a length of 2 selects '5' and 3 selects '6'.
            formatter.SetCommand("56"[SrecFormatter.AddressLength(recordCount) - 2]);
            formatter.AppendAddress(recordCount);
            return formatter.ToStringAndClear();
        }

        private async Task SendSrecCommand(string data, CancellationToken cancellationToken)
        {
            Log.Verbose("Sending {Data}", data);
            await deviceMutex.WaitAsync(cancellationToken);
            try
            {
                // The string is written as given, so it must already end in CR LF, as the S0 and
                // S9 constants do.
                deviceWriter.WriteString(data);
                await deviceWriter.StoreAsync().AsTask(cancellationToken);
                await ReceiveSrecResponse(cancellationToken);
            }
            finally
            {
                deviceMutex.Release();
            }
        }

        /// <summary>
        /// A new logger tagged with the port name is built on every access.
        /// </summary>
        private ILogger Log
            => Serilog.Log.ForContext<BootloadingDevicePort>().ForContext("PortName", device.PortName);

        /// <summary>
        /// Yields every byte already buffered, then asks for up to 4 more and repeats any load that
        /// brings nothing; the sequence never ends by itself, only through the caller breaking out
        /// or the token being cancelled.
        /// </summary>
        internal static async IAsyncEnumerable<byte> ReadEachByte(DataReader reader, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            while (true)
            {
                while (reader.UnconsumedBufferLength > 0)
                    yield return reader.ReadByte();
                while (reader.UnconsumedBufferLength == 0)
                    await reader.LoadAsync(4).AsTask(cancellationToken);
            }
        }

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The reader and writer are disposed before the device whose streams they
                    // wrap.
                    deviceReader?.Dispose();
                    deviceWriter?.Dispose();
                    device?.Dispose();
                    deviceMutex?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
