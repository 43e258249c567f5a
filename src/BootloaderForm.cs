using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using SendStatusChangedEventHandler = UniTerm.XMODEM_FullDotNET.SendStatusChangedEventHandler;
using System.Collections.Concurrent;
using System.IO;

namespace UniTerm
{
    /// <summary>
    /// Firmware upload window. Serial links go through the XMODEM_FullDotNET class; the TCP link
    /// uses the XMODEM sender built into this form, which reads replies from a queue filled by
    /// TCPDataReceived.
    /// </summary>
    public class BootloaderForm: Form
    {
        private delegate void SetTextThreadSafe(string message);
        private delegate void StartBootloaderThreadSafe(int fileSize);
        private delegate void StartTransferThreadSafe();
        private delegate void StopTransferThreadSafe();
        private delegate void FinishTransferThreadSafe();
        private delegate void modem_SendStatusChangedEventThreadSafe(object sender, int status);

        private bool running = false;
        private bool openedLocally = false;
        /// <summary>
        /// Only 0, 1, 2, 3 and 5 are ever set here. Status 5 is set only after the receiver
        /// acknowledges EOT, and tcpipBootloaderTask sends the reboot command only on that value.
        /// </summary>
        public int FWUpdateStatus = 0; // 0 - inactive 1-transfer 2-ACK 3-EOF 4-ACK 5-success
        public string resultText = "";

        private TerminalForm cf;
        private XMODEM_FullDotNET modem;
        private SerialPort comPort;
        private Thread t;

        private NetworkStream ns;

        private System.ComponentModel.IContainer components = null;
        private TextBox textBox1;
        private ProgressBar progressBar1;
        private Button button1;
        private Button button2;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;

        // XMODEM State - determines what the receiver and/or the sender expect next.
        public enum States : int { Inactive = 0,
                                   ReceiverFileInitiation,
                                   ReceiverHeaderSearch,
                                   ReceiverBlockNumSearch,
                                   ReceiverBlockNumComplementSearch,
                                   ReceiverDataBytesSearch,
                                   ReceiverErrorCheckSearch,
                                   SenderAwaitingFileInitiation,
                                   SenderPacketSent,
                                   SenderAlertForPossibleCancellation,
                                   SenderAwaitingEndOfFileConfirmation }

        // XMODEM variants supported by the sender.
        public enum Variants : int { XModemChecksum = 0,
                                     XModemCRC,
                                     XModem1K }
        Variants _Variant;
        States CurrentState;



        /// <summary>
        /// Byte chunks from the network receive side are queued here and drained by ReadAll on the
        /// worker thread, so the two threads never share dataReceived.
        /// </summary>
        private ConcurrentQueue <byte[]> fifo = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Fixed 4096-byte reassembly buffer. A chunk that would fill it to the end or beyond is
        /// dropped, not truncated, so replies longer than this are lost.
        /// </summary>
        private byte[] dataReceived = new byte[4096];
        private int RXdataLen = 0;
        private XMODEM_FullDotNET tcpmodem;
        public BootloaderForm(TerminalForm ConnForm)
        {
            // Subscribed first, so the user can cancel the close before the port is released.
            this.FormClosing += new FormClosingEventHandler(BootloaderForm_FormClosing);
            InitializeComponent();
            cf = ConnForm;
            this.Text = "Firmware update - " + cf.GetConnectionName();

        }

        private void BootloaderForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if(!running) return;
            DialogResult result = MessageBox.Show("Do you really want to abort running process?", "Confirm exit", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

            if (result == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else
            {
                // Thread.Abort throws ThreadAbortException inside the worker. The worker's catch
                // sets running to false and the exception is rethrown at the end of that catch.
                t.Abort();
            }   
        }

        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
            if (fd.ShowDialog() == DialogResult.OK)
            {
                textBox1.Text = fd.FileName; 
                cf.LogAdd("\nFirmware file: " + textBox1.Text, Color.Black, true);
            }
            
        }

        private void SetText(string message)
        {
            if (this.InvokeRequired)
            {
                SetTextThreadSafe d = new SetTextThreadSafe(SetText);
                this.Invoke(d, new object[] { message });
            }
            else
            {
                toolStripStatusLabel1.Text = message;
                cf.LogAdd(message, Color.Black, true);
            }
        }

        private void StartBootloader(int fileSize)
        {
            if (this.InvokeRequired)
            {
                StartBootloaderThreadSafe d = new StartBootloaderThreadSafe(StartBootloader);
                this.Invoke(d, new object[] { fileSize });
            }
            else
            {
                progressBar1.Maximum = fileSize;
                progressBar1.Value = 0;
                button2.Text = "Cancel";
                running = true;
            }
        }

        /// <summary>
        /// The same button starts or cancels. While running, it closes the port only if this form
        /// opened it, then aborts the worker thread.
        /// </summary>
        private void serial_upload()
        {
            if (running)
            {
                if (comPort != null)
                {
                    try
                    {
                        if (openedLocally) comPort.Close();
                    }
                    catch (Exception)
                    {

                    }
                }
                t.Abort();
                button2.Text = "Upload";
            }
            else
            {
                t = new Thread(bootloaderTask);
                t.Start();
            }
        }

        void tcpip_write(byte[] data,int size)
        {
            try
            {
                ns.Write(data, 0, size);
            }
            catch (Exception)
            {

            }
        }
        void tcpipWrite(string s)
        {
            var sendBytes = Encoding.ASCII.GetBytes(s);
            tcpip_write(sendBytes, sendBytes.Length);
        }

        /// <summary>
        /// The stream is fetched before the running check, so a second click while running only
        /// replaces ns and starts nothing.
        /// </summary>
        private void tcpip_upload()
        {
            FWUpdateStatus = 1;
            ns = cf.TcpConn.GetStream();
            
            if (running)
            {
            }
            else
            {
                t = new Thread(tcpipBootloaderTask);
                t.Start();
            }
        }
        
        
        private void button2_Click(object sender, EventArgs e)
        {
            switch (cf.ConnType)
            {
                // Types 0 and 1 are both serial. Type 1 is the link that needs the "+++" / ATH
                // hang-up after the reboot in bootloaderTask.
                case (int)TerminalForm.CONN_TYPE.CONN_USB:
                    serial_upload();
                    break;
                case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                    serial_upload();
                    break;
                case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                    tcpip_upload();
                    break;
                default:
                    break;
            }
            
        }
        /* tcpip modem*/

        public void TCPDataReceived(byte[] packet, int bytesRead)
        {
            // Copies only the bytes actually read, because the caller's buffer may be reused and
            // may hold stale bytes past bytesRead.
            var data = packet.Take(bytesRead).ToArray();
            fifo.Enqueue(data);

        }

        // service procedures
        int ReadAll()
        {
            bool popok;
            int dataLen;
            byte[] data;
            do
            {
                popok = fifo.TryDequeue(out data);
                // TryDequeue leaves data null on an empty queue, so this break is the normal exit.
                if (data == null) break;
                dataLen = data.Length;
                if (RXdataLen + dataLen < dataReceived.Length)
                {
                    System.Array.Copy(data, 0, dataReceived, RXdataLen, dataLen);
                    RXdataLen += dataLen;
                }
            } while (popok == true);
            string s = System.Text.Encoding.ASCII.GetString(dataReceived, 0, RXdataLen);
            System.Console.Write(s);
            if(s.Contains("bytes received"))
            {
                resultText = string.Copy(s);
                SetText(resultText); 
            }
            return RXdataLen;
        }

        /// <summary>
        /// Discards everything buffered so far, including chunks still waiting in the queue.
        /// </summary>
        void ReadExisting()
        {
            ReadAll();
            RXdataLen = 0;
        }

        /// <summary>
        /// Waits up to 50 x 100 ms for a line ending in CR and returns the text before the CR, or
        /// null on timeout. The byte after the CR is assumed to be LF and is dropped as well.
        /// </summary>
        string ReadLine()
        {
            int i;
            int n = 0; // counter of useless characters
            bool found = false;
            string result = null;
            for (int retryCount = 0; retryCount < 50; retryCount++)
            {
                ReadAll();
                if (RXdataLen > 0)
                {
                    for (i = 0; i < RXdataLen; i++)
                    {
                        if (found)
                        {
                            // Shifts the bytes that follow the line to the front so they stay
                            // buffered for the next read. Example: "OK\r\nC" gives n = 4, so 'C'
                            // moves to index 0 and RXdataLen becomes 1.
                            dataReceived[i - n] = dataReceived[i];
                        }
                        else if (dataReceived[i] == 0x0D)
                        {
                            result = System.Text.Encoding.ASCII.GetString(dataReceived, 0, i);
                            found = true;
                            // For the same "OK\r\nC" buffer, the CR is at i = 2, so n = 3. The
                            // loop then also copies the LF at i = 3 down to index 0, and the one
                            // extra removed by RXdataLen -= n later is what finally drops it.
                            n = i + 1; // +1 for useless character 0x0A
                        }
                    }
                    RXdataLen -= n;

                }
                if (n > 0) break;
                Thread.Sleep(100);
            }
            return result;
        }

        /// <summary>
        /// Waits up to 50 x 100 ms (about 5 s) for n bytes. Returns them and shifts the rest to the
        /// front, or returns null on timeout.
        /// </summary>
        byte[] ReadBytes(int n)
        {
            int i;
            byte[] result = null;
            for (int retryCount = 0; retryCount < 50; retryCount++)
            {
                ReadAll();
                if (RXdataLen >= n)
                {
                    result = dataReceived.Take(n).ToArray();
                    RXdataLen -= n;
                    if (RXdataLen > 0)
                    {
                        for (i = 0; i < RXdataLen; i++)
                        {
                            dataReceived[i] = dataReceived[i + n];
                        }
                    }
                    break;
                }
                Thread.Sleep(100);
            }
            return result;
        }
        // image sender

        byte CheckSum(byte[] seq)
        {
            byte sum = 0;
            for (int i = 0; i < seq.Length; i++)
            {
                sum = (byte)(sum + seq[i]);
            }
            return sum;
        }

        /// <summary>
        /// Big-endian split, high byte first, as XMODEM-CRC sends the CRC. Example: 0x1234 gives {
        /// 0x12, 0x34 }.
        /// </summary>
        byte[] UShortToBytes(ushort val)
        {
            byte hB = (byte)(val / 256);
            byte lB = (byte)(val % 256);
            return new byte[2] { hB, lB };
        }

        // Permanently aborts send / receive of XMODEM file (regardless of current XMODEM state).
        private void Abort()
        {
            CurrentState = States.Inactive;

            TerminateSend = true;
            SenderInitialized = false;
            Aborted = true;
            FWUpdateStatus = 0;
        }

        /// <summary>
        /// Packet Terminology
        /// </summary>

        // Configurable packet size variable.
        private int _Packet128NominalSize = 128;

        // Configurable packet size variable.
        private int _Packet1024NominalSize = 1024;

        public byte EndOfFileByteToSend = (byte) XMODEM_FullDotNET.ControlCharacters.EOT;    

        // At this many consecutive NAKs or sender realized bad connection (no more than MaxSenderRetries allowed).  Modify to suit needs.
        public int MaxSenderRetries = 10;     

        // The 16 bit CRC (Initialized all zeros by default to always be compatible with CRCs that make use of this approach),
        // typically held at the end of the 128 or 1024 byte packet.
        private CRC16CCITT CRC = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros);
    
        // Keeps track of the packet to send to remote host at any one time, especially useful for retry purposes.
        private byte[] DataPacketToSend = null;
    
        // Keeps track if the central core was successful in sending a packet (for the sender on the block level).
        private bool PacketSuccessfullySent = false;
    
        // Keeps track of how many consecutive block level retries were requested by the remote host (no more than MaxSenderRetries allowed).
        private int _SenderConsecutiveRetryAttempts = 0;
    
        // Keeps track of what block number we are to send next.
        private int _BlockNumToSend = 1;

        // Allow for aborted send (or receive) of data before it has been sent (or received) in its entirety.
        private bool TerminateSend = false;

        // Denotes whether or not the sender was successful in ending the data stream with the remote host.
        private bool EndOfFileAcknowledgementReceived = false;

        // Used internally to indicate for sure if the Send core was started, since the receiver core could be engaged at any time
        // (regardless of whether the Send core was Initialized) following an XMODEM file timeout.
        private bool SenderInitialized = false;

        // Used internally to indicate that another key was pressed at the right time (before a packet was sent fully) to signal 
        // that the sender wished to cancel the current data transfer sequence.
        private bool Aborted = false;

        /// <summary>
        /// Sends header, block number, its complement, data and check bytes, then waits for one
        /// reply. It repeats until ACK, the retry limit, or termination. If PacketSuccessfullySent
        /// is still false on return, the packet failed.
        /// </summary>
        private void TransmitPacket()
        {

            // Send the CRC either 1 or 2 bytes depending on whether we are using an XMODEM variant employing CRC.
            byte[] CRCBytesToTransmit;

            if (_Variant == Variants.XModemChecksum)
                CRCBytesToTransmit = new byte[1] { CheckSum(DataPacketToSend) };
            else
            {
                // We are using XMODEM CRC or XMODEM 1K variant.

                ushort CRCChecksum = CRC.ComputeChecksum(DataPacketToSend);
                CRCBytesToTransmit = UShortToBytes(CRCChecksum);
            }

            int PacketSize = 0;
            byte header;

            // Header byte 2 is STX for 1024-byte blocks and 1 is SOH for 128-byte blocks.
            if (_Variant == BootloaderForm.Variants.XModem1K) PacketSize = 2; else PacketSize = 1;
            header = Convert.ToByte(PacketSize);

            PacketSuccessfullySent = false;
            while (!PacketSuccessfullySent && _SenderConsecutiveRetryAttempts < MaxSenderRetries && !TerminateSend)
            {
                // Block numbers wrap modulo 256 through the byte cast. Example: block 257 is sent
                // as 0x01 with complement 0xFE.
                tcpip_write(new byte[3] { header, (byte)_BlockNumToSend, (byte)(255 - _BlockNumToSend) },3);
                tcpip_write(DataPacketToSend, DataPacketToSend.Length);
                // The state is set before the check bytes go out, so a reply that arrives quickly
                // is still read as a reply to the packet.
                CurrentState = States.SenderPacketSent;
                tcpip_write(CRCBytesToTransmit, CRCBytesToTransmit.Length);
                // A NAK, any other byte or a timeout in WaitOne counts toward MaxSenderRetries, and
                // the loop resends the same packet.
                WaitOne();
                CurrentState = States.SenderAlertForPossibleCancellation;
            }
        }
        private void SendStatusChangedEventCallback(int totalbytes)
        {
            modem_SendStatusChangedEvent(this, totalbytes);
        }

        /// <summary>
        /// Reads one reply byte, allowing up to 3 ReadBytes timeouts (about 15 s). It clears
        /// whatever else arrived and acts on the byte according to CurrentState. Bytes that do not
        /// fit the state are ignored, except after a packet, where anything but ACK, or no byte
        /// at all, is a retry.
        /// </summary>
        private void WaitOne()
        {
            int n = 0;
            while (true)
            {
                var req = ReadBytes(1);
                if (req == null)
                {
                    n++;
                    if(n < 3)
                        continue;
                    {
                        System.Console.WriteLine("W1: 0");
                        SetText("W1 timeout");
                        if (CurrentState == States.SenderPacketSent) _SenderConsecutiveRetryAttempts++;
                    }
                }
                else
                {
                    string oldstate = CurrentState.ToString("F");
                    System.Console.WriteLine("W1: {0:x2} L{1} {2}", req[0], req.Length, oldstate);
                    // Drops anything after the reply byte. This keeps duplicate 'C' or NAK bytes
                    // from being taken as the reply to the next packet.
                    ReadExisting();
                    // process packets
                    switch (CurrentState)
                    {
                        case States.SenderAwaitingFileInitiation:
                            if (req[0] == 'C') // CRC ready
                            {
                                // 'C' from the receiver asks for the CRC variant; NAK asks for the
                                // checksum variant. XModem1K is never chosen here, so 128-byte
                                // packets are used.
                                _Variant = Variants.XModemCRC;
                                CurrentState = States.SenderAlertForPossibleCancellation;
                                System.Console.WriteLine("XmodemCRC");
                                FWUpdateStatus = 1;
                            }
                            else if (req[0] == 0x15) // NAK
                            {
                                _Variant = Variants.XModemChecksum;
                                CurrentState = States.SenderAlertForPossibleCancellation;
                                System.Console.WriteLine("XmodemChecksum");
                                FWUpdateStatus = 1;
                            }
                            break;
                        case States.SenderPacketSent:
                            if (req[0] == 0x06) // ACK
                            {
                                _SenderConsecutiveRetryAttempts = 0;
                                PacketSuccessfullySent = true;
                                System.Console.WriteLine("Packet {0} ACK", _BlockNumToSend);
                                // The block number advances only on ACK, so a retransmission after
                                // NAK reuses the same number.
                                _BlockNumToSend++;
                                if (FWUpdateStatus < 2) FWUpdateStatus = 2;
                            }
                            else // NAK or a stray byte
                            {
                                _SenderConsecutiveRetryAttempts++;
                                System.Console.WriteLine("Packet {0} NAK {1}", _BlockNumToSend, _SenderConsecutiveRetryAttempts);
                            }
                            break;
                        case States.SenderAwaitingEndOfFileConfirmation:
                            if (FWUpdateStatus < 3) FWUpdateStatus = 3;
                            if (req[0] == 0x06) // ACK
                            {
                                EndOfFileAcknowledgementReceived = true;
                                Abort();
                            }
                            break;
                    }


                }
                break;


            }
        }



        /// <summary>
        /// Given a data buffer, transmit the data using the configured XMODEM protocol 
        /// configuration variant.
        /// </summary>
        public int Send(byte[] dataToSend = null)
        {
            // Counter for XMODEM dataToSend block size.  This will go through X cycles of the loop, putting the number read
            // up to this point in a temporary area, and then copying that to an outgoing XMODEM packet in the
            // XMODEM packet queue (composed of the 128 or 1024 - byte block - 128 typical for traditional XMODEM).
            int CurrBlockSize = 0;

            // The following assignment is a convenience taken with the assumption that the bulk of the data-to-send will be larger than the amount needed
            // to span one XMODEM packet.  Useful if we need to reset the CurrBlockSize due to a failed / missed transmission.
            int TotalBytesSent = 0;

            // The following assignment is a convenience taken with the assumption that the bulk of the data-to-send will be larger than the amount needed
            // to span one XMODEM packet.  Useful if we need to reset the BytesSentPartial due to a failed / missed transmission.
            int TotalBytesSentPartial = 0;

            // This is what the block characters will be initialized to (if bandwidth is lower than block size)
            byte ByteToInitializeWith = (byte)XMODEM_FullDotNET.ControlCharacters.SUB;

            // The value passed in is a byte array with a defined length.  
            // But the expected transmission value is either 128 or 1024.  
            // To compensate for any mismatch we set the appropriate size 
            // here and take care of the mismatch by array copying an empty
            // byte array of correct dimensions tailored to the variant into the
            // test-send byte array.

            int SetByteArrSize;
            // The template is always 1024 bytes so that it can pad either packet size. Only the
            // first 128 or 1024 bytes are copied.
            SetByteArrSize = _Packet1024NominalSize;
            // This is what a byte array of the correct size will be initialized to.  It is easier to do
            // an Array Copy operation to a new byte array with the correct dimensions (order of 1024 
            // elements) than do iterative loops through the byte arrays.
            byte[] TempByteTemplate = new byte[SetByteArrSize];

            // Construct the empty and appropriately filled byte array.
            for (int i = 0; i < TempByteTemplate.Length; i++) TempByteTemplate[i] = ByteToInitializeWith;



            // Activate Sender
            SenderInitialized = true;
            CurrentState = States.SenderAwaitingFileInitiation;
            
            // Old replies are cleared first so that a stale byte is not taken as the receiver's
            // 'C' or NAK.
            ReadExisting(); // clear receive buffer
            
            WaitOne(); // wait CRC or NAK

            // Initiate send, stream data when "recipient" readies...
            if ((dataToSend != null) && (!Aborted))
            {

                // Reset the state variable for how many bytes were sent in the last iteration to zero.
                int BytesSentLastIteration = 0;

                // Send sets SenderInitialized to true just above, so this return can happen only
                // if WaitOne's handling ended in Abort.
                if (!SenderInitialized)
                {
                    SetText("Sender not inited");
                    System.Console.WriteLine("Sender not inited");
                    return 0;
                }

                // dataToSend loop -- continue to send the data to client in question until finished.
                int idx = 0;
                while ((idx < dataToSend.Length) && (!TerminateSend))
                {
                    
                    if (DataPacketToSend == null) // If not, still working on current packet.
                    {
                        // Currently not working on a data packet.  Start new anew with a blank canvas.
                        if(_Variant == Variants.XModem1K) DataPacketToSend = new byte[_Packet1024NominalSize]; else DataPacketToSend = new byte[_Packet128NominalSize];
                        // Add the historical blank template to the new base and continue working in that.   
                        System.Array.Copy(TempByteTemplate, DataPacketToSend, DataPacketToSend.Length);
                    }

                    // Compute what is remaining for BOTH the data being transmitted AND the current XMODEM packet that we are assembling to send.
                    int RemainingToSend = dataToSend.Length - idx;
                    int RemainingInPacket;
    
                    RemainingInPacket = DataPacketToSend.Length - CurrBlockSize;
                    // The amount to send will be determined by what is most constrained by, so the amount remaining to send overall,
                    // or the amount constrained by the remainder of the current packet we are working to assemble to eventually
                    // send upon being ready to dispatch it.
                    int AmountToSend;
                    // Takes whichever is smaller. Example: with 1000 bytes left overall and 28
                    // left in a 128-byte packet, 28 are copied.
                    if (RemainingInPacket < RemainingToSend) AmountToSend = RemainingInPacket; else AmountToSend = RemainingToSend;

                    System.Array.Copy(dataToSend, idx, DataPacketToSend, CurrBlockSize, AmountToSend);

                    // Store the amount actually put into the XMODEM packet in progress (may be partial if we ran out first).
                    CurrBlockSize += AmountToSend;

                    // Store the amount actually sent from the original send data source (file, byte array, etc.) 
                    // in this local procedure.
                    idx += AmountToSend;

                    // Store the number actually sent back to the calling procedure that initiated the send.  
                    // This is the number that will be returned.
                    TotalBytesSentPartial += AmountToSend;


                    // Following is similar to the check originally present on the 128 - byte XMODEM header.
                    // Check if we are ready to send the current packet and initiate dispatch of
                    // the 128 or 1024 byte block plus appropriate headers.
                    if (!(CurrBlockSize < DataPacketToSend.Length))
                    {
                        TransmitPacket();
                        if (PacketSuccessfullySent)
                        {
                            // headers, followed by CRC, and then accumulate accordingly.
                            TotalBytesSent += AmountToSend;
                            
                            // This is for the block that we accumulate over multiple
                            // iterations if we cannot accomplish what we need to in 
                            // one iteration here.
                            BytesSentLastIteration += AmountToSend;

                            // Reset the local tracking variable for how many bytes are in the packet waiting to send eventually, so we can assemble the next one.
                            CurrBlockSize = 0;
                            DataPacketToSend = null;

                            // Progress shows bytes acknowledged so far, and the progress bar's
                            // Maximum was set to the file size. A short last packet is still in
                            // CurrBlockSize when the loop ends.
                            SendStatusChangedEventCallback(TotalBytesSent);
                        }
                        else if (!TerminateSend)
                        {
                            SetText("TooManyRetries in XM");
                            System.Console.WriteLine("TooManyRetries");
                            break;
                        }
                    }
                }
                if (!TerminateSend)
                {

                    // Send last packet
                    if (CurrBlockSize > 0)
                    {
                        TransmitPacket();
                        // A packet left unacknowledged, this last one or the one the loop gave up
                        // on, ends the send without EOT.
                        if (!PacketSuccessfullySent) Abort();
                        TotalBytesSent += CurrBlockSize;
                    }

                    CurrentState = States.SenderAwaitingEndOfFileConfirmation;

                    int retries = 0;
                    // EOT is sent up to MaxSenderRetries + 1 times, each followed by a single
                    // reply wait.
                    while ((!EndOfFileAcknowledgementReceived) && (retries <= MaxSenderRetries) && !TerminateSend)
                    {
                        tcpip_write(new byte[1] { EndOfFileByteToSend }, 1);
                        retries++;
                        WaitOne();
                    }
                    // Receiver has acknowledged the EOF
                    if (EndOfFileAcknowledgementReceived)
                    {
                        Abort(); // That ends it.
                        System.Console.WriteLine("EOF ACK");
                        FWUpdateStatus = 5;
                        return TotalBytesSentPartial;
                    }
                    else
                    {
                        Abort(); // That ends it.
                        System.Console.WriteLine("TooManyRetries E");
                        return 0; // zero sent
                    }
                
                }
            }
            System.Console.WriteLine("Send END");
            return 0; // zero sent
        }

        private void tcpipBootloaderTask()
        {
            string str;
            int retryCount = 0;
            try
            {
                // The file is read before any device command, so a bad path fails without touching
                // the remote device.
                byte[] fwdata = System.IO.File.ReadAllBytes(textBox1.Text); // read firmware file
               
                ReadExisting(); // clear buffer
                StartBootloader(fwdata.Length); // initialize progress bar state
                // AT#LOAD=0 switches the remote device into loader mode. Up to 8 lines that lack
                // "OK", such as echoes, are skipped. A null (timeout) or a ninth such line ends the
                // task as failed, and the "OK" reply starts the XMODEM send.
                tcpipWrite("AT#LOAD=0\r"); // send AT command
                while(true)
                {
                    str = ReadLine(); // read echo
                    if(str == null)
                    {

                    }
                    else if (!str.Contains("OK"))
                    {
                        if (str != null)
                        {
                            retryCount++;
                            if (retryCount < 8) continue;
                        }
                        SetText("NO AT#LOAD answer:" + str);//timeout
                        break;
                    }
                    else
                    {
                        ReadExisting(); // clear buffer
                        SetText("Sending file, please wait...");
                        int count = Send(fwdata);
                        Console.WriteLine("Send exit {0} FWU_STA {1}", count, FWUpdateStatus);
                        // The pause lets the device send its closing text, which ReadAll shows
                        // when it contains "bytes received", before the buffer is cleared.
                        Thread.Sleep(2000);
                        ReadExisting(); // clear buffer
                        if (FWUpdateStatus == 5)
                        {
                            tcpipWrite("AT+R\r");
                            Console.WriteLine("Reboot remote device");
                            retryCount = 0;
                            while (true)
                            {
                                str = ReadLine(); // read echo
                                if (str == null) // read echo
                                {
                                    retryCount++;
                                    if (retryCount < 4) continue;
                                    SetText("NO AT+R answer");
                                }
                                else if (!str.Contains("OK"))
                                {
                                    if (str != null)
                                    {
                                        retryCount++;
                                        if (retryCount < 4) continue;
                                    }
                                    SetText("NO AT+R answer:" + str);
                                }
                                break;
                            }
                        }   
                        FinishTransfer();
                        if(FWUpdateStatus == 5)
                        {
                            FWUpdateStatus = 0;
                            SetText("Firmware update successful");
                            cf.signalStrengthUpdate(0); // reset signal level indicator
                            // After a successful update the device reboots, so the connection is
                            // closed here.
                            cf.CloseConnection();
                        }
                        FWUpdateStatus = 0;
                        return;
                    }
                    
                    break;
                }
                Console.WriteLine("TCP FW Update timeout");
                StopTransfer();
                SetText("Firmware update failed");
            }
            catch (Exception ex)
            {
                running = false;
                // A window closed with OK to the abort question has no status bar left.
                try { SetText(ex.Message); } catch (InvalidOperationException) { }
            }
        }

        private void bootloaderTask()
        {
            try
            {
                if (cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_USB)
                {
                    // The terminal's own port object is closed and a fresh port is opened at 9600
                    // 8N1 for the transfer. For type 1 the port name is saved first because the
                    // port is being closed.
                    cf.SerialConn.Close();
                    comPort = new SerialPort(cf.ComPort, 9600, Parity.None, 8, StopBits.One);
                }
                else if (cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
                {
                    string bkpPort = cf.SerialConn.PortName;
                    cf.SerialConn.Close();
                    comPort = new SerialPort(bkpPort, 9600, Parity.None, 8, StopBits.One);
                }
                modem = new XMODEM_FullDotNET(comPort, XMODEM_FullDotNET.Variants.XModemCRC, 26, 4);
                modem.SendStatusChangedEvent += new SendStatusChangedEventHandler(modem_SendStatusChangedEvent);
                modem.ReceiverTimeoutMillisec = 5000;
                modem.SenderPacketRetryTimeoutMillisec = 5000;
                modem.SendInactivityTimeoutMillisec = 15000;
                // ReadTo below waits no longer than the sender waits for its receiver.
                comPort.ReadTimeout = modem.SendInactivityTimeoutMillisec;

                byte[] fwdata = System.IO.File.ReadAllBytes(textBox1.Text);
                SetText("Wait for connect... " + cf.GetConnectionName());
                if (!comPort.IsOpen) 
                {
                    openedLocally = true;
                    comPort.Open(); 
                }
                comPort.DiscardInBuffer();
                StartBootloader(fwdata.Length);
                comPort.Write("AT#LOAD=0\r");
                comPort.DiscardInBuffer();
                // Order matters: wait for OK to AT#LOAD, then for the loader's 'C' before XMODEM
                // starts, so the first packet is not sent before the receiver is ready. ReadTo
                // throws on timeout, and the catch then reports it.
                comPort.ReadTo("OK");
                Thread.Sleep(50);
                comPort.DiscardInBuffer();
                comPort.ReadTo("C");

                SetText("Sending file, please wait...");
                StartTransfer();
                int count = modem.Send(fwdata);
                SetText(count + " bytes sent.");
                if (modem.TerminationReason == XMODEM_FullDotNET.TerminationReasonEnum.EndOfFile)
                {
                    SetText("File transfer successful (" + count + " bytes sent). Restarting device ...");
                    Thread.Sleep(1000);
                    comPort.DiscardInBuffer();
                    comPort.Write("AT+R\r");
                    
                    if(cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_USB)
                    {
                        comPort.ReadTo("OK");
                        Thread.Sleep(100);
                        comPort.DiscardInBuffer();
                    }else if(cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
                    {                      
                        // On this link the modem is escaped to command mode with "+++", surrounded
                        // by guard pauses, then hung up with ATH. Each command is sent twice in
                        // case the first is missed.
                        Thread.Sleep(2000);
                        comPort.DiscardInBuffer();
                        comPort.Write("+++");
                        Thread.Sleep(2000);
                        comPort.DiscardInBuffer();
                        comPort.Write("+++");
                        Thread.Sleep(2000);
                        comPort.DiscardInBuffer();
                        comPort.Write("ATH\r");
                        Thread.Sleep(2000);
                        comPort.Write("ATH\r");
                        comPort.ReadTo("OK");
                        Thread.Sleep(100);
                        comPort.DiscardInBuffer();
                        cf.ConnectionStateChanedEventCallback(TerminalForm.ConnectionState.Offline);  
                    }  
                    comPort.Close();
                    SetText("Update Finished");
                    cf.CloseConnection();
                }
                else
                {
                    SetText("File transfer error: " + modem.TerminationReason);
                    comPort.Close();
                    cf.CloseConnection();
                }
                StopTransfer();
            }
            catch (Exception ex)
            {
                running = false;
                // The terminal's port was closed above, so its connection ends too, as after a
                // transfer.
                if (comPort != null) comPort.Close();
                cf.CloseConnection();
                // A window closed with OK to the abort question has no status bar left.
                try { SetText(ex.Message); } catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Local variant: reboots with AT+R, waits for the bootloader banner and prompt, then
        /// selects upload with "b". No code shown calls it.
        /// </summary>
        private void bootloaderTaskLocal()
        {
            try
            {
                comPort = new SerialPort(cf.ComPort, 9600, Parity.None, 8, StopBits.One);
                
                modem = new XMODEM_FullDotNET(comPort, XMODEM_FullDotNET.Variants.XModemCRC, 26, 4);
                modem.SendStatusChangedEvent += new SendStatusChangedEventHandler(modem_SendStatusChangedEvent);

                byte[] fwdata = System.IO.File.ReadAllBytes(textBox1.Text);
                SetText("Wait for bootloader... "+ cf.ComPort);
                comPort.Open();
                comPort.ReadExisting();
                StartBootloader(fwdata.Length);
                
                comPort.Write("AT+R\r");                
                comPort.ReadTo("Bootloader 0v9");
                Thread.Sleep(50);
                comPort.ReadExisting();
                comPort.ReadTo(".");
                comPort.Write("b");

                SetText("Sending file, please wait...");
                StartTransfer();
                int count = modem.Send(fwdata);
                comPort.Close();
                SetText(count + " bytes sent.");
                if (modem.TerminationReason == XMODEM_FullDotNET.TerminationReasonEnum.EndOfFile)
                {
                    SetText("File transfer successful (" + count + " bytes sent).");
                }
                else
                {
                    SetText("File transfer error: " + modem.TerminationReason);
                }
                StopTransfer();
            }
            catch (Exception ex)
            {
                SetText(ex.Message);
                running = false;
            }
        }

        private void StartTransfer()
        {
            if (this.InvokeRequired)
            {
                StartTransferThreadSafe d = new StartTransferThreadSafe(StartTransfer);
                this.Invoke(d);
            }
            else
            {
                button2.Enabled = false;
            }
        }

        private void StopTransfer()
        {
            if (this.InvokeRequired)
            {
                StopTransferThreadSafe d = new StopTransferThreadSafe(StopTransfer);
                this.Invoke(d);
            }
            else
            {
                button2.Text = "Upload";
                button2.Enabled = true;
                running = false;
            }
        }

        private void FinishTransfer()
        {
            if (this.InvokeRequired)
            {
                FinishTransferThreadSafe d = new FinishTransferThreadSafe(FinishTransfer);
                this.Invoke(d);
            }
            else
            {

                button2.Text = "Upload";
                // The upload button stays disabled after a TCP transfer because the connection is
                // closed. StopTransfer re-enables it.
                button2.Enabled = false;
                running = false;
            }
        }

        private void modem_SendStatusChangedEvent(object sender, int status)
        {
            if (this.InvokeRequired)
            {
                modem_SendStatusChangedEventThreadSafe d = new modem_SendStatusChangedEventThreadSafe(modem_SendStatusChangedEvent);
                this.Invoke(d, new object[] { sender, status});
            }
            else
            {
                // Throws if status is above the Maximum set in StartBootloader.
                progressBar1.Value = status;
            }
        }
        /// <summary>
        /// Designer-wired close handler that releases the port only when this form opened it and
        /// the close was not cancelled.
        /// </summary>
        private void BootloaderForm_FormClosing_1(object sender, FormClosingEventArgs e)
        {
            if (e.Cancel) return;
            if (comPort != null)
            {
                try
                {
                    if (openedLocally) comPort.Close();
                }
                catch (Exception)
                {

                }
            } 
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(13, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(286, 20);
            this.textBox1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(13, 49);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(286, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(312, 11);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(76, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Browse";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(312, 49);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Upload";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 90);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(400, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(36, 17);
            this.toolStripStatusLabel1.Text = "ready";
            // 
            // BootloaderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 112);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.textBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BootloaderForm";
            this.Text = "Firmware update";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BootloaderForm_FormClosing_1);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
