namespace BridaVan
{
    /// <summary>
    /// The kind of link a listed device is reached over.
    /// </summary>
    public enum DeviceImage
    {
        /// <summary>A serial port entered by hand.</summary>
        IC,
        /// <summary>A Bluetooth serial port.</summary>
        Bluetooth,
        /// <summary>An FTDI USB serial port.</summary>
        Usb,
        /// <summary>A Bluetooth LE UART.</summary>
        BluetoothLE
    }
}
