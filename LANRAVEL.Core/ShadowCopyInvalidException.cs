/*
 * Invalid-operation exception whose default message says the initial copy has not yet come from
 * the device; the private serialization constructor lets the serializable type be rebuilt from
 * SerializationInfo.
 */
namespace LANRAVEL.Core
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public sealed class ShadowCopyInvalidException : InvalidOperationException
    {
        public ShadowCopyInvalidException()
            : base("Initial copy has not been received from the device")
        { }

        public ShadowCopyInvalidException(string message) : base(message) { }

        public ShadowCopyInvalidException(string message, Exception inner) : base(message, inner) { }

        private ShadowCopyInvalidException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
