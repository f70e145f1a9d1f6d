/*
 * Checks ParseHexToMemory on temporary files, with no window or port. Its events fire
 * synchronously on the test thread, and log and parsed collect messages and event arguments in
 * arrival order.
 */
using System.Collections.Generic;
using System.Linq;
using PH.Bootloader.RS485;
using PH.Bootloader.RS485.DSP;
using Xunit;

namespace DSPBootloader.Tests
{
    public class HexTests
    {
        private readonly DspBootloader bootloader = new DspBootloader();
        private readonly List<string> log = new List<string>();
        private readonly List<object> parsed = new List<object>();

        public HexTests()
        {
            this.bootloader.MessageShown += (sender, message) => this.log.Add(message);
            this.bootloader.HexRecordParsed += (sender, records) => this.parsed.Add(records);
            this.bootloader.MetaBlockParsed += (sender, metaBlock) => this.parsed.Add(metaBlock);
        }

        [Fact]
        public void BrowseListsTheRecordsAndTheMetaBlock()
        {
            Assert.True(this.bootloader.ParseHexToMemory(DeviceInformation.C1P1, Line.WriteHexFile(Line.Firmware)));

            // parsed[0] is the record array, whose ToString gives back each original line, and
            // parsed[1] is the metablock.
            Assert.Equal(Line.Firmware, ((IEnumerable<object>)this.parsed[0]).Select(r => r.ToString()));
            MetaBlockContent metaBlock = (MetaBlockContent)this.parsed[1];
            Assert.Equal(
                new[] { "1.0", "2.3", "0x3E8000", "0x3E83FF" },
                new[] { metaBlock.MetaBlockVersion, metaBlock.SoftwareVersion, metaBlock.StartAddressText, metaBlock.StopAddressText });
            Assert.Empty(this.log);
        }

        [Fact]
        public void BadFilesAreReportedAndLeaveNothingToUpload()
        {
            string[] badChecksum = (string[])Line.Firmware.Clone();
            badChecksum[1] = badChecksum[1].Replace("F0", "F1");
            // Dropping the second record removes every metablock byte at 0x3E8000.
            string[] noMetaBlock = { Line.Firmware[0], Line.Firmware[2], Line.Firmware[3] };

            // Loading a good file first gives the Upload assertion its point: each failed parse
            // clears the image, so Upload refuses although a good file was loaded earlier.
            Assert.True(this.bootloader.ParseHexToMemory(DeviceInformation.C1P1, Line.WriteHexFile(Line.Firmware)));
            this.parsed.Clear();
            Assert.False(this.bootloader.ParseHexToMemory(DeviceInformation.C1P1, Line.WriteHexFile(badChecksum)));
            Assert.False(this.bootloader.ParseHexToMemory(DeviceInformation.C1P1, Line.WriteHexFile(noMetaBlock)));
            Assert.False(this.bootloader.Upload(DeviceInformation.C1P1));

            // Failed parses raise neither parse event.
            Assert.Empty(this.parsed);
            Assert.Collection(
                this.log,
                m => Assert.Equal("Line 2: checksum error\r\n", m),
                m => Assert.StartsWith("No metablock at 0x3E8000 in ", m),
                m => Assert.Equal("No firmware file is loaded\r\n", m));
        }
    }
}
