/*
 * Parses an Intel HEX file into a flat byte image bounded by the device's metablock, then runs a
 * device query or a full upload as a BackgroundWorker procedure over a synchronous port. Every
 * device step goes through Exchange, which frames a command, validates the reply and, on failure,
 * stores the reason in the failure field that the step then returns. An upload runs in order:
 * optional CAN-agent assignment, query, erase of the metablock's range, 128-byte writes, then a
 * checksum verify, and the first failed step ends it. AssignComPort must be called before any
 * procedure, and Upload also needs a successful ParseHexToMemory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Net.Core.Communication.Serial.Sync;
using PH.Bootloader.RS485.DSP.IntelHex;
using PH.Bootloader.RS485.DSP.Procedure;

namespace PH.Bootloader.RS485.DSP
{
    public delegate void ProcedureProgressChangedEventHandler(object sender, ProcedureType procType, int progressPercentage);

    public delegate void ProcedureCompletedEventHandler(object sender, ProcedureType procType, BootloadResult result);

    // Loads a firmware image from an Intel HEX file and writes it into a DSP over RS485.
    // Procedures run on a BackgroundWorker; all their events reach the caller on the thread
    // that started them.
    public class DspBootloader
    {
        /// <summary>
        /// Frames in both directions are header, node address, command, data length, data, then an
        /// XOR checksum; a reply's data begins with a status byte.
        /// </summary>
        private const byte FrameHeader = 0x55;
        private const byte QueryCommand = 0x01;
        private const byte AssignCanAgentCommand = 0x02;
        private const byte EraseCommand = 0x03;
        private const byte WriteCommand = 0x04;
        private const byte VerifyCommand = 0x05;
        /// <summary>
        /// Each write frame also carries a 4-byte target address, so its data length is 132, within
        /// the one-byte length field.
        /// </summary>
        private const int WriteChunkSize = 128;

        private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        private ISyncCommunicationPlus syncComm;
        /// <summary>
        /// procType and device are set by Start before the worker runs and are read on both the
        /// worker and the starting thread; failure is written by Exchange just before it returns
        /// null.
        /// </summary>
        private ProcedureType procType;
        private DeviceInformation device;
        private BootloadResult failure;
        /// <summary>
        /// metaBlock and image are set together by a successful ParseHexToMemory. image is cleared
        /// at the start of every parse, so a failed parse leaves nothing to upload.
        /// </summary>
        private MetaBlockContent metaBlock;
        private byte[] image;

        public DspBootloader()
        {
            // Handlers are attached once and every procedure reuses this worker, which is why
            // Start refuses while it is busy.
            this.worker.DoWork += this.Worker_DoWork;
            this.worker.ProgressChanged += this.Worker_ProgressChanged;
            this.worker.RunWorkerCompleted += this.Worker_RunWorkerCompleted;
        }

        public event EventHandler<MetaBlockContent> MetaBlockParsed;

        public event EventHandler<IntelHexRecord[]> HexRecordParsed;

        public event EventHandler<string> MessageShown;

        public event ProcedureProgressChangedEventHandler ProcedureProgressChanged;

        public event ProcedureCompletedEventHandler ProcedureCompleted;

        public string Name { get; set; }

        public bool IsCanAgent { get; set; }

        public void AssignComPort(ISyncCommunicationPlus syncComm)
        {
            this.syncComm = syncComm;
        }

        public void Abort()
        {
            // This only requests cancellation. The running procedure notices it at its next
            // Exchange and ends as Aborted; a query already in flight is waited out first.
            this.worker.CancelAsync();
        }

        public bool CheckDevice(DeviceInformation device)
        {
            return this.Start(ProcedureType.CheckDevice, device);
        }

        public bool Upload(DeviceInformation device)
        {
            if (this.image == null)
            {
                this.ShowMessage("No firmware file is loaded");
                return false;
            }

            return this.Start(ProcedureType.Upload, device);
        }

        /// <summary>
        /// Builds a sparse address-to-byte map from the records, then copies
        /// StartAddress..StopAddress into image. Example with the test firmware: the type-04 record
        /// sets baseAddress to 0x3E0000, the 12-byte data record at 0x8000 lands at
        /// 0x3E8000..0x3E800B, and that metablock gives start 0x3E8000 and stop 0x3E83FF, so image
        /// is 1024 bytes.
        /// </summary>
        public bool ParseHexToMemory(DeviceInformation device, string fileName)
        {
            this.image = null;
            List<IntelHexRecord> records = new List<IntelHexRecord>();
            Dictionary<uint, byte> memory = new Dictionary<uint, byte>();
            uint baseAddress = 0;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                this.ShowMessage(e.Message);
                return false;
            }

            // Lines after the first end-of-file record are not parsed; a file without one is read
            // to its last line.
            for (int i = 0; i < lines.Length && (records.Count == 0 || records.Last().RecordType != IntelHexRecord.EndOfFile); i++)
            {
                IntelHexRecord record;
                try
                {
                    record = new IntelHexRecord(lines[i]);
                }
                catch (FormatException e)
                {
                    this.ShowMessage(string.Format("Line {0}: {1}", i + 1, e.Message));
                    return false;
                }

                records.Add(record);
                switch (record.RecordType)
                {
                    case IntelHexRecord.Data:
                        for (int j = 0; j < record.Content.Length; j++)
                        {
                            // A later record writing the same address overwrites the earlier byte.
                            memory[baseAddress + record.Address + (uint)j] = record.Content[j];
                        }

                        break;
                    // Type 02 gives a paragraph base (value times 16), type 04 the upper 16
                    // address bits; other record types stay in records but change no memory.
                    case IntelHexRecord.ExtendedSegmentAddress:
                        baseAddress = (uint)((record.Content[0] << 8) | record.Content[1]) << 4;
                        break;
                    case IntelHexRecord.ExtendedLinearAddress:
                        baseAddress = (uint)((record.Content[0] << 8) | record.Content[1]) << 16;
                        break;
                }
            }

            uint metaBlockAddress = device.MetaBlockAddress;
            // All 12 metablock bytes must be present in the file; a partly filled metablock counts
            // as missing.
            if (Enumerable.Range(0, MetaBlockContent.Length).Any(i => !memory.ContainsKey(metaBlockAddress + (uint)i)))
            {
                this.ShowMessage(string.Format("No metablock at 0x{0:X} in {1}", metaBlockAddress, fileName));
                return false;
            }

            this.metaBlock = new MetaBlockContent(Enumerable.Range(0, MetaBlockContent.Length).Select(i => memory[metaBlockAddress + (uint)i]).ToArray(), 0);
            // Start and stop are both inclusive, hence the +1.
            this.image = new byte[this.metaBlock.StopAddress - this.metaBlock.StartAddress + 1];
            for (int i = 0; i < this.image.Length; i++)
            {
                byte value;
                // Addresses the file never wrote become 0xFF, the value blank flash reads as.
                this.image[i] = memory.TryGetValue(this.metaBlock.StartAddress + (uint)i, out value) ? value : (byte)0xFF;
            }

            // Both events fire only after the whole parse has succeeded, records first.
            this.HexRecordParsed?.Invoke(this, records.ToArray());
            this.MetaBlockParsed?.Invoke(this, this.metaBlock);
            return true;
        }

        /// <summary>
        /// XOR of every byte except the header and the last one. It fills a frame's last byte and
        /// checks a reply's last byte.
        /// </summary>
        private static byte Checksum(byte[] frame)
        {
            byte checksum = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                checksum ^= frame[i];
            }

            return checksum;
        }

        private bool Start(ProcedureType procType, DeviceInformation device)
        {
            // Returns false with a message instead of starting when no port was assigned or a
            // procedure is still running.
            if (this.syncComm == null || this.worker.IsBusy)
            {
                this.ShowMessage(this.syncComm == null ? "No COM port is open" : "Another procedure is running");
                return false;
            }

            this.procType = procType;
            this.device = device;
            this.worker.RunWorkerAsync();
            return true;
        }

        private void ShowMessage(string message)
        {
            this.MessageShown?.Invoke(this, message + "\r\n");
        }

        // Messages of a running procedure are handed to the starting thread like its progress.
        private void ReportMessage(string message)
        {
            // Progress 0 with a string state is how Worker_ProgressChanged tells a message from a
            // percentage.
            this.worker.ReportProgress(0, message + "\r\n");
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.ReportMessage(string.Format("{0}: {1} {2} (node {3})", this.Name, this.procType, this.device.Name, this.device.NodeAddress));
            // The BootloadResult returned here becomes e.Result, which Worker_RunWorkerCompleted
            // casts back.
            e.Result = this.procType == ProcedureType.CheckDevice ? this.QueryDevice() : this.UploadImage();
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is string message)
            {
                this.MessageShown?.Invoke(this, message);
            }
            else
            {
                this.ProcedureProgressChanged?.Invoke(this, this.procType, e.ProgressPercentage);
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs once per procedure, on the thread that started it.
            this.ProcedureCompleted?.Invoke(this, this.procType, (BootloadResult)e.Result);
        }

        // Sends one frame to the device and returns the data of its reply after the status byte,
        // or null with the reason in this.failure.
        private byte[] Exchange(byte command, byte[] data, int replyDataLength)
        {
            // A frame is its data plus five bytes. Example: a query to node 1 has no data and is
            // 55 01 01 00, with checksum 01^01^00 = 00.
            byte[] frame = new byte[data.Length + 5];
            frame[0] = FrameHeader;
            frame[1] = this.device.NodeAddress;
            frame[2] = command;
            frame[3] = (byte)data.Length;
            data.CopyTo(frame, 4);
            frame[frame.Length - 1] = Checksum(frame);
            // The reply is expected to be replyDataLength + 6 bytes: five framing bytes, the
            // status byte and the data. No query is sent once cancellation is pending.
            byte[] reply = this.worker.CancellationPending ? null : this.syncComm.Query(frame, replyDataLength + 6);
            // Checking again after the query makes a request cancelled during the wait report
            // Aborted rather than a timeout.
            if (this.worker.CancellationPending)
            {
                this.ReportMessage("Aborted");
                this.failure = BootloadResult.Aborted;
                return null;
            }

            // The reply must echo the node and command and declare status plus data as its length.
            // Any mismatch counts as no answer, just like a timeout.
            if (reply == null || reply[0] != FrameHeader || reply[1] != frame[1] || reply[2] != command || reply[3] != replyDataLength + 1 || reply[reply.Length - 1] != Checksum(reply))
            {
                this.ReportMessage(string.Format("{0} does not answer", this.device.Name));
                this.failure = BootloadResult.NoResponse;
                return null;
            }

            if (reply[4] != 0)
            {
                this.ReportMessage(string.Format("{0} refused command 0x{1:X2} with status {2}", this.device.Name, command, reply[4]));
                this.failure = BootloadResult.Refused;
                return null;
            }

            // Strips the five leading bytes and the checksum.
            return reply.Skip(5).Take(replyDataLength).ToArray();
        }

        private BootloadResult QueryDevice()
        {
            // The query data is two bootloader version bytes followed by the device's 12 metablock
            // bytes.
            byte[] info = this.Exchange(QueryCommand, new byte[0], 2 + MetaBlockContent.Length);
            if (info == null)
            {
                return this.failure;
            }

            // Blank flash reads 0xFF: no firmware, so no software version.
            bool blank = info.Skip(2).All(b => b == 0xFF);
            this.ReportMessage(string.Format("Bootloader version: {0}.{1}", info[0], info[1]));
            this.ReportMessage(string.Format("Software version: {0}", blank ? "none" : new MetaBlockContent(info, 2).SoftwareVersion));
            return BootloadResult.DeviceFound;
        }

        private BootloadResult UploadImage()
        {
            // With IsCanAgent set, assign-CAN-agent goes first. The device must then still answer
            // a query before anything is erased.
            if (this.IsCanAgent && this.Exchange(AssignCanAgentCommand, new byte[0], 0) == null)
            {
                return this.failure;
            }

            BootloadResult found = this.QueryDevice();
            if (found != BootloadResult.DeviceFound)
            {
                return found;
            }

            // Erase and verify both carry the inclusive range as two 4-byte BitConverter values,
            // start then stop.
            byte[] range = BitConverter.GetBytes(this.metaBlock.StartAddress).Concat(BitConverter.GetBytes(this.metaBlock.StopAddress)).ToArray();
            if (this.Exchange(EraseCommand, range, 0) == null)
            {
                return this.failure;
            }

            for (int offset = 0; offset < this.image.Length; offset += WriteChunkSize)
            {
                int count = Math.Min(WriteChunkSize, this.image.Length - offset);
                byte[] data = new byte[4 + count];
                // Each write carries its absolute flash address followed by up to 128 bytes. The
                // last chunk is shorter when the image length is not a multiple of 128.
                BitConverter.GetBytes(this.metaBlock.StartAddress + (uint)offset).CopyTo(data, 0);
                Array.Copy(this.image, offset, data, 4, count);
                if (this.Exchange(WriteCommand, data, 0) == null)
                {
                    return this.failure;
                }

                // Only a new percentage is reported, so a fast line does not flood the window.
                int percentage = (int)((offset + count) * 100L / this.image.Length);
                // With 1024 bytes, each write advances 12.5%, giving 12, 25, 37 and so on up to
                // 100. A 32 KiB image moves under 1% per write, so most of its writes report
                // nothing.
                if (percentage != (int)(offset * 100L / this.image.Length))
                {
                    this.worker.ReportProgress(percentage);
                }
            }

            // The verify value is the plain byte sum of the whole image, 0xFF padding included,
            // cut to 16 bits and sent after the range in BitConverter order.
            ushort sum = (ushort)this.image.Sum(b => (int)b);
            if (this.Exchange(VerifyCommand, range.Concat(BitConverter.GetBytes(sum)).ToArray(), 0) == null)
            {
                return this.failure;
            }

            this.ReportMessage("Firmware written and verified");
            return BootloadResult.Uploaded;
        }
    }
}
