/*
 * Exception raised when the bootloader answers an S-record line with anything other than "ok"; it
 * offers the usual message, inner-exception and serialization constructors.
 */
#nullable disable

using System;
using System.Runtime.Serialization;

namespace LANRAVEL.Core
{
    [Serializable]
    public sealed class BootloaderCommunicationException : Exception
    {
        public BootloaderCommunicationException()
        {
        }

        public BootloaderCommunicationException(string message) : base(message)
        {
        }

        public BootloaderCommunicationException(string message, Exception inner) : base(message, inner)
        {
        }

        private BootloaderCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
