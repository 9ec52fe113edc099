using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using ZenraTo;

namespace BridaVan.Tests
{
    /// <summary>One end of an in-process duplex pipe: what one end writes, the other reads.</summary>
    public sealed class PipeEnd : Stream
    {
        private readonly BlockingCollection<byte> _in;
        private readonly BlockingCollection<byte> _out;

        private PipeEnd(BlockingCollection<byte> input, BlockingCollection<byte> output)
        {
            _in = input;
            _out = output;
        }

        /// <summary>Rewrites each frame written at this end (null drops it). The stand-in writes one frame per Write.</summary>
        public Func<byte[], byte[]> Tamper { get; set; }

        public static void Create(out PipeEnd a, out PipeEnd b)
        {
            var ab = new BlockingCollection<byte>();
            var ba = new BlockingCollection<byte>();
            a = new PipeEnd(ba, ab);
            b = new PipeEnd(ab, ba);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte value;
            if (!_in.TryTake(out value, Timeout.Infinite))
            {
                return 0;
            }

            int read = 0;
            do
            {
                buffer[offset + read++] = value;
            }
            while (read < count && _in.TryTake(out value));
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Tamper != null)
            {
                byte[] packet = Tamper(new PacketStream(new MemoryStream(buffer, offset, count)).GetPacket());
                var frame = new MemoryStream();
                if (packet != null)
                {
                    new PacketStream(frame).SendPacket(packet);
                }
                buffer = frame.ToArray();
                offset = 0;
                count = buffer.Length;
            }

            for (int i = 0; i < count; i++)
            {
                _out.Add(buffer[offset + i]);
            }
        }

        protected override void Dispose(bool disposing)
        {
            _in.CompleteAdding();
            _out.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    /// <summary>The device stand-in served in-process over a pipe, and the ZenraTo at the other end.</summary>
    public sealed class StandInRig : IDisposable
    {
        public readonly BootloaderDevice Device = new BootloaderDevice();
        public readonly ZenraTo.ZenraTo Zenra = new ZenraTo.ZenraTo();
        public readonly PipeEnd Host;
        /// <summary>The commands the device answered, in order.</summary>
        public readonly List<Command> Answered = new List<Command>();
        /// <summary>Rewrites the device's answers (null drops one) when set.</summary>
        public Func<byte[], byte[]> Fault;

        private readonly PipeEnd _deviceEnd;

        public StandInRig()
        {
            // A connect answer slower than the default 30 ms (a busy test run) must not count as none.
            Zenra.ConnectTimeout = 500;
            PipeEnd.Create(out Host, out _deviceEnd);
            _deviceEnd.Tamper = packet =>
            {
                lock (Answered)
                {
                    Answered.Add((Command)(packet[0] & 0x3F));
                }
                return Fault == null ? packet : Fault(packet);
            };
            new Thread(() => Device.Serve(_deviceEnd)) { IsBackground = true }.Start();
        }

        /// <summary>Sends a packet to the host as one more device answer (Fault sees it too).</summary>
        public void Answer(byte[] packet)
        {
            new PacketStream(_deviceEnd).SendPacket(packet);
        }

        /// <summary>Connects, and waits until the connect's progress events have come (they come from the thread pool).</summary>
        public void Connect()
        {
            var complete = new ManualResetEvent(false);
            EventHandler<OperationProgressUpdateEventArgs> handler = (sender, e) => { if (e.ProgressPercent == 100) complete.Set(); };
            Zenra.ProgressUpdate += handler;
            Run(() => Zenra.Connect(Host, null));
            complete.WaitOne(5000);
            Zenra.ProgressUpdate -= handler;
        }

        /// <summary>Runs a blocking call and rethrows what it threw; a call that hangs fails the test.</summary>
        public static void Run(Action action)
        {
            Task task = Task.Run(action);
            if (Task.WaitAny(new[] { task }, TimeSpan.FromSeconds(20)) < 0)
            {
                throw new TimeoutException("The call did not return.");
            }
            task.GetAwaiter().GetResult();
        }

        /// <summary>Runs a blocking call and returns the event args of type T of the OperationSuccess it raises.</summary>
        public T RunForSuccess<T>(Action action) where T : DeviceOperationEventArgs
        {
            T success = null;
            var raised = new ManualResetEvent(false);
            EventHandler<DeviceOperationEventArgs> handler = (sender, e) => { if (e is T) { success = (T)e; raised.Set(); } };
            Zenra.OperationSuccess += handler;
            Run(action);
            raised.WaitOne(5000);
            Zenra.OperationSuccess -= handler;
            return success;
        }

        public void Dispose()
        {
            Zenra.Dispose();
            Device.Stop();
        }
    }
}
