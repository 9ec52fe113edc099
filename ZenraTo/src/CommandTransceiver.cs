/*
 * Sends device commands and reads their responses over a PacketStream. Each DeviceCommand is
 * serialized and framed by the stream, and each received packet is turned into a DeviceResponse by
 * the response factory. Stream I/O and access errors are rethrown as StreamException.
 * SendCommandAndReceiveResponse ties the two halves together. It widens the read timeout by the
 * command's processing time, resends on read timeouts and CRC nacks, and skips stray acks for
 * other commands. It then validates the reply and restores the original timeout whether or not it
 * succeeds.
 */
using System;
using ZenraTo.Commands;
using ZenraTo.Responses;
using NLog;

namespace ZenraTo
{
    public class CommandTransceiver
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        private PacketStream stream;

        /// <summary>
        /// Counts resends after the first attempt, so the default of 4 allows up to five sends of
        /// one command.
        /// </summary>
        public int MaxRetries { get; set; }

        private DeviceResponseFactory _responseFactory = new DeviceResponseFactory();

        public CommandTransceiver(PacketStream packetStream)
        {
            MaxRetries = 4;
            stream = packetStream;
        }

        /// <summary>
        /// Sends the specified command to the device and returns the ack/nack.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void SendCommand(DeviceCommand command)
        {
            if (command == null) { throw new ArgumentNullException("command"); }

            logger.Trace("Tx: {0}", command.ToString());
            stream.Stream.Flush();

            // IOException, UnauthorizedAccessException and TimeoutException from the write are
            // wrapped in StreamException with the original as inner exception. Other exceptions,
            // such as the InvalidOperationException PacketStream throws for an unwritable stream,
            // propagate unchanged.
            try { 
                stream.SendPacket(command.ToByteArray());
            }
            catch (System.IO.IOException e)
            {
                logger.Debug("IO Exception", e);
                throw new StreamException("Stream Error", e);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Debug("Unauthorized Access Exception", e);
                throw new StreamException("Stream Error", e);
            }
            catch (TimeoutException e)
            {
                logger.Debug("Send Exception", e);
                throw new StreamException("Stream Error", e);
            }
        }

        /// <summary>
        /// Receives the response from the device.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Port is closed; unable to receive data.</exception>
        /// <exception cref="OperationErrorException">Timed out waiting for response from device.</exception>
        public DeviceResponse ReceiveResponse()
        {
            try
            {
                // A CRC mismatch in the packet surfaces here as OperationErrorException, which
                // none of the catches below handle.
                var packet = stream.GetPacket();

                var response = _responseFactory.PacketToResponse(packet);

                logger.Trace("Rx: {0} [{1}]", PacketStream.PacketToString(packet), response.ToString());
                return response;
            }
            catch (TimeoutException e)
            {
                // Rethrown unwrapped so SendCommandAndReceiveResponse can tell a timeout apart
                // from a stream failure and resend.
                logger.Trace("Read Timeout", e);
                throw;
            }
            catch (System.IO.IOException e)
            {
                logger.Debug("IO Exception", e);
                throw new StreamException("Stream Error", e);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Debug("Unauthorized Access Exception", e);
                throw new StreamException("Stream Error", e);
            }
        }

        /// <summary>
        /// Sends the command and receive response.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>Device Response</returns>
        /// <exception cref="OperationErrorException">Valid response not received from device.</exception>
        public DeviceResponse SendCommandAndReceiveResponse(DeviceCommand command)
        {
            var oldReadTimeout = stream.Stream.ReadTimeout;
            // The extra time is added to the current timeout, for example 500 ms plus a
            // ProcessingTime of 200 gives 700 ms. The finally block puts back the saved value even
            // when an exception escapes.
            stream.Stream.ReadTimeout += command.ProcessingTime;
            bool readTimeout;
            var tries = 0;
            try
            {
                DeviceResponse response = null;
                do
                {
                    readTimeout = false;

                    if (tries > 0)
                    {
                        logger.Debug("Resending Bootloader Message");
                    }
                    tries++;

                    SendCommand(command);

                    try
                    {
                        response = ReceiveResponse();

                        //Clear out any Ack packets that happened to come in before (this is possible in older versions of the bootloader)
                        while (response != null && response.IsAck && response.Command != command.Command)
                        {
                            response = ReceiveResponse();
                        }
                    }
                    catch (TimeoutException)
                    {
                        readTimeout = true;
                        // With MaxRetries at 4, the fifth timed-out attempt (tries 5 > 4) rethrows
                        // TimeoutException to the caller instead of another resend.
                        if (tries > MaxRetries)
                        {
                            throw;
                        }
                    }

                    if (!readTimeout)
                    {
                        // ValidateResponse returns false only for a CRC nack, which loops back to
                        // resend. Every other rejection throws and ends the loop without a retry.
                        if (ValidateResponse(response, command.Command))
                        {
                            break;
                        }
                    }
                }
                while (tries < MaxRetries + 1);

                // Reached when the last allowed attempt still produced a CRC nack. The response
                // cannot be null here, because a null response makes ValidateResponse throw.
                if (readTimeout || !ValidateResponse(response, command.Command))
                {
                    throw new StreamException("Too many response errors", new InvalidResponseReceivedException(response.ToString()));
                }

                return response;
            }
            finally
            {
                stream.Stream.ReadTimeout = oldReadTimeout;
            }
        }

        /// <summary>
        /// Throws for a null or invalid response and for nacks reporting an over-long packet, an
        /// unknown command or a bad command format. A nack with any other error code falls through
        /// to the command check and counts as valid. It is then returned to the caller like an ack.
        /// </summary>
        private bool ValidateResponse(DeviceResponse response, byte expectedCommand)
        {
            if (response == null)
            {
                throw new InvalidResponseReceivedException("Response Invalid : NULL");
            }
            else if (!response.IsValid)
            {
                throw new InvalidResponseReceivedException(String.Format("Response Invalid: {0}", response.ToString()));
            }
            else if (response.IsNack)
            {
                switch (response.GetErrorCode())
                {
                    case ErrorCode.Crc:
                        logger.Trace("CRC check failed. Resending.");
                        return false;
                    case ErrorCode.PacketTooLong:               //Unrecoverable Communication Error
                        logger.Trace("Device communication error. Packet sent to device was too long. Command: {0}.", response.Command);
                        throw new InvalidResponseReceivedException(response.ToString());
                    case ErrorCode.UnknownCommand:              //Unrecoverable Communication Error
                        logger.Trace("Device communication error. Device did not recognize command " + response.Command.ToString() + ".");
                        throw new InvalidResponseReceivedException(response.ToString());
                    case ErrorCode.CommandFormat:               //Unrecoverable Communication Error
                        logger.Trace("Device communication error. Device did not recognize " + response.Command.ToString() + " command format.");
                        throw new InvalidResponseReceivedException(response.ToString());
                    default:
                        break;
                }
            }

            // Applies to both acks and nacks that passed the checks above, so a reply for a
            // different command is an error, never a retry.
            if (response.Command != expectedCommand)
            {
                throw new InvalidResponseReceivedException(String.Format("Invalid response command: {0} expected {1} received.", expectedCommand.ToString(), response.Command.ToString()));
            }

            return true;
        }

        /// <summary>
        /// Delegates to PacketStream.Flush, which ignores a null stream.
        /// </summary>
        internal void Flush()
        {
            stream.Flush();
        }
    }
}
