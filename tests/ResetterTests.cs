/*
 * Checks which resetter DeviceResetter.GetDeviceResetter returns for ids at both ends of each
 * range, and that none comes back just outside them; any returned resetter lists the given baud
 * rate first.
 */
using System;
using Xunit;
using ZenraTo.DeviceResetters;

namespace BridaVan.Tests
{
    public class ResetterTests
    {
        [Theory]
        [InlineData((ushort)0x1100, typeof(Cyreza11xxResetter))]
        [InlineData((ushort)0x1150, typeof(Cyreza11xxBluetoothResetter))]
        [InlineData((ushort)0x1151, typeof(Cyreza11xxBluetoothResetter))]
        [InlineData((ushort)0x11FF, typeof(Cyreza11xxResetter))]
        [InlineData((ushort)0x1200, typeof(EcuSimResetter))]
        [InlineData((ushort)0x13FF, typeof(EcuSimResetter))]
        [InlineData((ushort)0x1000, null)]
        [InlineData((ushort)0x1400, null)]
        public void DeviceIdChoosesTheResetter(ushort deviceId, Type expected)
        {
            var resetter = DeviceResetter.GetDeviceResetter(deviceId, 57600);

            // resetter?.GetType() is null when no resetter is returned, matching the null cases.
            Assert.Equal(expected, resetter?.GetType());
            if (resetter != null)
            {
                Assert.Equal(57600, resetter.BaudRates[0]);
            }
        }
    }
}
