using System;
using NLog;
using ZenraTo.Firmware;

namespace ZenraTo.Operations
{
    /// <summary>
    /// Uploads one firmware image: StartUpload with the image size and encryption mode, then the
    /// image in numbered SendChunk commands. The device's StartUpload answer gives the largest
    /// chunk it takes.
    /// </summary>
    public class UploadFirmware : Operation
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private int _chunkSize;
        private int _chunkNumber;

        /// <summary>
        /// Gets or sets the image to upload.
        /// </summary>
        public FirmwareStream FirmwareStream { get; set; }

        /// <summary>
        /// Gets or sets the payload size of each chunk. A size of 0 or less, or one larger than the
        /// device takes, uses the device's maximum.
        /// </summary>
        public int ChunkSize { get; set; }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="comm">The interface to the device.</param>
        /// <param name="firmwareStream">The image to upload.</param>
        /// <param name="chunkSize">The payload size of each chunk; -1 for the device's maximum.</param>
        public UploadFirmware(Comm comm, FirmwareStream firmwareStream, int chunkSize)
            : base(comm)
        {
            FirmwareStream = firmwareStream;
            ChunkSize = chunkSize;
        }

        protected override void StartOperation()
        {
            if (!Comm.IsOpen)
            {
                throw new InvalidOperationException("Device is not connected.");
            }

            if (FirmwareStream == null)
            {
                throw new InvalidOperationException("FirmwareStream is null.");
            }

            FirmwareStream.Position = 0;
            _chunkNumber = 0;
            BeginSendCommand(new StartUploadCommand((int)FirmwareStream.Length, FirmwareStream.EncryptionMode), CommandProcessingTime.StartUpload);
        }

        protected override bool HandleResponse(DeviceResponse response)
        {
            if (base.HandleResponse(response))
            {
                return true;
            }

            Command command = response.Command;
            if ((command != Command.StartUpload) && (command != Command.SendChunk))
            {
                OperationFinishedUnexpectedResponseError(command);
                return true;
            }

            // The device's error code (Sequence, Verification, a device check...) steers what the
            // caller does next.
            if (response.IsNack)
            {
                OperationFinished(OperationErrorType.Operation, response.GetErrorCode());
                return true;
            }

            if (command == Command.StartUpload)
            {
                int maxChunkSize = response.GetMaxChunkSize();
                _chunkSize = ((ChunkSize <= 0) || (ChunkSize > maxChunkSize)) ? maxChunkSize : ChunkSize;
                _logger.Trace("Uploading {0} bytes in chunks of {1} bytes.", FirmwareStream.Length, _chunkSize);
            }
            else
            {
                // The device may echo the number of the chunk it took; any other number means the
                // two sides disagree on where the upload is.
                ushort? chunkNumber = response.GetChunkNumber();
                if (chunkNumber.HasValue && (chunkNumber.Value != (ushort)_chunkNumber))
                {
                    OperationFinished(OperationErrorType.Operation, ErrorCode.Sequence, "Device acknowledged chunk " + chunkNumber.Value + " for chunk " + _chunkNumber + ".");
                    return true;
                }

                _chunkNumber++;
                OperationProgressUpdate((int)FirmwareStream.Position, 0, (int)FirmwareStream.Length);
            }

            if (FirmwareStream.Position >= FirmwareStream.Length)
            {
                OperationSuccess();
            }
            else
            {
                byte[] chunk = FirmwareStream.ReadBytes(_chunkSize);
                if (chunk.Length == 0)
                {
                    OperationFinished(OperationErrorType.Operation, "Firmware image ends before its length.");
                    return true;
                }

                SendCommand(new SendChunkCommand(_chunkNumber, chunk), CommandProcessingTime.SendChunk);
            }

            return true;
        }
    }
}
