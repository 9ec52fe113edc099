using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BridaVan;

/// <summary>
/// A stream over a Bluetooth LE UART (the Nordic UART service): writes go to the device's RX
/// characteristic, and notifications of its TX characteristic fill the read buffer. Call Connect
/// before using it. Like a serial port's stream, a read that gets nothing within ReadTimeout throws
/// TimeoutException.
/// </summary>
public class BleUartStream : Stream
{
    public static readonly Guid UartServiceUuid = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
    private static readonly Guid RxCharacteristicUuid = new Guid("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
    private static readonly Guid TxCharacteristicUuid = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");
    // The payload of one write at the default ATT MTU of 23 bytes.
    private const int MaxWriteLength = 20;

    private readonly string _serviceId;
    private readonly Queue<byte> _received = new Queue<byte>();
    private GattDeviceService _service;
    private GattCharacteristic _rx;
    private GattCharacteristic _tx;
    private bool _disposed;

    /// <param name="serviceId">The device id of the UART service, as DeviceQuery finds it.</param>
    public BleUartStream(string serviceId)
    {
        _serviceId = serviceId;
    }

    public override bool CanRead { get { return _tx != null && !_disposed; } }
    public override bool CanWrite { get { return _rx != null && !_disposed; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanTimeout { get { return true; } }
    public override int ReadTimeout { get; set; } = 1000;
    public override int WriteTimeout { get; set; } = 2000;

    /// <summary>
    /// Opens the UART service and subscribes to the device's notifications. Throws IOException
    /// when the device, its service or a characteristic cannot be reached.
    /// </summary>
    public async Task Connect()
    {
        _service = await GattDeviceService.FromIdAsync(_serviceId);
        if (_service == null)
        {
            throw new IOException("Bluetooth LE device is not reachable.");
        }

        _rx = await GetCharacteristicAsync(RxCharacteristicUuid);
        _tx = await GetCharacteristicAsync(TxCharacteristicUuid);
        _tx.ValueChanged += Tx_ValueChanged;
        GattCommunicationStatus status = await _tx.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify);
        if (status != GattCommunicationStatus.Success)
        {
            throw new IOException("Unable to subscribe to the Bluetooth LE UART: " + status);
        }
    }

    private async Task<GattCharacteristic> GetCharacteristicAsync(Guid uuid)
    {
        GattCharacteristicsResult result = await _service.GetCharacteristicsForUuidAsync(uuid);
        if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
        {
            throw new IOException($"Bluetooth LE UART characteristic {uuid} not found: {result.Status}");
        }
        return result.Characteristics[0];
    }

    private void Tx_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        byte[] data = args.CharacteristicValue.ToArray();
        lock (_received)
        {
            foreach (byte b in data)
            {
                _received.Enqueue(b);
            }
            Monitor.PulseAll(_received);
        }
    }

    /// <summary>
    /// Returns what has arrived, up to count bytes, waiting up to ReadTimeout for the first byte.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!CanRead)
        {
            throw new InvalidOperationException("The Bluetooth LE UART is not connected.");
        }

        lock (_received)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
            while (_received.Count == 0)
            {
                int wait = ReadTimeout == Timeout.Infinite
                    ? Timeout.Infinite
                    : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                if ((wait == 0 || !Monitor.Wait(_received, wait)) && _received.Count == 0)
                {
                    throw new TimeoutException("The Bluetooth LE UART read timed out.");
                }
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(BleUartStream));
                }
            }

            int read = 0;
            while (read < count && _received.Count > 0)
            {
                buffer[offset + read++] = _received.Dequeue();
            }
            return read;
        }
    }

    /// <summary>
    /// Sends the bytes in writes of at most 20 bytes, each within WriteTimeout.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!CanWrite)
        {
            throw new InvalidOperationException("The Bluetooth LE UART is not connected.");
        }

        GattWriteOption option = _rx.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)
            ? GattWriteOption.WriteWithoutResponse
            : GattWriteOption.WriteWithResponse;
        for (int sent = 0; sent < count; sent += MaxWriteLength)
        {
            int length = Math.Min(MaxWriteLength, count - sent);
            Task<GattCommunicationStatus> write = _rx.WriteValueAsync(buffer.AsBuffer(offset + sent, length), option).AsTask();
            if (!write.Wait(WriteTimeout))
            {
                throw new TimeoutException("The Bluetooth LE UART write timed out.");
            }
            if (write.Result != GattCommunicationStatus.Success)
            {
                throw new IOException("Bluetooth LE UART write failed: " + write.Result);
            }
        }
    }

    public override void Flush()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            if (_tx != null)
            {
                _tx.ValueChanged -= Tx_ValueChanged;
            }
            _service?.Dispose();
            lock (_received)
            {
                Monitor.PulseAll(_received);
            }
        }
        base.Dispose(disposing);
    }

    public override long Length { get { throw new NotSupportedException(); } }

    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }
}
