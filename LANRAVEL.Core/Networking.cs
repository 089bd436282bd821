/*
 * Mirrors a 20-byte networking block on top of ShadowArray. Receive writes device data into the
 * shadow and reports the changed indices to the receive handler; a full read from index 0 marks
 * the copy valid. Set never touches the shadow. Instead it stages bytes in a separate pending
 * buffer and passes the handler the ranges that differ from the shadow, together with that buffer.
 */
namespace LANRAVEL.Core
{
    using System;

    internal sealed class Networking : ShadowArray
    {
        /// <summary>
        /// 20 bytes, well under the 64 positions a change mask can hold.
        /// </summary>
        public const int LENGTH = 10 + 10;

        private readonly byte[] changes;

        private readonly ReceiveChangeHandler receiveChangeHandler;
        private readonly SetChangeHandler setChangeHandler;

        public delegate void ReceiveChangeHandler(System.Collections.Generic.IEnumerable<int> indices);
        public delegate void SetChangeHandler(System.Collections.Generic.IEnumerable<Range> indices, byte[] data);

        public Networking(ReceiveChangeHandler fromReceive, SetChangeHandler fromSet)
            : base(LENGTH)
        {
            changes = new byte[Length];
            receiveChangeHandler = fromReceive;
            setChangeHandler = fromSet;
        }

        public byte this[int i]
        {
            get => base[i];
            set => Set(i, value);
        }

        public void Receive(int startIndex, ReadOnlySpan<byte> data)
        {
            receiveChangeHandler(MaskBitsSet(SetFromReceive(startIndex, data)));

            if (startIndex == 0 && data.Length >= Length)
                IsValid = true;
        }

        public void Set(int startIndex, params byte[] data) => Set(startIndex, (ReadOnlySpan<byte>)data);

        public void Set(int startIndex, ReadOnlySpan<byte> data)
        {
            ThrowIfInvalid();

            data.CopyTo(changes.AsSpan(startIndex));
            // Ranges are half-open, so changing bytes 3 and 4 gives 3..5; the handler slices the
            // pending buffer by them.
            setChangeHandler(MaskRangesSet(FindChanges(startIndex, data)), changes);
        }

        public void Set(int index, byte datum)
        {
            ThrowIfInvalid();

            this.changes[index] = datum;
            setChangeHandler(MaskRangesSet(FindChanges(index, datum)), changes);
        }
    }
}
