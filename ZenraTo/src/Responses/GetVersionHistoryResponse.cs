/*
 * Wraps the reply to GetVersionHistory and splits its data into four-byte entries, each read as a
 * uint and handed to VersionHistoryEntry. An ACK is valid only when its length is a multiple of
 * four, zero included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenraTo.Responses
{
    class GetVersionHistoryResponse: DeviceResponse
    {
        public GetVersionHistoryResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetVersionHistory)
                throw new ArgumentException("Not a response to get version history.");

            if (IsAck && _data.Length % 4 != 0)
                _isValid = false;
        }

        public VersionHistoryEntry[] GetVersionHistory()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            // Might be 0 if never stored.
            if (_data.Length == 0)
                return new VersionHistoryEntry[0];

            // e.g. 12 bytes give 3 entries. The one-byte length field caps the data at 255 bytes,
            // so at most 63 entries fit.
            int numOfEntries = (_data.Length / 4);

            var entries = new List<VersionHistoryEntry>(numOfEntries);
            
            using (BinaryReader reader = new BinaryReader(new MemoryStream(_data)))
            {
                for (int i = 0; i < numOfEntries; i++)
                {
                    // BinaryReader reads little-endian, so bytes 01 02 03 04 give 0x04030201,
                    // unlike the big-endian packing used for the ID replies.
                    entries.Add(new VersionHistoryEntry(reader.ReadUInt32()));
                }
            }

            return entries.ToArray();
        }
    }
}
