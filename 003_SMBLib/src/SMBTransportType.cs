namespace SMBLib
{
    /// <summary>
    /// How SMB is carried. The names are stored in the settings' XML; the values are SMBLibrary's.
    /// </summary>
    public enum SMBTransportType
    {
        NetBIOS_over_TCP = 0,
        DirectTCPTransport = 1,
    }
}
