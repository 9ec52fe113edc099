using System.IO;
using ZenraTo;

namespace Cyreza.FirmwareUpdate
{
    /// <summary>
    /// One device as the updater reaches it: the stream to its bootloader and the resetter that
    /// brings the device into the bootloader over that stream.
    /// </summary>
    public class Device
    {
        /// <summary>Gets the stream to the device. Closing it releases the connection.</summary>
        public Stream Stream { get; private set; }

        /// <summary>Gets the resetter for the device, or null when the device ID has none.</summary>
        public IDeviceResetter Resetter { get; private set; }

        public Device(Stream stream, IDeviceResetter resetter)
        {
            Stream = stream;
            Resetter = resetter;
        }
    }
}
