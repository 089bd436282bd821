namespace LANRAVEL.Core
{
    /// <summary>
    /// Explicit values, 0 to 6. EncoderPort shares 0 to 5, but its 6 is None.
    /// </summary>
    public enum DataRecoveryPort : byte {
        USB1       = 0, // GCUsbZero,
        USB2       = 1, // GCUsbOne,
        Serial1    = 2, // GCSerialOne,
        Serial2    = 3, // GCSerialTwo,
        Ethernet1  = 4, // GCEthrntOne,
        Ethernet2  = 5, // GCEthrntTwo,
        BothEthrnt = 6, // GCEthrntBoth,
    }
}
