/*
 * Holds a fixed 71-byte block of device values together with a separate buffer of values set
 * locally. Receive stores incoming bytes through the base SetFromReceive, passes the changed
 * indices to the receive handler, and marks the block valid once a full block starting at index 0
 * has arrived. Each Set overload calls ThrowIfInvalid first, writes into changes, and then hands
 * the ranges found by FindChanges, along with the whole changes buffer, to the set handler.
 */
using System;
using System.Collections.Generic;

namespace LANRAVEL.Core
{
    internal sealed class Defaults : ShadowArray
    {
        public const int LENGTH = 71;

        public delegate void ReceiveChangeHandler(IEnumerable<int> indices);
        public delegate void SetChangeHandler(IEnumerable<Range> indices, byte[] data);

        /// <summary>
        /// Same length as the block; entries hold the latest locally set values at their indices
        /// and are not cleared by any code here.
        /// </summary>
        private readonly byte[] changes;
        private readonly ReceiveChangeHandler receiveChangeHandler;
        private readonly SetChangeHandler setChangeHandler;

        public Defaults(ReceiveChangeHandler fromReceive, SetChangeHandler fromSet)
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
            var diffs = SetFromReceive(startIndex, data);
            receiveChangeHandler.Invoke(MaskBitsSet(diffs));
            // A partial receive updates data but leaves IsValid as it was; only one starting at 0
            // and covering at least 71 bytes sets it.
            if (startIndex == 0 && data.Length >= Length)
                IsValid = true;
        }

        public void Set(int startIndex, params byte[] data)
            => Set(startIndex, data.AsSpan());

        public void Set(int startIndex, ReadOnlySpan<byte> data)
        {
            ThrowIfInvalid();
            // Copying throws if startIndex plus the data length runs past the 71-byte buffer.
            data.CopyTo(changes.AsSpan(startIndex));
            setChangeHandler.Invoke(MaskRangesSet(FindChanges(startIndex, data)), changes);
        }

        public void Set(int index, byte datum)
        {
            ThrowIfInvalid();
            changes[index] = datum;
            setChangeHandler.Invoke(MaskRangesSet(FindChanges(index, datum)), changes);
        }
    }
}
