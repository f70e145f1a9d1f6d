/*
 * Runs uploads and device checks end to end: through a SerialPortHandler on the line at
 * Line.PortName, and through ScriptedLine, which answers each frame at once and records its
 * command byte. Each test runs on the window's thread through Line.Run so that BackgroundWorker
 * events return to it, and waits for ProcedureCompleted by pumping messages. The log, progress and
 * result fields collect the bootloader's events for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Net.Core.Communication.Serial.Sync;
using PH.Bootloader.RS485;
using PH.Bootloader.RS485.Communication;
using PH.Bootloader.RS485.DSP;
using Xunit;

namespace DSPBootloader.Tests
{
    public class UploadTests
    {
        private readonly DspBootloader bootloader = new DspBootloader { Name = "DSP Bootloader" };
        private readonly StringBuilder log = new StringBuilder();
        private readonly List<int> progress = new List<int>();
        /// <summary>
        /// Nullable so that PumpUntil can tell when a procedure has finished; it is reset before
        /// each one.
        /// </summary>
        private BootloadResult? result;

        public UploadTests()
        {
            this.bootloader.MessageShown += (sender, message) => this.log.Append(message);
            this.bootloader.ProcedureProgressChanged += (sender, procType, percentage) => this.progress.Add(percentage);
            this.bootloader.ProcedureCompleted += (sender, procType, result) => this.result = result;
        }

        // As the window joins them: the port is handed on once it is open.
        private SerialPortHandler OpenPort()
        {
            // 300 ms per read or write. The port is assigned even if opening failed, because Open
            // reports failure only through StatusChanged.
            SerialPortHandler port = new SerialPortHandler(300);
            port.Open(Line.PortName, 115200);
            this.bootloader.AssignComPort(port);
            return port;
        }

        private BootloadResult UploadAndWait(params string[] hexFile)
        {
            this.result = null;
            // Parsing first guarantees that Upload has an image; the parse itself runs
            // synchronously.
            Assert.True(this.bootloader.ParseHexToMemory(DeviceInformation.C1P1, Line.WriteHexFile(hexFile)));
            Assert.True(this.bootloader.Upload(DeviceInformation.C1P1));
            Line.PumpUntil(() => this.result != null);
            return this.result.Value;
        }

        [Fact]
        public void UploadWritesTheImageThatIsReadBack()
        {
            Line.Run(form =>
            {
                SerialPortHandler port = this.OpenPort();
                this.bootloader.IsCanAgent = true;

                // The 1024-byte image of Firmware takes eight writes, the last of which reports
                // 100.
                Assert.Equal(BootloadResult.Uploaded, this.UploadAndWait(Line.Firmware));
                Assert.Equal(100, this.progress.Last());

                this.result = null;
                this.log.Clear();
                // This query reads back the metablock just written, so the log must show the
                // file's software version 2.3.
                Assert.True(this.bootloader.CheckDevice(DeviceInformation.C1P1));
                Line.PumpUntil(() => this.result != null);
                Assert.Contains("Software version: 2.3\r\n", this.log.ToString());
                port.Close();
            });
        }

        [Fact]
        public void ClosingThePortStopsTheUpload()
        {
            Line.Run(form =>
            {
                SerialPortHandler port = this.OpenPort();

                // As the window does when the port closes; 32 KiB take 256 writes.
                this.bootloader.ProcedureProgressChanged += (sender, procType, percentage) =>
                {
                    // Closing the port on the first percentage makes the next Query either fail or
                    // be cancelled. Which comes first is a race, so both results are accepted.
                    port.Close();
                    this.bootloader.Abort();
                };
                // This metablock runs from 0x3E8000 to 0x3EFFFF, so nearly all of the image is
                // 0xFF padding.
                BootloadResult result = this.UploadAndWait(Line.Firmware[0], ":0C8000000100090900803E00FFFF3E0067", Line.Firmware[3]);

                Assert.Contains(result, new[] { BootloadResult.Aborted, BootloadResult.NoResponse });
                // The upload must have stopped before its last write.
                Assert.True(this.progress.Last() < 100);
            });
        }

        [Fact]
        public void UploadStopsAtTheFirstFailedStep()
        {
            Line.Run(form =>
            {
                // A verify that the board refuses (status 1), and a query reply with a bad checksum.
                var cases = new[]
                {
                    new { Line = new ScriptedLine(0x05, reply => { reply[4] = 1; reply[reply.Length - 1] ^= 1; }), Result = BootloadResult.Refused, Commands = "2 1 3 4 4 4 4 4 4 4 4 5" },
                    new { Line = new ScriptedLine(0x01, reply => reply[reply.Length - 1] ^= 0xFF), Result = BootloadResult.NoResponse, Commands = "2 1" },
                };
                // The CAN-agent command 2 therefore leads each command list.
                this.bootloader.IsCanAgent = true;
                // First case: the verify reply gets status 1 and its checksum's low bit flipped to
                // match, so the frame stays valid and is Refused after the query, erase and eight
                // writes. Second case: the query reply's checksum no longer matches, so the upload
                // ends as NoResponse after commands 2 and 1.
                foreach (var c in cases)
                {
                    this.bootloader.AssignComPort(c.Line);
                    Assert.Equal(c.Result, this.UploadAndWait(Line.Firmware));
                    // Commands holds the command bytes in the order the bootloader sent them.
                    Assert.Equal(c.Commands, string.Join(" ", c.Line.Commands));
                }
            });
        }

        // A line whose board gives each frame a good reply with status 0, except that the test
        // spoils the replies to one command.
        private sealed class ScriptedLine : ISyncCommunicationPlus
        {
            private readonly byte command;
            private readonly Action<byte[]> spoil;

            public ScriptedLine(byte command, Action<byte[]> spoil)
            {
                this.command = command;
                this.spoil = spoil;
            }

            public event SyncCommStatusChangedEventHandler StatusChanged
            {
                // Subscriptions are ignored, because this line never changes state.
                add { }
                remove { }
            }

            public bool TxSilenceEnable { get; set; }

            public List<byte> Commands { get; } = new List<byte>();

            public void Open(string portName, int baudRate)
            {
            }

            public void Close()
            {
            }

            public byte[] Query(byte[] request, int responseLength)
            {
                this.Commands.Add(request[2]);
                // Data and status stay zero, so a query reply decodes as software version 0.0
                // rather than blank flash.
                byte[] reply = new byte[responseLength];
                reply[0] = 0x55;
                reply[1] = request[1];
                reply[2] = request[2];
                // responseLength - 5 equals replyDataLength + 1, the value Exchange checks.
                reply[3] = (byte)(responseLength - 5);
                // XOR over bytes 1 up to the one before last, as Checksum computes it.
                for (int i = 1; i < responseLength - 1; i++)
                {
                    reply[responseLength - 1] ^= reply[i];
                }

                if (request[2] == this.command)
                {
                    // Spoiling happens after the checksum, so a change that must keep the frame
                    // valid has to adjust the checksum itself.
                    this.spoil(reply);
                }

                return reply;
            }
        }
    }
}
