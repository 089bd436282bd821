/*
 * Talks to a device over a serial port using byte-stuffed frames. Each frame is wrapped in FRAME
 * bytes, and any FRAME or ESCAPE inside it travels as ESCAPE followed by the byte XORed with
 * ESCAPE_MASK. The constructor wraps the device streams in a reader and writer and starts the
 * receive worker, which unstuffs incoming bytes and hands each complete frame to the caller's
 * delegate. An outgoing packet is a PacketType byte, a little-endian 16-bit DataId and an optional
 * payload. The static encoders build it, Encode frames it, and it is written under a one-slot
 * semaphore.
 */
namespace LANRAVEL.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Serilog;
    using Windows.Devices.SerialCommunication;
    using Windows.Storage.Streams;

    internal sealed class RunningDevicePort : IDisposable
    {
        /// <summary>
        /// Escape byte: the next byte on the wire is the original XORed with ESCAPE_MASK, so 0x7E
        /// travels as 0x7D 0x5E and 0x7D travels as 0x7D 0x5D.
        /// </summary>
        private const byte ESCAPE = 0x7D;
        private const byte ESCAPE_MASK = 0x20;
        /// <summary>
        /// Frame delimiter, written before and after every encoded packet; the receiver also uses
        /// it to regain sync.
        /// </summary>
        private const byte FRAME = 0x7E;

        private readonly SerialDevice device;
        private readonly DataReader deviceReader;
        private readonly DataWriter deviceWriter;

        private bool disposedValue;

        public delegate void ReceiveDelegate(ReadOnlySpan<byte> frame);
        /// <summary>
        /// Bytes that never appear raw inside a frame: Encode escapes them, and the receiver treats
        /// either one after an ESCAPE as a coding error.
        /// </summary>
        private readonly HashSet<byte> escapables = new()
        {
            ESCAPE,
            FRAME,
        };
        private enum State
        {
            Desynchronized,
            Normal,
            Escaping,
        }

        /// <summary>
        /// One-slot semaphore that serializes writers so two sends can't interleave bytes in the
        /// DataWriter; SemaphoreSlim is needed because the holder awaits StoreAsync.
        /// </summary>
        private readonly SemaphoreSlim deviceWriterMutex = new(1, 1);

        public Task ReceiveWorkerTask { get; }

        public RunningDevicePort(SerialDevice device, ReceiveDelegate receiveDelegate, CancellationToken receiveCancellationToken)
        {
            this.device = device;
            // Partial lets LoadAsync finish with whatever bytes have arrived instead of waiting
            // for the full requested count.
            deviceReader = new(device.InputStream)
            {
                InputStreamOptions = InputStreamOptions.Partial | InputStreamOptions.ReadAhead,
            };
            deviceWriter = new(device.OutputStream);

            // The worker begins running in the constructor; its failure or cancellation shows only
            // through ReceiveWorkerTask.
            ReceiveWorkerTask = ReceiveWorkerAsync(receiveDelegate, receiveCancellationToken);
        }

        public async Task ReceiveWorkerAsync(ReceiveDelegate receiveDelegate, CancellationToken cancellationToken)
        {
            List<byte> frame = new();
            // Starting desynchronized drops every byte before the first FRAME, such as the tail of
            // a frame already in flight when the port opened.
            var state = State.Desynchronized;

            Log.Debug("Starting receive worker");

            await foreach (byte octet in ReadStreamAsync(deviceReader, cancellationToken))
                switch (state)
                {
                    case State.Desynchronized when octet is FRAME:
                        Log.Verbose("Receiver synchronized");
                        state = State.Normal;
                        break;

                    case State.Desynchronized:
                        break;

                    // A FRAME closes the current frame. Back-to-back FRAMEs, like the closing and
                    // opening flags of adjacent packets, give an empty frame, which is skipped.
                    case State.Normal when octet is FRAME:
                        if (frame.Count > 0)
                        {
                            Log.Verbose("Received {Data}", frame);

                            // The span aliases the list's storage and the list is cleared right
                            // after, so the delegate must copy anything it keeps before returning.
                            receiveDelegate(CollectionsMarshal.AsSpan(frame));
                            frame.Clear();
                        }
                        break;

                    case State.Normal when octet is ESCAPE:
                        state = State.Escaping;
                        break;

                    case State.Normal:
                        frame.Add(octet);
                        break;

                    // ESCAPE followed by FRAME or ESCAPE drops the partial frame and waits for a
                    // new FRAME; input 7D 7E 01 7E 02 7E skips 01 and delivers only [02].
                    case State.Escaping when escapables.Contains(octet):
                        Log.Verbose("Receiver desynchronized due to encoding error");
                        frame.Clear();
                        state = State.Desynchronized;
                        break;

                    // Any other escaped byte is restored by undoing the XOR, so 0x5E becomes 0x7E.
                    case State.Escaping:
                        frame.Add((byte)(octet ^ ESCAPE_MASK));
                        state = State.Normal;
                        break;

                    default:
                        throw new NotImplementedException($"ReceiveWorkerAsync in illegal state {state}");
                }
        }

        /// <summary>
        /// Writes the raw pair ESCAPE, FRAME without framing. A receiver that decodes like
        /// ReceiveWorkerAsync treats the pair as a coding error and drops any partial frame until
        /// the next FRAME.
        /// </summary>
        public async Task ResetAsync(CancellationToken cancellationToken)
        {
            await deviceWriterMutex.WaitAsync(cancellationToken);
            try
            {
                deviceWriter.WriteByte(ESCAPE);
                deviceWriter.WriteByte(FRAME);
                await deviceWriter.StoreAsync().AsTask(cancellationToken);
            }
            finally
            {
                deviceWriterMutex.Release();
            }
        }

        private async Task SendToAsync(IEnumerable<byte> buffer, CancellationToken cancellationToken)
        {
            // The buffer is materialized only when verbose logging is on, so the logged bytes are
            // the encoded ones and a lazy sequence isn't enumerated twice.
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                buffer = buffer.ToArray();
                Log.Verbose("Sending {Data}", buffer);
            }

            await deviceWriterMutex.WaitAsync(cancellationToken);
            try
            {
                foreach (var octet in Encode(buffer))
                    deviceWriter.WriteByte(octet);
                // If this throws or is cancelled, the finally still releases the semaphore, so
                // later sends don't block forever.
                await deviceWriter.StoreAsync().AsTask(cancellationToken);
            }
            finally
            {
                deviceWriterMutex.Release();
            }
        }

        private Task SendGetDataAsync(DataId id, CancellationToken cancellationToken = default)
            => SendToAsync(GetDataEncoder(id), cancellationToken);
        public Task SendSetDataAsync(DataId id, byte datum, CancellationToken cancellationToken = default)
            => SendToAsync(SetDataByteEncoder(id, datum), cancellationToken);
        /// <summary>
        /// The bulk payload follows the three-byte header directly with no length field; the
        /// closing FRAME marks its end.
        /// </summary>
        private Task SendSetDataAsync(DataId id, IEnumerable<byte> data, CancellationToken cancellationToken = default)
            => SendToAsync(SetDataBulkEncoder(id).Concat(data), cancellationToken);

        public Task SendGetDefaultsAsync(CancellationToken cancellationToken = default)
            => SendGetDataAsync(DataId.DefaultsV1, cancellationToken);
        public Task SendGetNetworkingAsync(CancellationToken cancellationToken = default)
            => SendGetDataAsync(DataId.Networking, cancellationToken);
        public Task SendGetVersionAsync(CancellationToken cancellationToken = default)
            => SendGetDataAsync(DataId.Version, cancellationToken);

        public Task SendSetCaptionTestEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.CaptionTest, enabled ? (byte)1 : (byte)0, cancellationToken);
        /// <summary>
        /// startingIndex offsets the DataId, so index 63 addresses 0x100 + 63 = 0x13F, the
        /// Foreground2Color id.
        /// </summary>
        public Task SendSetDefaultsAsync(int startingIndex, IEnumerable<byte> data, CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.DefaultsV1 + startingIndex, data, cancellationToken);
        public Task SendSetNetworkingAsync(int startingIndex, IEnumerable<byte> data, CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Networking + startingIndex, data, cancellationToken);

        /// <summary>
        /// Commands reuse the Version id, with one ASCII letter as the payload byte.
        /// </summary>
        public Task SendEnterDfuModeAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x44 /* D */, cancellationToken);
        public Task SendFpgaResetAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x50 /* P */, cancellationToken);

        public Task SendLoadFactoryDefaultsAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x52 /* R */, cancellationToken);
        public Task SendLoadUserDefaultsAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x4C /* L */, cancellationToken);
        public Task SendSaveUserDefaultsAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x4B /* K */, cancellationToken);

        public Task SendAcquireNetworkAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x4D /* M */, cancellationToken);
        public Task SendApplyNetworkAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x4E /* N */, cancellationToken);
        public Task SendResetNetworkAsync(CancellationToken cancellationToken = default)
            => SendSetDataAsync(DataId.Version, 0x4F /* O */, cancellationToken);

        /// <summary>
        /// Builds a new contextual logger on each access, tagged with this class and the port name.
        /// </summary>
        private ILogger Log => Serilog.Log
            .ForContext<RunningDevicePort>()
            .ForContext("PortName", device.PortName);

        /// <summary>
        /// Yields the buffered bytes, then loads up to 16 more and loads again if a load returns
        /// none. It ends only through cancellation or an exception from LoadAsync.
        /// </summary>
        internal static async IAsyncEnumerable<byte> ReadStreamAsync(DataReader reader, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            for (; ; )
            {
                while (reader.UnconsumedBufferLength > 0)
                    yield return reader.ReadByte();

                while (reader.UnconsumedBufferLength == 0)
                    await reader.LoadAsync(16).AsTask(cancellationToken);
            }
        }

        /// <summary>
        /// Wraps data in FRAME bytes and escapes reserved bytes, so [01, 7E, 02] becomes 7E 01 7D
        /// 5E 02 7E.
        /// </summary>
        private IEnumerable<byte> Encode(IEnumerable<byte> data)
        {
            yield return FRAME;

            foreach (byte datum in data)
                if (escapables.Contains(datum))
                {
                    yield return ESCAPE;
                    yield return (byte)(datum ^ ESCAPE_MASK);
                }
                else
                    yield return datum;

            yield return FRAME;
        }

        /// <summary>
        /// Get header: the type byte, then the id low byte first, so Networking (0x200) encodes as
        /// 00 00 02.
        /// </summary>
        internal static IEnumerable<byte> GetDataEncoder(DataId id)
        {
            yield return (byte)PacketType.Get;
            yield return (byte)((ushort)id & 0xFF);
            yield return (byte)((ushort)id >> 8);
        }
        /// <summary>
        /// Set header plus one payload byte; SendFpgaResetAsync produces 01 00 FF 50.
        /// </summary>
        internal static IEnumerable<byte> SetDataByteEncoder(DataId id, byte datum)
        {
            yield return (byte)PacketType.Set;
            yield return (byte)((ushort)id & 0xFF);
            yield return (byte)((ushort)id >> 8);
            yield return datum;
        }
        internal static IEnumerable<byte> SetDataBulkEncoder(DataId id)
        {
            yield return (byte)PacketType.Set;
            yield return (byte)((ushort)id & 0xFF);
            yield return (byte)((ushort)id >> 8);
        }

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ReceiveWorkerTask?.Dispose();
                    deviceReader?.Dispose();
                    deviceWriter?.Dispose();
                    device?.Dispose();
                    deviceWriterMutex?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
