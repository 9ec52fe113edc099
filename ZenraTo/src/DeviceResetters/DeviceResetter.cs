namespace ZenraTo.DeviceResetters
{
    /// <summary>
    /// A base class that performs device resets and implements the <c>IDeviceResetter</c> interface.
    /// </summary>
    public abstract class DeviceResetter : IDeviceResetter
    {
        /// <summary>
        /// Gets whether this resetter resets the device through hardware.
        /// </summary>
        public bool IsHardwareResetter
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the supported baud rates for this resetter.  Baud rates must be in descending order (in case device
        /// was left at a higher baud rate).
        /// </summary>
        public abstract System.Collections.Generic.List<int> BaudRates { get; protected set; }

        /// <summary>
        /// Gets or sets the command used to reset the device.
        /// </summary>
        protected abstract byte[] ResetCommand { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds the device needs to think it was reset.
        /// </summary>
        protected abstract int ResetDurationMs { get; set; }

        /// <summary>
        /// Gets or sets the command used to clear any pre-existing or in-progress messages on the device.
        /// </summary>
        protected abstract byte[] ClearCommand { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds the device needs after a clear command is sent.
        /// </summary>
        protected abstract int ClearDelayMs { get; set; }

        /// <summary>
        /// Sends the reset command to a device.
        /// </summary>
        /// <param name="comm"><see cref="Comm"/> object used to send the reset command.</param>
        public virtual void ResetDevice(Comm comm)
        {
            // Every check runs before any byte is written, so a failed precondition leaves the
            // device untouched.
            if (comm == null)
                throw new System.ArgumentNullException("comm");
            if (!comm.IsOpen)
                throw new System.InvalidOperationException("Port must be open before calling ResetDevice.");
            if (ResetCommand == null || ResetCommand.Length == 0)
                throw new System.InvalidOperationException("ResetCommand is not set.");

            // The wait after each write covers the time to shift the bytes out at 10 bits per byte
            // (start, 8 data, stop); for example 4 bytes at 9600 baud is ceil(40 / 9600 * 1000) =
            // 5 ms.
            int waitMs;
            System.DateTime startedWrite;
            // A null ClearCommand skips the clear step entirely; an empty one is still written and
            // waits only ClearDelayMs.
            if (ClearCommand != null)
            {
                startedWrite = System.DateTime.Now;
                comm.WritePort(ClearCommand, 0, ClearCommand.Length);
                waitMs = (int)System.Math.Ceiling((ClearCommand.Length * 10.0) / comm.BaudRate * 1000.0);
                // Time already spent inside WritePort is subtracted so a blocking write does not
                // double the wait; it is clamped at zero because a slow write can exceed the
                // computed transmit time.
                waitMs -= (int)(System.DateTime.Now - startedWrite).TotalMilliseconds;
                if (waitMs < 0)
                    waitMs = 0;
                System.Threading.Thread.Sleep(waitMs + ClearDelayMs);
            }

            // The reset is sent only after the clear has had time to go out and settle, so the
            // device sees the reset as a fresh command.
            startedWrite = System.DateTime.Now;
            comm.WritePort(ResetCommand, 0, ResetCommand.Length);
            waitMs = (int)System.Math.Ceiling((ResetCommand.Length * 10.0) / comm.BaudRate * 1000.0);
            waitMs -= (int)(System.DateTime.Now - startedWrite).TotalMilliseconds;
            if (waitMs < 0)
                waitMs = 0;
            // ResetDurationMs is added on top of the transmit time, so the call returns only once
            // the device should be ready again.
            System.Threading.Thread.Sleep(waitMs + ResetDurationMs);
        }
        /// <summary>
        /// Gets the appropriate resetter object for a device.
        /// </summary>
        /// <param name="deviceID">Target device's device ID.</param>
        /// <returns><c>DeviceResetter</c> object.</returns>
        public static IDeviceResetter GetDeviceResetter(ushort deviceID)
        {
            // A baud rate of 0 is passed through to the resetter, which picks its own rates.
            return GetDeviceResetter(deviceID, 0);
        }
        /// <summary>
        /// Gets the appropriate resetter object for a device.
        /// </summary>
        /// <param name="deviceID">Target device's device ID.</param>
        /// <param name="baudRate">Baud rate to use for reset (will be first returned by device resetter).</param>
        /// <returns><c>DeviceResetter</c> object.</returns>
        public static IDeviceResetter GetDeviceResetter(ushort deviceID, int baudRate)
        {
            // Ranges are inclusive; any ID outside 0x1100-0x13FF yields null, so callers must
            // handle a missing resetter.
            if (deviceID >= DeviceID.IxtaVelFamilyMin && deviceID <= DeviceID.IxtaVelFamilyMax)
            {
                switch (deviceID)
                {
                    // These two IDs within the 0x11xx range need the Bluetooth variant; every
                    // other 0x11xx ID uses the wired resetter.
                    case DeviceID.IxtaVel_MX_BT:
                    case DeviceID.IxtaVel_MX_BT1:
                        return new Cyreza11xxBluetoothResetter(baudRate);
                    default:
                        return new Cyreza11xxResetter(baudRate);
                }
            }
            else if (deviceID >= DeviceID.EcuSimFamilyMin && deviceID <= DeviceID.EcuSimFamilyMax)
            {
                return new EcuSimResetter(baudRate);
            }

            return null;
        }
    }
}
