using System.Configuration;
using System.IO;
using Cyreza.FirmwareUpdate;
using Xunit;

namespace BridaVan.Tests
{
    /// <summary>Tests that use the device TCP port of the config file run one at a time.</summary>
    [CollectionDefinition(Collection)]
    public class DeviceTcpPort
    {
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
        public void SerialPortThatCannotOpen_IOExceptionReachesCaller()
        {
            // The updater catches the port's own IOException and moves on to the next device ID.
            DeviceDiscoverer discoverer = new DeviceDiscoverer();

            Assert.ThrowsAny<IOException>(() => discoverer.GetDevice("/dev/bridavan-no-such-port", 115200, 0x1100));
            Assert.Null(discoverer.SerialPort);
        }
    }
}
