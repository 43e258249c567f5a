// Stand-in for the outside XMODEM_FullDotNET class, which is not served by any package
// registry. A small XMODEM sender (checksum, CRC and 1K variants) over the SerialPort it is
// given, with only the members that BootloaderForm and FWUpdate use. It does not open the port.
using System;
using System.IO.Ports;

namespace UniTerm
{
    public class XMODEM_FullDotNET
    {
        public enum Variants { XModemChecksum, XModemCRC, XModem1K }

        public enum ControlCharacters : byte { SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18, SUB = 0x1A, C = 0x43 }

        public enum TerminationReasonEnum { EndOfFile, NoInitiation, TooManyRetries, Cancelled, PortError }

        public delegate void SendStatusChangedEventHandler(object sender, int status);
        public event SendStatusChangedEventHandler SendStatusChangedEvent;

        public int ReceiverTimeoutMillisec { get; set; }
        public int SenderPacketRetryTimeoutMillisec { get; set; }
        public int SendInactivityTimeoutMillisec { get; set; }
        public TerminationReasonEnum TerminationReason { get; private set; }

        private const int MaxRetries = 10;
        private readonly SerialPort port;
        private readonly Variants variant;
        private readonly byte paddingByte;
        private readonly byte endOfFileByte;

        public XMODEM_FullDotNET(SerialPort port, Variants variant, byte paddingByte, byte endOfFileByte)
        {
            this.port = port;
            this.variant = variant;
            this.paddingByte = paddingByte;
            this.endOfFileByte = endOfFileByte;
            ReceiverTimeoutMillisec = 10000;
            SenderPacketRetryTimeoutMillisec = 10000;
            SendInactivityTimeoutMillisec = 60000;
        }

        /// <summary>
        /// Waits for the receiver's 'C' (CRC) or NAK (checksum), sends the data in blocks, then
        /// EOT. Returns the payload bytes delivered and sets TerminationReason.
        /// </summary>
        public int Send(byte[] data)
        {
            int oldTimeout = port.ReadTimeout;
            try
            {
                bool useCrc = variant != Variants.XModemChecksum;
                int start = WaitFor(SendInactivityTimeoutMillisec, useCrc ? (byte)ControlCharacters.C : (byte)ControlCharacters.NAK);
                if (start < 0)
                    return Fail(start == -2 ? TerminationReasonEnum.Cancelled : TerminationReasonEnum.NoInitiation, 0);

                int blockSize = variant == Variants.XModem1K ? 1024 : 128;
                int sent = 0;
                for (int blockNum = 1; sent < data.Length; blockNum++)
                {
                    byte[] packet = BuildPacket(data, sent, blockSize, blockNum, useCrc);
                    int reply = SendWithRetries(packet);
                    if (reply != (byte)ControlCharacters.ACK)
                        return Fail(reply == -2 ? TerminationReasonEnum.Cancelled : TerminationReasonEnum.TooManyRetries, sent);
                    sent = Math.Min(sent + blockSize, data.Length);
                    if (SendStatusChangedEvent != null)
                        SendStatusChangedEvent(this, sent);
                }
                if (SendWithRetries(new byte[] { endOfFileByte }) != (byte)ControlCharacters.ACK)
                    return Fail(TerminationReasonEnum.TooManyRetries, sent);
                TerminationReason = TerminationReasonEnum.EndOfFile;
                return sent;
            }
            catch (Exception)
            {
                return Fail(TerminationReasonEnum.PortError, 0);
            }
            finally
            {
                try { port.ReadTimeout = oldTimeout; } catch (Exception) { }
            }
        }

        private int Fail(TerminationReasonEnum reason, int sent)
        {
            TerminationReason = reason;
            return sent;
        }

        private byte[] BuildPacket(byte[] data, int offset, int blockSize, int blockNum, bool useCrc)
        {
            byte[] packet = new byte[3 + blockSize + (useCrc ? 2 : 1)];
            packet[0] = blockSize == 1024 ? (byte)ControlCharacters.STX : (byte)ControlCharacters.SOH;
            packet[1] = (byte)blockNum;
            packet[2] = (byte)(255 - (byte)blockNum);
            byte[] payload = new byte[blockSize];
            for (int i = 0; i < blockSize; i++)
                payload[i] = offset + i < data.Length ? data[offset + i] : paddingByte;
            Array.Copy(payload, 0, packet, 3, blockSize);
            if (useCrc)
            {
                ushort crc = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros).ComputeChecksum(payload);
                packet[3 + blockSize] = (byte)(crc >> 8);
                packet[4 + blockSize] = (byte)crc;
            }
            else
            {
                byte sum = 0;
                foreach (byte b in payload) sum += b;
                packet[3 + blockSize] = sum;
            }
            return packet;
        }

        /// <summary>
        /// Sends the packet until it is ACKed, resending on NAK or silence. Returns ACK, -1 when
        /// the retries ran out, or -2 when the receiver cancelled.
        /// </summary>
        private int SendWithRetries(byte[] packet)
        {
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                port.Write(packet, 0, packet.Length);
                int reply = WaitFor(SenderPacketRetryTimeoutMillisec, (byte)ControlCharacters.ACK, (byte)ControlCharacters.NAK);
                if (reply == (byte)ControlCharacters.ACK || reply == -2)
                    return reply;
            }
            return -1;
        }

        /// <summary>
        /// Reads until one of the wanted bytes arrives; other bytes (a late 'C', noise) are skipped.
        /// Returns the byte, -1 on timeout, or -2 on CAN.
        /// </summary>
        private int WaitFor(int timeoutMs, params byte[] wanted)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                port.ReadTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    return -1;
                }
                if (b == (byte)ControlCharacters.CAN)
                    return -2;
                if (Array.IndexOf(wanted, (byte)b) >= 0)
                    return b;
            }
            return -1;
        }
    }
}
