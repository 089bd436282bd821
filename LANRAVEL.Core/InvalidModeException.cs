/*
 * Thrown when a device operation is asked for in a mode that cannot run it. It records the actual
 * mode and, where given, the required one; ExpectedMode is null when only the actual mode is
 * supplied.
 */
using System;

namespace LANRAVEL.Core
{
    public sealed class InvalidModeException : InvalidOperationException
    {
        private readonly DeviceMode? expectedMode;

        private InvalidModeException() { }

        public InvalidModeException(DeviceMode actualMode)
            : base($"Device cannot execute this operation in {actualMode}")
        {
            ActualMode = actualMode;
            expectedMode = null;
        }

        /// <summary>
        /// The message names both modes, so callers can show why the operation was refused.
        /// </summary>
        public InvalidModeException(DeviceMode actualMode, DeviceMode expectedMode)
            : base($"Device cannot execute this operation in {actualMode} (must be {expectedMode}")
        {
            ActualMode = actualMode;
            this.expectedMode = expectedMode;
        }

        /// <summary>
        /// A supplied message replaces the generated text, but both modes are still stored.
        /// </summary>
        public InvalidModeException(DeviceMode actualMode, DeviceMode expectedMode, string message)
            : base(message)
        {
            ActualMode = actualMode;
            this.expectedMode = expectedMode;
        }

        public InvalidModeException(DeviceMode actualMode, DeviceMode expectedMode, string message, Exception innerException)
            : base(message, innerException)
        {
            ActualMode = actualMode;
            this.expectedMode = expectedMode;
        }

        public DeviceMode ActualMode { get; }
        public DeviceMode? ExpectedMode => expectedMode;
    }
}
