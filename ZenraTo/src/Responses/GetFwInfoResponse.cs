/*
 * Wraps the reply to GetFWInfo and unpacks it into an FwInfo. An empty ACK is valid and yields
 * null. Otherwise the data must be 9 to 89 bytes: three version bytes, one byte that is not read,
 * the year minus 2000, month and day, then a length-prefixed ASCII designator and a
 * length-prefixed description.
 */
using System;
using System.Text;
using ZenraTo;
using Cyreza.EllaNor;

namespace ZenraTo.Responses
{
    class GetFwInfoResponse: DeviceResponse
    {
        public GetFwInfoResponse(DeviceResponse response)
            : base(response)
        {
            if (_command != (byte)Commands.Command.GetFWInfo)
                throw new ArgumentException("Not a response to get firmware info.");

            if (IsAck && Data.Length != 0)
                if (Data.Length < 9 || Data.Length > 89)
                    _isValid = false;
        }

        public FwInfo GetFwInfo()
        {
            if (IsNack)
                throw new InvalidOperationException("Response in not an ACK.");
            if (IsInvalid)
                throw new InvalidOperationException("Response is not valid.");

            if (_data.Length == 0)
                return null;

            var info = new FwInfo();

            info.Version = new Version24(_data[0], _data[1], _data[2]);
            // A month or day out of range, such as 0, makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            info.ReleaseDate = new DateTime(_data[4] + 2000, _data[5], _data[6]);

            int index = 7;

            int designatorLength = _data[index];
            info.Designator = Encoding.ASCII.GetString(_data, index + 1, designatorLength);

            // Offsets are absolute. With a designator length of 5, the designator fills bytes 8 to
            // 12 and the description length sits at byte 13. Lengths are not checked against the
            // array, so one that runs past the end throws from GetString or the indexer.
            index = 7 + 1 + designatorLength;
            int descriptionLength = _data[index];
            info.Description = String.Empty;

            if (descriptionLength > 0)
                info.Description = Encoding.ASCII.GetString(_data, index + 1, descriptionLength);


            return info;
        }
    }
}
