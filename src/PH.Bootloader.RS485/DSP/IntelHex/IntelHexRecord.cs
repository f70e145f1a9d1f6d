/*
 * Parses one Intel HEX line into address, record type and data. It throws a FormatException on bad
 * syntax, on a byte count that disagrees with the line, or on a failed checksum, and keeps the
 * original text for ToString.
 */
using System;
using System.Globalization;
using System.Linq;

namespace PH.Bootloader.RS485.DSP.IntelHex
{
    // One record (line) of an Intel HEX file.
    public class IntelHexRecord
    {
        public const byte Data = 0x00;
        public const byte EndOfFile = 0x01;
        public const byte ExtendedSegmentAddress = 0x02;
        public const byte ExtendedLinearAddress = 0x04;

        private readonly string text;

        // Throws FormatException when the line is no valid record.
        public IntelHexRecord(string line)
        {
            this.text = line;
            // The shortest record (colon, count, address, type and checksum) is 11 characters, and
            // whole hex pairs after the colon make the length odd.
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
            {
                throw new FormatException("not an Intel HEX record");
            }

            byte[] bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + (2 * i), 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    throw new FormatException("not an Intel HEX record");
                }
            }

            if (bytes[0] != bytes.Length - 5)
            {
                throw new FormatException("byte count does not match the record");
            }

            // Count, address, type, data and checksum must sum to 0 mod 256; for example,
            // :00000001FF gives 0x01 + 0xFF = 0x100.
            if (bytes.Sum(b => (int)b) % 256 != 0)
            {
                throw new FormatException("checksum error");
            }

            this.Address = (ushort)((bytes[1] << 8) | bytes[2]);
            this.RecordType = bytes[3];
            this.Content = bytes.Skip(4).Take(bytes[0]).ToArray();
        }

        public ushort Address { get; }

        public byte RecordType { get; }

        public byte[] Content { get; }

        public override string ToString()
        {
            return this.text;
        }
    }
}
