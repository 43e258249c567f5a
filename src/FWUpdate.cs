namespace UniTerm
{
    using System;
    using System.Collections.Concurrent;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Net.Sockets;
	using System.Text;
    using System.Threading;
	using System.Windows.Forms;
	


	public class FWUpdate
	{

		BatchConfigForm bcf;
        

		XMODEM_FullDotNET modem;
		SerialPort comPort;
		private bool running = false;
		bool openedLocally = false;
		private Thread t;

		public NetworkStream ns;
		XMODEM_FullDotNET tcpmodem;

		public int FWUpdateStatus = 0;
		public string resultText = "";

		private ConcurrentQueue<byte[]> fifo = new ConcurrentQueue<byte[]>();
		private byte[] dataReceived = new byte[4096];
		private int RXdataLen = 0;

		System.Text.Encoding eIsoLatin1 = System.Text.Encoding.GetEncoding(28591);

		private int _Packet128NominalSize = 128;   // Xmodem standard for packet size with mono-directional XModem, XModem-CRC and XModem-Checksum transfers
		private int _Packet1024NominalSize = 1024; // Xmodem standard for XModem-1K packet size variant
		public byte EndOfFileByteToSend = 0x04;      // Xmodem standard for 'End Of File' byte
		public int MaxSenderRetries = 10;
		private CRC16CCITT CRC = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros);
		private byte[] DataPacketToSend = null;
		private bool PacketSuccessfullySent = false;
		private int _SenderConsecutiveRetryAttempts = 0;
		private int _BlockNumToSend = 1; // Xmodem standard for first transmission block = 0x1
		private bool TerminateSend = false;  // Force a 'Sender abortion' waiting state
		private bool EndOfFileAcknowledgementReceived = false;
		private bool SenderInitialized = false;
		private bool Aborted = false;


		private delegate void SetTextThreadSafe(string message);

		public enum States
		{
			Inactive,
			ReceiverFileInitiation,
			ReceiverHeaderSearch,
			ReceiverBlockNumSearch,
			ReceiverBlockNumComplementSearch,
			ReceiverDataBytesSearch,
			ReceiverErrorCheckSearch,
			SenderAwaitingFileInitiation,
			SenderPacketSent,
			SenderAlertForPossibleCancellation,
			SenderAwaitingEndOfFileConfirmation
		}
		private States CurrentState;


		public enum Variants
		{
			XModemChecksum,
			XModemCRC,
			XModem1K
		}
		private Variants _Variant;

		public int FWUpdateFileLength;

		public FWUpdate(BatchConfigForm ConnForm)
		{
			bcf = ConnForm;
		}

		private void SetText(string message)
		{
			bcf.LogAddCR(message, Color.Black);
		}

		public bool isRunning()
		{
			return(running);
		}

		public void stop()
		{
			if (running)
			{
				if(comPort != null)
				{
					try
					{
						if (comPort.IsOpen)
							comPort.Close();
					}
					catch (Exception) { }
				}
			}
			// Throws if no task thread was ever started, since t is then null.
			t.Abort();
		}

		public void serial_upload()
		{

			if (running)
			{
				bcf.LogAddCR("Abort CSD FW upload", Color.Gray);
				if(comPort != null)
				{
					try
					{
						if (openedLocally)
								comPort.Close();
					}
					catch (Exception) { }
				}
				t.Abort();
			}
			else
			{
				bcf.LogAddCR("CSD FW upload", Color.Gray);
				t = new Thread(bootloaderTask);
				t.Start();
			}
		}


		private void tcpip_write(byte[] data, int size)
		{
			try
			{
				NetworkStream ns = bcf.TcpConn.GetStream();
				ns.BeginWrite(data, 0, size, new System.AsyncCallback(bcf.WriteCallback), bcf.TcpConn);
			}
			catch (Exception) { }
		}

		private void tcpipWrite(String s)
		{
			byte[] toSent = System.Text.Encoding.ASCII.GetBytes(s);
			tcpip_write(toSent, toSent.Length);
		}

		public void tcpip_upload()
		{
			FWUpdateStatus = 0;
			bcf.LogAddCR("TCP FW upload", Color.Gray);
			ns = bcf.TcpConn.GetStream();

			if (running)
			{
			}
			else
			{
				t = new Thread(tcpipBootloaderTask);
				t.Start();
			}
		}

		public void TCPDataReceived(byte[] packet, int bytesRead)
		{

			var dataReceivedA = packet.Take(bytesRead).ToArray();
			System.Console.WriteLine("TCP FWUP RX["+bytesRead+"]:" + eIsoLatin1.GetString(packet,0,bytesRead));
            
			fifo.Enqueue(dataReceivedA);
		}


		private int ReadAll()
		{
			bool result;
			int n;
			byte[] arr;

			do
			{
				// Draining stops at the first empty dequeue; arr is null then, which ends the loop
				// before result is checked.
				result = fifo.TryDequeue(out arr);
				if (arr == null)
					break;
				n = arr.Length;
				// A chunk that would fill the 4096-byte buffer is dropped whole, not truncated, so
				// bytes can be lost while data keeps arriving without being consumed.
				if (RXdataLen + n < dataReceived.Length)
				{
					Array.Copy(arr, 0, dataReceived, RXdataLen, n);
					RXdataLen += n;
				}
			} while (result);

			string str1 = System.Text.Encoding.ASCII.GetString(dataReceived, 0, RXdataLen);
			System.Console.Write(str1);
			// The accumulated text is scanned on every call, so the same "bytes received" report
			// may be logged more than once until the buffer is cleared.
			if (str1.Contains("bytes received"))
			{
				resultText = String.Copy(str1);
				SetText(resultText);

			}
			return RXdataLen;
		}

		private void ReadExisting()
		{
			ReadAll();
			RXdataLen = 0;
		}

		private string ReadLine()
		{
			int toCopy, ofs = 0;
			bool found = false;
			String retS = null;

			// read up to 5s
			for (var x = 0; x < 50; x++)
			{

				ReadAll();

				if (RXdataLen > 0)
				{
					// move CR+ and store that substring
					for (toCopy = 0; toCopy < RXdataLen; toCopy++)
					{
						if (found)
						{
							dataReceived[toCopy - ofs] = dataReceived[toCopy];
						}
						else
						{
							if (dataReceived[toCopy] == 13) // CR found - ignore if first passed 
							{
								retS = System.Text.Encoding.ASCII.GetString(dataReceived, 0, toCopy);
								found = true;
								ofs = toCopy + 1;
							}
						}
					}
					RXdataLen -= ofs;
				}

				// ofs stays 0 until a CR is seen, so the loop polls every 100 ms for at most 50
				// rounds (about 5 s) and then returns null.
				if (ofs > 0) break;

				System.Threading.Thread.Sleep(100);
			}

			return retS;

		}

		private byte[] ReadBytes(int n)
		{
			int toCopy;
			bool found = false;
			byte[] retS = null;

			// read up to 5s
			for (var x = 0; x < 50; x++)
			{

				ReadAll();

				// Returns null if fewer than n bytes have arrived within about 5 s (50 polls at
				// 100 ms).
				if (RXdataLen >= n)
				{
					// store the first n bytes and move the rest down
					retS = dataReceived.Take(n).ToArray();
					found = true;
					RXdataLen -= n;
					if (RXdataLen > 0)
					{
						for (toCopy = 0; toCopy < RXdataLen; toCopy++)
						{
							// Shifts the bytes after the first n to the front; the source index
							// stays below the old length, so it never reads past filled data.
							dataReceived[toCopy] = dataReceived[toCopy + n];
						}
					}
				}

				if (found) break;

				System.Threading.Thread.Sleep(100);
			}

			return retS;

		}


		private byte CheckSum(byte[] seq)
		{
			byte checksum = 0;
			for (int i = 0; i < seq.Length; i++)
			{
				// The byte sum wraps modulo 256, e.g. 0xFF + 0x02 gives 0x01.
				checksum += seq[i];
			}
			return checksum;
		}

		private byte[] UShortToBytes(ushort val)
		{
			// The CRC is sent high byte first, e.g. 0x1234 gives { 0x12, 0x34 }.
			byte high = (byte)(val / 0x100);
			byte low = (byte)(val % 0x100);
			return new byte[2] { high, low };
		}


		/// <summary>
		/// Resets the sender to idle and stops all send loops through TerminateSend; FWUpdateStatus
		/// returns to 0, so Send sets 4 after calling this.
		/// </summary>
		private void Abort()
		{
			CurrentState = States.Inactive;
			TerminateSend = true;
			SenderInitialized = false;
			Aborted = true;
			FWUpdateStatus = 0;
		}

		private void TransmitPacket()
		{
			byte[] packetChecksum;

			if (_Variant == Variants.XModemChecksum)
				packetChecksum = new byte[] { CheckSum(DataPacketToSend) };
			else // Use CRC
			{
				ushort crc = CRC.ComputeChecksum(DataPacketToSend);
				packetChecksum = UShortToBytes(crc);
			}

			byte headerByte;
			if (_Variant == Variants.XModem1K)
				headerByte = 0x02;
			else
				headerByte = 0x01;

			PacketSuccessfullySent = false;


			// Each pass sends header, data and checksum, then waits for exactly one response byte;
			// a NAK, any other byte or a timeout raises the retry count.
			while (!PacketSuccessfullySent && _SenderConsecutiveRetryAttempts < MaxSenderRetries && !TerminateSend)
			{
				// Send header
				tcpip_write(new byte[3] { headerByte, (byte)_BlockNumToSend, (byte)(255 - _BlockNumToSend) }, 3);

				// Send packet
				tcpip_write(DataPacketToSend, DataPacketToSend.Length);

				// Send checksum (and await acknowledgement)
				CurrentState = States.SenderPacketSent;
				tcpip_write(packetChecksum, packetChecksum.Length);
				WaitOne();
				CurrentState = States.SenderAlertForPossibleCancellation; // Reset state to inform sender a new packet is about to be sent
			}
		}

		private void modem_SendStatusChangedEvent(object sender, int status)
		{
			bcf.modem_SendStatusChangedEvent(sender, status);
		}

		private delegate void modem_SendStatusChangedEventThreadSafe(object sender, int status);

		private void SendStatusChangedEventCallback(int totalbytes)
		{
			modem_SendStatusChangedEvent(this, totalbytes);
		}

		/// <summary>
		/// Sender state machine normally waits on this method to process
		/// incoming bytes, including acknowledgements. This method checks for
		/// acknowledgements and keeps waiting until it sees a response.
		/// </summary>
		private void WaitOne()
		{
			byte[] input;
			int rep = 0;

			while (true)
			{
				// Each ReadBytes call waits up to about 5 s, so three empty reads give roughly 15
				// s before a timeout is logged; after a packet it counts as a retry.
				input = ReadBytes(1);

				if (input == null)
				{
					rep++;
					if (rep < 3) continue;
					System.Console.WriteLine("W1: 0");
					SetText("W1 timeout");
					if (CurrentState == States.SenderPacketSent) _SenderConsecutiveRetryAttempts++;
				}
				else
				{
					string CurrentStateS = CurrentState.ToString("F");
					System.Console.WriteLine("W1: {0:x2} L{1} {2}", input[0], input.Length, CurrentStateS);

					// Everything after the first response byte is discarded, so only one byte per
					// wait is ever interpreted.
					ReadExisting();

					// Look for proper responses based on state
					switch (CurrentState)
					{
						case States.SenderAwaitingFileInitiation:
							// Possibly receive 'C' or 'NAK'
							if (input[0] == 'C')
							{
								_Variant = Variants.XModemCRC;
								CurrentState = States.SenderAlertForPossibleCancellation;
								System.Console.WriteLine("XmodemCRC");
								FWUpdateStatus = 1;
							}
							else if (input[0] == 0x15) // ASCII for 'NAK'
							{
								_Variant = Variants.XModemChecksum;
								CurrentState = States.SenderAlertForPossibleCancellation;
								System.Console.WriteLine("XmodemChecksum");
								FWUpdateStatus = 1;
							}
							break;

						case States.SenderPacketSent:
							if (input[0] == 0x06) // ASCII for 'ACK'
							{
								_SenderConsecutiveRetryAttempts = 0;
								PacketSuccessfullySent = true;
								System.Console.WriteLine("Packet {0} ACK", _BlockNumToSend);

								// The block number only advances on ACK; TransmitPacket casts it
								// to a byte, so after block 255 it wraps to 0 on the wire, with
								// 255 minus the number as the complement.
								_BlockNumToSend++;
								if (FWUpdateStatus < 2)
								{
									FWUpdateStatus = 2;
								}
							}
							else // ASCII for 'NAK', or a stray byte
							{
								// A NAK leaves PacketSuccessfullySent false, so TransmitPacket
								// resends the same block until MaxSenderRetries consecutive
								// failures are reached.
								_SenderConsecutiveRetryAttempts++;
								System.Console.WriteLine("Packet {0} NAK {1}", _BlockNumToSend, _SenderConsecutiveRetryAttempts);
							}
							break;

						case States.SenderAlertForPossibleCancellation:
							break;

						case States.SenderAwaitingEndOfFileConfirmation:
							// Status 3 marks that the receiver answered after the end-of-file
							// byte, even when the answer is not an ACK.
							if(FWUpdateStatus < 3)
							{
								FWUpdateStatus = 3;
							}
							if (input[0] == 0x06) // ASCII for 'ACK'
							{
								EndOfFileAcknowledgementReceived = true;
								Abort();
							}
							break;

						default:
							break;
					}

				}
				break;
			}

		}

		/// <summary>
		/// Called to accept a block of data to send
		/// </summary>
		/// <param name="dataToSend">dataToSend[in] data to send</param>
		/// <returns>size of the final partial packet on success, otherwise 0</returns>

		public int Send(byte[] dataToSend = null)
		{

			int bytesCopied = 0;
			int bytesSent = 0;
			int bytesSent1 = 0;
			byte[] part = null;

			// Initialize this if needed
			byte padding = 0x1A;
			int nominalPacketSize = _Packet1024NominalSize;
			part = new byte[nominalPacketSize];
			// Every new packet starts as a copy of this 0x1A-filled template, so a short last
			// block goes out padded to full size.
			for (int i = 0; i < part.Length; i++) part[i] = padding;

			SenderInitialized = true;
			CurrentState = States.SenderAwaitingFileInitiation;

			ReadExisting();

			// The first response byte chooses CRC ('C') or checksum (NAK); with any other byte the
			// state stays SenderAwaitingFileInitiation and _Variant keeps its earlier value.
			WaitOne(); // Check data to see if receiver wants to start transfer

			if (dataToSend != null && !Aborted)
			{
				int ofs = 0;
				if (!SenderInitialized)
				{
					SetText("Sender not inited");
					System.Console.WriteLine("Sender not inited");
					return 0;
				}

				while (ofs < dataToSend.Length && !TerminateSend)
				{
					if (DataPacketToSend == null)
					{
						if (_Variant == Variants.XModem1K)
							DataPacketToSend = new byte[_Packet1024NominalSize];
						else
							DataPacketToSend = new byte[_Packet128NominalSize];
						Array.Copy(part, DataPacketToSend, DataPacketToSend.Length);
					}

					int spaceAvailableToSend = dataToSend.Length - ofs;
					int remaining = DataPacketToSend.Length - bytesCopied;
					int left = (remaining < spaceAvailableToSend) ? remaining : spaceAvailableToSend;
					Array.Copy(dataToSend, ofs, DataPacketToSend, bytesCopied, left);
					bytesCopied += left;
					ofs += left;
					bytesSent += left;
					// A packet is only transmitted once full; the remainder (less than one packet)
					// is sent after the loop.
					if (bytesCopied >= DataPacketToSend.Length)
					{
						// Send ready to go packet
						TransmitPacket();
						if (PacketSuccessfullySent)
						{
							bytesSent1 += left;
							bytesSent += left;
							bytesCopied = 0;
							DataPacketToSend = null;
							SendStatusChangedEventCallback(bytesSent1);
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
					// Send remaining partially copied data packet
					if (bytesCopied > 0)
					{
						TransmitPacket();
						// A packet left unacknowledged, this last one or the one the loop gave up
						// on, ends the send without end-of-file.
						if (!PacketSuccessfullySent) Abort();
						bytesSent1 += bytesCopied;
					}

					// All data sent, send End-of-File marker
					CurrentState = States.SenderAwaitingEndOfFileConfirmation;

					int rep = 0;
					// The end-of-file byte is written at most MaxSenderRetries + 1 times (11 with
					// the default of 10), with one wait per write.
					while (!EndOfFileAcknowledgementReceived && !(rep > MaxSenderRetries) && !TerminateSend)
					{
						tcpip_write(new byte[1] { EndOfFileByteToSend }, 1);
						rep++;
						WaitOne(); // Await receiver acknowledgement that file was received okay
					}

					if (EndOfFileAcknowledgementReceived)
					{
						Abort();
						System.Console.WriteLine("EOF ACK");
						// Status 4 is what tcpipBootloaderTask checks before it restarts the
						// device with AT+R.
						FWUpdateStatus = 4;
						// bytesCopied is still the size of the last partial packet here; after an
						// exact multiple of the packet size it is 0, the same value as failure.
						return bytesCopied;
					}
					else
					{
						Abort();
						System.Console.WriteLine("TooManyRetries E");
						return 0;
					}
				}
			}
			System.Console.WriteLine("Send END");
			return 0;
		}



		void StartBootloader(int fileSize)
		{
			bcf.LogAddCR("Start update process - file length: " + fileSize, Color.Black);
			running = true;
			bcf.modem_SendStatusConfigEvent(this, fileSize);
		}

		void StartTransfer()
		{
			bcf.LogAddCR("Transfer started", Color.Black);
		}

		void StopTransfer(String msg)
		{
			running = false;
			bcf.LogAddCR("Transfer stopped " + msg, Color.Black);
		}

		void FinishTransfer()
		{
			running = false;
			bcf.LogAddCR("Transfer finished", Color.Black);
		}

		void tcpipBootloaderTask()
		{
			String retS;
			int rep = 0;

			if (ns == null)
			{
				bcf.LogAddCR("TCP: ns not set", Color.Red);
				return;
			}

			try
			{
				ns.Flush();

				// Grab the file we want to send 
				byte[] FWUpdateFileData = System.IO.File.ReadAllBytes(bcf.FWUPFileName);
				ReadExisting();

				FWUpdateFileLength = FWUpdateFileData.Length;
				StartBootloader(FWUpdateFileData.Length);

				FWUpdateStatus = 1;
				// The device must answer OK to AT#LOAD=0 before the XMODEM transfer starts; up to 8
				// non-OK lines are skipped.
				tcpipWrite("AT#LOAD=0\r");
				System.Threading.Thread.Sleep(10);
				while (true)
				{
					System.Threading.Thread.Sleep(20);
					retS = ReadLine();

					// No line within about 5 s ends the task with a timeout.
					if (retS == null)
						break;

					if (!retS.Contains("OK"))
					{
						if (retS != null)
						{
							rep++;
							if (rep < 8) continue;
						}
						SetText("NO AT#LOAD answer:" + retS);
						break;
					}

					// SEND FILE!!!
					ReadExisting();

					SetText("Sending file, please wait...");

					int totalBytesSent = Send(FWUpdateFileData);
					System.Console.WriteLine("Send exit {0} FWU_STA {1}", totalBytesSent, FWUpdateStatus);

					// The 2 s pause lets the device finish its report, which ReadAll logs when it
					// contains "bytes received".
					System.Threading.Thread.Sleep(2000);
					ReadExisting();

					if (FWUpdateStatus == 4)
					{

						// Time to restart the module
						tcpipWrite("AT+R\r");
						System.Console.WriteLine("Reboot remote device");

						rep = 0;
						while (true)
						{
							System.Threading.Thread.Sleep(20);
							retS = ReadLine();

							if (retS == null)
							{
								rep++;
								if (rep < 4) continue;
								SetText("NO AT+R answer");
							}
							else if (!retS.Contains("OK"))
							{
								if (retS != null)
								{
									rep++;
									if (rep < 4) continue;
								}
								SetText("NO AT+R answer:" + retS);
							}
							break;
						}
						// Status 5 is set whether or not AT+R got an OK answer.
						FWUpdateStatus = 5;
					}



					FinishTransfer();

					if (FWUpdateStatus == 5)
					{
						SetText("Firmware update successful");

						// The connection is only closed after a confirmed restart step; on failure it
						// is left open.
						bcf.CloseConnection();
					}
					else
						FWUpdateStatus = 6; // failed: the batch stops waiting

					return;
				}


				System.Console.WriteLine("TCP FW Update timeout");

				StopTransfer("- timeout");
				SetText("Firmware update failed");			
				FWUpdateStatus = 6;
			}
			catch (Exception ex)
			{
				// A firmware file that is missing or locked ends here, as the serial task does.
				SetText(ex.Message);
				running = false;
				FWUpdateStatus = 6;
			}
		}

		void bootloaderTask()
		{
			try
			{
				if (bcf.getConnType() == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
				{
					comPort = bcf.getModemConn();
					// The port is reopened with the same name at 9600 8N1, which the loader uses,
					// whatever the terminal settings were.
					String param = comPort.PortName;
					comPort.Close();
					comPort = new SerialPort(param, 9600, Parity.None, 8, StopBits.One);
				}
				else
				{
					return;
				}
				modem = new XMODEM_FullDotNET(comPort , XMODEM_FullDotNET.Variants.XModemCRC , 0x1A, 4);
				modem.SendStatusChangedEvent += new XMODEM_FullDotNET.SendStatusChangedEventHandler(modem_SendStatusChangedEvent);
				modem.ReceiverTimeoutMillisec = 5000;
				modem.SenderPacketRetryTimeoutMillisec = 5000;
				modem.SendInactivityTimeoutMillisec = 15000;
				// ReadTo below waits no longer than the sender waits for its receiver.
				comPort.ReadTimeout = modem.SendInactivityTimeoutMillisec;

				// Grab the file we want to send 
				byte[] FWUpdateFileData = System.IO.File.ReadAllBytes(bcf.FWUPFileName);

				// Requested to download		
				SetText("Wait for connect... ");

		if (!comPort.IsOpen)
		{
			openedLocally = true;
			comPort.Open();
		}
		comPort.DiscardInBuffer();
		StartBootloader(FWUpdateFileData.Length);
		comPort.Write("AT#LOAD=0\r");
		comPort.DiscardInBuffer();
		// ReadTo blocks until OK arrives or the port's read timeout raises an exception, which the
		// catch below turns into status 6.
		comPort.ReadTo("OK");
		System.Threading.Thread.Sleep(50);

		comPort.DiscardInBuffer();
			// Waits for the receiver's 'C', the XMODEM-CRC start request, before sending.
			comPort.ReadTo("C");


				SetText("Sending file, please wait...");

				StartTransfer();

				int TotalBytesSent = modem.Send(FWUpdateFileData);

				SetText(Convert.ToString(TotalBytesSent) + " bytes sent.");

			
				if (modem.TerminationReason == XMODEM_FullDotNET.TerminationReasonEnum.EndOfFile)
				{
					SetText("File transfer successful (" + TotalBytesSent + " bytes sent). Restarting device ...");
					// Port valid, time to restart the module
					System.Threading.Thread.Sleep(1000);
					comPort.DiscardInBuffer();
					comPort.Write("AT+R\r");

					if (!(FWUpdateStatus == 4))
					{
						FWUpdateStatus = 4;
					}


					if (bcf.getConnType() == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
					{
						// restart connection
						System.Threading.Thread.Sleep(2000);
						comPort.DiscardInBuffer();
						// Each "+++" escape sequence is surrounded by 2 s of silence, which it
						// needs to be recognised as a command rather than data.
						comPort.Write("+++");
						System.Threading.Thread.Sleep(2000);
						comPort.DiscardInBuffer();
						comPort.Write("+++");
						System.Threading.Thread.Sleep(2000);
						comPort.DiscardInBuffer();
						comPort.Write("AT" + "H" + "\r");
						System.Threading.Thread.Sleep(2000);
						comPort.Write("ATH" + "\r");
						comPort.ReadTo("OK");
                        System.Threading.Thread.Sleep(100);
                        comPort.DiscardInBuffer();
						bcf.ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
					}
						comPort.Close();
						SetText("Update Finished");
				}
				else
				{
					SetText("File transfer error: " + modem.TerminationReason);
					comPort.Close();
					FWUpdateStatus = 6;
				}

				StopTransfer(""+FWUpdateStatus);
			}
			catch (Exception ex)
			{
				SetText(ex.Message);
				running = false;
				FWUpdateStatus = 6;
				if (comPort != null) comPort.Close();
			}

			// Only a run without an exception that reached EndOfFile is promoted to status 5.
			if (FWUpdateStatus == 4)
				FWUpdateStatus = 5;
		}
	}
}
