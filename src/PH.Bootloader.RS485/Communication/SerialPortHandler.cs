/*
 * Wraps a System.IO.Ports.SerialPort as a blocking request/reply channel. Open and Close report
 * the resulting state through StatusChanged. Query drains stale input, writes one request and
 * blocks until exactly the requested number of reply bytes has been read. The port exceptions
 * listed in its catch clauses become an Error status in Open and a null reply in Query, so callers
 * never see them.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Net.Core.Communication.Serial.Sync;

namespace PH.Bootloader.RS485.Communication
{
    public class SerialPortHandler : ISyncCommunicationPlus
    {
        // Length of the line silence awaited before a transmit when TxSilenceEnable is set.
        private const int TxSilenceTime = 5;

        private readonly SerialPort serialPort = new SerialPort();

        /// <summary>
        /// One timeout bounds each single Read and the Write, so a reply whose bytes trickle in can
        /// take longer than replyTimeout in total.
        /// </summary>
        public SerialPortHandler(int replyTimeout)
        {
            this.serialPort.ReadTimeout = replyTimeout;
            this.serialPort.WriteTimeout = replyTimeout;
        }

        public bool TxSilenceEnable { get; set; }

        public event SyncCommStatusChangedEventHandler StatusChanged;

        public void Open(string portName, int baudRate)
        {
            SyncCommStatus status = SyncCommStatus.Opened;
            try
            {
                this.serialPort.PortName = portName;
                this.serialPort.BaudRate = baudRate;
                this.serialPort.Open();
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                status = SyncCommStatus.Error;
            }

            // Raised once per call, with Opened or Error, after the open attempt.
            this.StatusChanged?.Invoke(status);
        }

        public void Close()
        {
            this.serialPort.Close();
            this.StatusChanged?.Invoke(SyncCommStatus.Closed);
        }

        public byte[] Query(byte[] request, int responseLength)
        {
            try
            {
                // Bytes left over from an earlier, late reply are dropped.
                do
                {
                    // The loop repeats until no byte arrived during the last pass. With
                    // TxSilenceEnable, each pass waits TxSilenceTime ms, so the line must stay
                    // quiet that long before the request goes out.
                    this.serialPort.DiscardInBuffer();
                    if (this.TxSilenceEnable)
                    {
                        Thread.Sleep(TxSilenceTime);
                    }
                }
                while (this.serialPort.BytesToRead > 0);

                this.serialPort.Write(request, 0, request.Length);
                byte[] response = new byte[responseLength];
                // Read may return fewer bytes than asked, so the loop keeps reading into the
                // remaining tail until responseLength bytes are in. A Read that times out ends the
                // query with null through the catch.
                for (int count = 0; count < responseLength;)
                {
                    count += this.serialPort.Read(response, count, responseLength - count);
                }

                return response;
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
