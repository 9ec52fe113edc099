// Stand-in for a bootloader device (not the real device): console host listening on TCP.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Cyreza.EllaNor;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DeviceStandIn
{
    public static class Program
    {
        private const string Usage =
            "Usage: DeviceStandIn.exe [--address 127.0.0.1] [--port 2000] [--device-id 0x1130] [--name NAME]\n" +
            "       [--serial SERIAL] [--bootloader 2.16] [--hw-revision 1.0] [--uninitialized] [--init-date 2020-01-01]\n" +
            "       [--fw-version 1.0.0] [--max-chunk 1024] [--features 0,3]\n" +
            "Stops on Ctrl+C or at the end of standard input.";

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console") { Layout = "${time} ${message}" });
            LogManager.Configuration = config;

            var device = new BootloaderDevice();
            IPAddress address = IPAddress.Loopback;
            int port = 2000;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string option = args[i];
                    if (option == "--uninitialized")
                    {
                        device.IsInitialized = false;
                        continue;
                    }

                    string value = args[++i];
                    switch (option)
                    {
                        case "--address": address = IPAddress.Parse(value); break;
                        case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--device-id":
                            device.DeviceId = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                                ? ushort.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                                : ushort.Parse(value, CultureInfo.InvariantCulture);
                            break;
                        case "--name": device.DeviceName = value; break;
                        case "--serial": device.SerialNumber = value; break;
                        case "--bootloader": device.BootloaderVersion = new Version16(value); break;
                        case "--hw-revision": device.HWRevision = new Version16(value); break;
                        case "--init-date": device.InitDate = DateTime.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--fw-version": device.FirmwareVersion = new Version24(value); break;
                        case "--max-chunk": device.MaxChunkSize = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--features":
                            foreach (int feature in value.Split(',').Select(f => int.Parse(f, CultureInfo.InvariantCulture)))
                            {
                                device.Features[feature] = true;
                            }
                            break;
                        default: throw new FormatException("Unknown option " + option + ".");
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var server = new DeviceServer(device, address, port))
            {
                server.Start();
                _logger.Info("Bootloader device stand-in {0:X4} \"{1}\" (bootloader {2}, {3}) listening on {4}:{5}.",
                    device.DeviceId, device.DeviceName, device.BootloaderVersion,
                    device.IsInitialized ? "initialised" : "not initialised", address, server.Port);

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
                _logger.Info("Stopping.");
            }
            return 0;
        }
    }
}
