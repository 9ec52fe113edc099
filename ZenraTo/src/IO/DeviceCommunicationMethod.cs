namespace Cyreza.FirmwareUpdate
{
    /// <summary>
    /// How the updater reaches a device: a serial (COM) port, or TCP/IP for WiFi devices.
    /// </summary>
    public enum DeviceCommunicationMethod
    {
        Serial,
        Tcp
    }
}
