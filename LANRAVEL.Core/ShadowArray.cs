/*
 * Base for byte arrays that shadow device memory. It tracks changed bytes with ulong masks, where
 * bit i stands for byte i, so only indices below 64 can be tracked. SetFromReceive writes incoming
 * data; until IsValid is set it reports every written byte as changed, and afterwards only bytes
 * whose value differed. MaskBitsSet and MaskRangesSet turn a mask into indices or half-open ranges
 * for change handlers.
 */
namespace LANRAVEL.Core
{
    using System;
    using System.Collections.Generic;

    internal abstract class ShadowArray
    {
        protected readonly byte[] array;

        public ShadowArray(int length) => array = new byte[length];

        public bool IsValid { get; set; } = false;
        public int Length => array.Length;
        public byte this[int i]
        {
            get
            {
                ThrowIfInvalid();

                return array[i];
            }
        }
        public ArraySegment<byte> this[Range range]
        {
            get
            {
                ThrowIfInvalid();

                // The segment shares the backing array, so later writes show through it.
                var (offset, length) = range.GetOffsetAndLength(Length);
                return new ArraySegment<byte>(array, offset, length);
            }
        }

        protected ulong SetAll(int offset, ReadOnlySpan<byte> data, bool requireIsValid)
        {
            ThrowIfInvalid(requireIsValid);

            data.CopyTo(array.AsSpan(offset));

            // Mask for bytes offset through offset+length-1: offset 2 and length 3 give 0b11111
            // without 0b11, which is 0b11100. An end at 64 uses all ones, because a shift by 64
            // would act as a shift by 0.
            var span = offset + data.Length >= 64 ? -1L : (1L << (offset + data.Length)) - 1;
            var subtract = (1UL << offset) - 1;
            return (ulong)span & ~subtract;
        }

        protected ulong SetChanged(int offset, ReadOnlySpan<byte> data, bool requireIsValid)
        {
            ThrowIfInvalid(requireIsValid);

            // Changes are found before the copy, since afterwards the shadow already equals data.
            var changes = FindChanges(offset, data);
            data.CopyTo(array.AsSpan(offset));
            return changes;
        }

        protected ulong SetFromReceive(int offset, ReadOnlySpan<byte> data)
            => IsValid ? SetChanged(offset, data, requireIsValid: false) : SetAll(offset, data, requireIsValid: false);

        protected ulong FindChanges(int offset, ReadOnlySpan<byte> data)
        {
            ulong differences = 0;
            for (int i = 0; i < data.Length; ++i)
            {
                if (array[i + offset] != data[i])
                    differences |= 1UL << (i + offset);
            }
            return differences;
        }

        protected ulong FindChanges(int offset, byte datum)
            => (array[offset] != datum) ? 1UL << offset : 0;

        protected static IEnumerable<int> MaskBitsSet(ulong mask)
        {
            for (var i = 0; i < 64; ++i)
                if ((mask & (1UL << i)) != 0)
                    yield return i;
        }

        /// <summary>
        /// Runs of set bits become half-open ranges, so mask 0b1101 yields 0..1 and 2..4.
        /// </summary>
        protected static IEnumerable<Range> MaskRangesSet(ulong mask)
        {
            var rangeStart = -1;
            var isLastDiff = false;
            for (var i = 0; i < 64; ++i)
            {
                var isDiff = (mask & (1UL << i)) != 0;
                if (isDiff && !isLastDiff)
                {
                    rangeStart = i;
                }
                else if (isLastDiff && !isDiff)
                {
                    yield return rangeStart..i;
                }
                isLastDiff = isDiff;
            }
            // A run still open at bit 63 closes here as ..64.
            if (isLastDiff)
            {
                yield return rangeStart..64;
            }
        }

        protected void ThrowIfInvalid(bool requireIsValid = true)
        {
            if (requireIsValid)
                _ = IsValid;
        }
    }
}
