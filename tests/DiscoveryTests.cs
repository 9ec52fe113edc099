using System.Configuration;
using System.IO;
using System.Net;
using Cyreza.FirmwareUpdate;
using DeviceStandIn;
using ZenraTo;
using Xunit;

namespace BridaVan.Tests
{
    /// <summary>Tests that use the device TCP port of the config file run one at a time.</summary>
    [CollectionDefinition(Collection)]
    public class DeviceTcpPort
    {
        /// <summary>
        /// xUnit runs the tests of one collection one after another, so every class marked with
        /// this name shares the port without two listeners clashing.
        /// </summary>
        public const string Collection = "Device TCP port";

        public static int Port { get { return int.Parse(ConfigurationManager.AppSettings[DeviceDiscoverer.TcpPortSetting]); } }
    }

    [Collection(DeviceTcpPort.Collection)]
    public class DiscoveryTests
    {
        [Theory]
        [InlineData((ushort)0x1152, DeviceCommunicationMethod.Tcp)]     // IxtaVel MX WiFi
        [InlineData((ushort)0x1100, DeviceCommunicationMethod.Serial)]  // IxtaVel
        public void CommunicationMethod_TcpForWiFiModels(ushort deviceId, DeviceCommunicationMethod expected)
        {
            Assert.Equal(expected, DeviceDiscoverer.GetCommunicationMethod(deviceId));
        }

        [Fact]
        public void TcpDevice_ConnectsThroughZenraToAndReadsInfo()
        {
            BootloaderDevice standIn = new BootloaderDevice { DeviceId = 0x1152, DeviceName = "WiFi stand-in" };
            // Only one listener can bind the configured port, which is why this class joins the
            // DeviceTcpPort collection.
            using (DeviceServer server = new DeviceServer(standIn, IPAddress.Loopback, DeviceTcpPort.Port))
            using (ZenraTo.ZenraTo bootloader = new ZenraTo.ZenraTo())
            {
                server.Start();
                Device device = new DeviceDiscoverer().GetTcpDevice(0x1152);

                bootloader.Connect(device.Stream, device.Resetter);
                DeviceInfo info = bootloader.GetDeviceInfo();
                bootloader.Disconnect();
                device.Stream.Close();

                Assert.Equal(0x1152, info.ID.Value);
                Assert.Equal("WiFi stand-in", info.DeviceName.Value);
            }
        }

        [Fact]
        public void SerialPortThatCannotOpen_IOExceptionReachesCaller()
        {
            // The updater catches the port's own IOException and moves on to the next device ID.
            DeviceDiscoverer discoverer = new DeviceDiscoverer();

            Assert.ThrowsAny<IOException>(() => discoverer.GetDevice("/dev/bridavan-no-such-port", 115200, 0x1100));
            // A failed open leaves the discoverer holding no serial port.
            Assert.Null(discoverer.SerialPort);
        }
    }
}
