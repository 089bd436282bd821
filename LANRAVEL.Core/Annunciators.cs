/*
 * Keeps a shadow array of eleven entries, passes indices derived from each receive to a callback,
 * and becomes valid once a single receive covers it.
 */
using System;
using System.Collections.Generic;

namespace LANRAVEL.Core
{
    internal sealed class Annunciators : ShadowArray
    {
        public delegate void ChangeHandler(IEnumerable<int> indices);

        public const int LENGTH = 11;

        private readonly ChangeHandler receiveChangeHandler;

        public Annunciators(ChangeHandler fromReceive) : base(LENGTH)
        {
            receiveChangeHandler = fromReceive;
        }

        public void Receive(int startIndex, ReadOnlySpan<byte> data)
        {
            // The handler runs on every receive, before IsValid is updated.
            receiveChangeHandler(MaskBitsSet(SetFromReceive(startIndex, data)));

            // Partial or offset writes leave IsValid unchanged.
            if (startIndex == 0 && (data.Length >= Length))
            {
                IsValid = true;
            }
        }
    }
}
