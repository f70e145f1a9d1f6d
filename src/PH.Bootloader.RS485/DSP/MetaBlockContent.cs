/*
 * Decodes the 12 metablock bytes at an offset: two version pairs shown as major.minor, then start
 * and stop addresses read by BitConverter in host byte order.
 */
using System;

namespace PH.Bootloader.RS485.DSP
{
    // The metablock of a firmware image: versions and the flash range the image occupies.
    public class MetaBlockContent
    {
        public const int Length = 12;

        /// <summary>
        /// The array needs at least offset + 12 bytes; DspBootloader passes a 12-byte array at 0 or
        /// its query data at 2.
        /// </summary>
        public MetaBlockContent(byte[] bytes, int offset)
        {
            this.MetaBlockVersion = string.Format("{0}.{1}", bytes[offset], bytes[offset + 1]);
            this.SoftwareVersion = string.Format("{0}.{1}", bytes[offset + 2], bytes[offset + 3]);
            this.StartAddress = BitConverter.ToUInt32(bytes, offset + 4);
            this.StopAddress = BitConverter.ToUInt32(bytes, offset + 8);
        }

        public string MetaBlockVersion { get; }

        public string SoftwareVersion { get; }

        public uint StartAddress { get; }

        public uint StopAddress { get; }

        public string StartAddressText => string.Format("0x{0:X}", this.StartAddress);

        public string StopAddressText => string.Format("0x{0:X}", this.StopAddress);
    }
}
