/*
 * Sends a fixed list of AT commands through the terminal connection, one at a time, to write
 * configuration to a device. startSequence copies the command templates and sends step 0. Each
 * received chunk goes to cs_MessageReceivedEvent on the form's UI thread, where it is gathered
 * into CR-terminated lines. A line ending in OK or ERROR advances sequenceStep, fills the next
 * command from form controls and schedules it through stepTimer. A per-step sequenceTimer stops
 * the sequence when no answer comes, and stopSequence always hands the form back to the user.
 * Checkboxes cause some steps to be skipped, and subStep drives an escape sub-sequence for a
 * device that answers with a /?> prompt.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

using System.Drawing;    // Color.FromKnownColor
using System.Threading;  // Thread.Sleep
using System.Timers;         // Timer class in System.Timers namespace


// remove ambiguous references
using SerialPort = System.IO.Ports.SerialPort;
using Keys = System.Windows.Forms.Keys;
using Point = System.Drawing.Point;
using Timer = System.Timers.Timer;

using System.Linq;



namespace UniTerm
{
	public class ConfigureCmdSequence
	{
		TerminalForm cf = null;

		/// <summary>
		/// Command templates indexed by step number. Steps 2, 3, 4, 5, 7, 8 and 9 get values
		/// appended at run time, so every run starts from a fresh clone and appended text never
		/// piles up across runs.
		/// </summary>
		private string[] cmdListA = { "ATE0V1Q0", "ATI", "AT+CGDCONT=1,IP,", "AT#USERID=", "AT#PASSW=", "AT#TCPPORT=", "AT#SKTSAV", "AT+", "AT#RS485=", "AT+G", "AT&W", "AT+R" };
		/// <summary>
		/// Working copy for the current run, filled in step by step as earlier steps are
		/// acknowledged.
		/// </summary>
		private string[] cmdList;

		/// <summary>
		/// Static, so it is shared by every instance. It is set when a step's first OK or ERROR
		/// line is handled and cleared just before the next send, so further terminators for the
		/// same step cannot advance it twice.
		/// </summary>
		private static bool responseReceived = false;
		/// <summary>
		/// Received text not yet split into lines; a partial line stays here until its CR arrives
		/// in a later chunk.
		/// </summary>
		private static string lastResponseReceived = "";
		/// <summary>
		/// Holds TerminalForm.CmdState values cast to int; the numbered list below names the
		/// states.
		/// </summary>
		private int sequenceState = 0;
		private int sequenceStep = 0;
        /// <summary>
        /// 0 is the normal flow; 1 to 3 send /U, /V and /G each time the /?&gt; prompt shows, and 4
        /// waits for the device to print Exit.
        /// </summary>
        private int subStep = 0;
		private int sequenceCount = 0;
		/// <summary>
		/// Milliseconds allowed for one command's answer, chosen in startSequence from the
		/// connection type.
		/// </summary>
		private int stepTimeout = 5000;
		/// <summary>
		/// Step index that stepTimer sends when it fires.
		/// </summary>
		private int delayedStepId = 0;

// 0: idle
// 1: sequence ready to start
// 2: waiting for device response
// 3: delayed next step
// 4: finished
// 5: command returned error
// 6: sequence stopped
// 7: serial connection error
// 8: step timeout
// 9: file error
// 10: wait for connection
// 11: config status read timeout

		private bool cmdDebug = false;
        public int stepCount = 11;
		private System.Timers.Timer sequenceTimer;
		private System.Timers.Timer connectionTimeout;
		private System.Timers.Timer stepTimer;

		string[] resultList = { "OK\r", "ERROR\r" };
		string validResponse;
        string response;

        public bool GPRSOn;

		/// <summary>
		/// stepTimer gives a 100 ms pause before each following command, and connectionTimeout is
		/// created disabled with 10 s. sequenceTimer has no interval until SequenceSend sets one.
		/// </summary>
		public ConfigureCmdSequence(TerminalForm ConnForm)
		{
			cf = ConnForm;
			sequenceTimer = new System.Timers.Timer();
			sequenceTimer.Elapsed += new ElapsedEventHandler(sequenceTimer_Elapsed);

			stepTimer = new System.Timers.Timer();
			stepTimer.Interval = 100;
			stepTimer.Elapsed += new ElapsedEventHandler(stepTimer_Elapsed);

			connectionTimeout = new System.Timers.Timer(10000);
			connectionTimeout.Enabled = false;
			connectionTimeout.Elapsed += new ElapsedEventHandler(connectionTimeout_Elapsed);

		}

		/// <summary>
		/// State 3 counts as running as well, so a step waiting in stepTimer still blocks a new
		/// start.
		/// </summary>
		public bool isRunning() 
		{
			return ((sequenceState == (int)TerminalForm.CmdState.started) || (sequenceState == 3));
		}

        public void onStop()
        {
            cf.enableUserActions();
        }

//*** StartSequence 	---------------------------------------------------------
		public void startSequence()
		{
			try 
			{
				if (!isRunning() && cf != null) {
					cmdList = (string[])cmdListA.Clone();

					// Connection types not listed keep whatever stepTimeout was last set, 5000 at
					// first.
					switch (cf.ConnType) {
					case (int)TerminalForm.CONN_TYPE.CONN_USB: stepTimeout = 5000; break;
					case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT: stepTimeout = 10000; break;
					case (int)TerminalForm.CONN_TYPE.CONN_GPRS: stepTimeout = 15000; break;
					}

					cf.StatusUpdate("Configuring device");
					sequenceStep = 0; sequenceState = (int)TerminalForm.CmdState.idle; subStep = 0;
					lastResponseReceived = "";
					Thread.Sleep(10);
					SequenceSend(sequenceStep);
				}
			}
			catch (Exception ez)
			{
			 cf.StatusUpdate(ez.Message);
            }
		} //END--- StartSequence ------------------------------------------------

//* Stop sequence actions ------------------------------------------------------
        public void stopSequence()
		{
			if (isRunning())
			{
				sequenceState = (int)TerminalForm.CmdState.terminating;
				sequenceTimer.Enabled = false;
			} // sequence is running, so idle the state
			ReadStatusEnd("");
		} //* END - Stop sequence actions ----------------------------------------

	/// <summary>
	/// Returns false when sn is past the end of cmdList or when sending throws; the exception text
	/// then goes to the status label.
	/// </summary>
	private bool SequenceSend(int sn)
	{
		int tmo = 0;
		sequenceCount = cmdList.Length;

		if (sn < sequenceCount)
		{
			try
			{
				string msg = cmdList[sn] + "\r";

				tmo = stepTimeout;
				// The check reads the sequenceStep field, not sn. Step 11 is the AT+R command,
				// which gets 15 s on USB.
				if (sequenceStep == 11 && cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_USB) { // reboot command
					tmo = 15000;
					Console.WriteLine("Extended timeout for reboot: " + tmo);
				}
				// Floor of 200 ms, so a tiny configured timeout cannot fire before any reply could
				// arrive.
				if (tmo < 200) tmo = 200;

				sequenceTimer.Interval = tmo;
				sequenceTimer.Start();

				validResponse = "OK";				
				lastResponseReceived = "";
				sequenceState = (int)TerminalForm.CmdState.started;

				// The flag is cleared before the send, so a quick reply handled on the UI thread
				// is taken as the answer to this step.
				responseReceived = false;
				cf.ConnSendMessage(msg);
				Thread.Sleep(50);
				return true;
			}
			catch (Exception ex) {
				SetStatusText(ex.Message);
			}
		}
		return false;
	} // END SequenceSend


	private void stepTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		// AutoReset is left at its default, so disabling here makes this a one-shot delay for
		// every scheduled step.
		stepTimer.Enabled = false;
		stepTimer.Stop();
		SequenceSend(delayedStepId);
	} // STOP stepTimer_Elapsed

	public void delayedSequenceSend(int sn)
	{
		delayedStepId = sn;
		stepTimer.Start();
		stepTimer.Enabled = true;
	} // STOP delayedSequenceSend 


	/// <summary>
	/// True when s1 is a case-insensitive prefix of s2, e.g. ("ERROR", "error 3") is true and
	/// ("ERROR", "ERR") is false.
	/// </summary>
	public bool myEquals(string s1, string s2)
	{
		int l1 = s1.Length;
		if (s2.Length < l1) return false; // s1 has more characters than s2
		else return String.Equals(s1,s2.Substring(0,l1),StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Timer-free entry point for all device output. Calls from other threads are re-run through
	/// cf.Invoke, so the parsing below always runs on the form's thread.
	/// </summary>
	public void cs_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
	{
		if(cf.InvokeRequired)
		{
			cs_MessageReceivedEventThreadSafe b = new cs_MessageReceivedEventThreadSafe(cs_MessageReceivedEvent);
			cf.Invoke(b, new object[] { sender, e });
			return;
		}

		string msg = e.Message;
		if(cf.maskParityRx) msg = cf.RemoveParity(e.Message);

		if (cmdDebug) cf.LogAdd("RX[" + msg.Length + "]:" + msg.Replace("\r","<CR>").Replace("\n","<LF>"), Color.Green, false);

		Thread.Sleep(1);

		// Output arriving while no step is in progress is only logged (when debugging) and
		// otherwise dropped.
		if (sequenceState != (int)TerminalForm.CmdState.started) return; // No active sequence

// Processing valid response state
		string validResponseLocal = "OK";
		lastResponseReceived += msg.Replace("\n","");

		if (cmdDebug) cf.LogAdd("LR[" + lastResponseReceived.Length + "]:" + lastResponseReceived.Replace("\r","<CR>").Replace("\n","<LF>"), Color.Green, false);
		

		if (subStep == 4)
		{
			// Finish rebooting process
			if(lastResponseReceived.Contains("Exit\r")) // Device exit configure mode and reboot
			{ validResponseLocal = "Exit"; }
		}


		if (subStep > 0)
		{
			// We are finishing configuration process normally
			if (lastResponseReceived.EndsWith("/?>")) // Device is in configuration mode
			{
				switch (subStep)	// Send next configuration command
				{
				// The port text is prefixed with five zeros and passed to Unescaper.Right with
				// length 5.
				case 1: cf.ConnSendMessage("/U" + Unescaper.Right("00000" + cf.textBoxIPPortNumber.Text.Trim(),5) ); subStep++; break;
				case 2:	cf.ConnSendMessage("/V"); subStep++; break;
				case 3:	cf.ConnSendMessage("/G"); subStep++; break;
				}
				lastResponseReceived = lastResponseReceived.Replace("/?>","").Replace("/V\r","");
			}
			else
			{ // Not in configuration mode
				lastResponseReceived = lastResponseReceived.Replace("/V\r","");
			}
		}
		else
		{
			// The device did not exit configure mode, this looks like a second escape
			if (lastResponseReceived.Contains("/?>"))
			{
				// The prompt is not removed here, so it remains in the buffer for later chunks.
				cf.ConnSendMessage("/G");
			}
		}




		// At step 11 a bootloader banner is the expected reboot and is rewritten as a success
		// line. At any other step it aborts the sequence.
		if(lastResponseReceived.StartsWith("Bootloader"))
		{
			if(sequenceStep == 11) { // if it's the reboot command,
				lastResponseReceived = "OK\r";	// fake the response
			}
			else
			{
				cf.StatusUpdate("ERROR: Device is rebooting now");
				stopSequence();
			}
		}

		// Breaks strings into lines
		while (lastResponseReceived.Contains('\r'))
		{
			// Takes one CR-terminated line at a time and keeps the rest. With buffer "ATI\rWM-E
			// x\rOK\r", three passes handle "ATI", "WM-E x" and "OK".
			char[] delim = { '\r' };
			string[] arrCMD = lastResponseReceived.Split(delim, 2); // recv 2 substrings

			string lastLine = arrCMD[0].Trim();
			if (cmdDebug) cf.LogAdd("SP:" + sequenceStep + " IN:" + e.Message.Length + " LB:" + lastResponseReceived.Length + " SP:" + arrCMD.Length 
			                        + " [" + lastResponseReceived.Replace("\r","<CR>").Replace("\n","<LF>") +  "]\r\n", Color.Black,false);

			if (lastLine.Length > 0)
			{
                if (String.Equals(validResponseLocal, Unescaper.Right(lastLine, validResponseLocal.Length), StringComparison.OrdinalIgnoreCase))
                {
					// A step is counted only once. A duplicate OK before the next send falls
					// through without effect.
					if (!responseReceived)
                    {
						responseReceived = true;
                        sequenceStep++;
						if (cmdDebug) cf.LogAdd("SP+:" + lastLine.Length + ":" + lastLine, Color.Black,false);

                        if (sequenceStep < sequenceCount)
                        {
							try
							{ cf.progressBarWriteConfig.Value = sequenceStep; }
							catch (ArgumentOutOfRangeException) { }

						// The loop re-runs the switch after each skip, so several optional steps
						// can be passed over in one go. The break after the switch ends it once a
						// step to send is found.
						while (true)
						{
						switch (sequenceStep) 
						{ 
						case 2:
							if (!cf.checkBoxGPRS.Checked)
							{
								cmdList[sequenceStep] += "";
							}
							else 
							{
								cmdList[sequenceStep] += cf.textBoxAPNName.Text.Trim();
							}
							break;
						// Without APN authentication the step jumps from 3 to 5 (skipping user and
						// password). If the port change is also off, case 5 moves it on to 6,
						// AT#SKTSAV, which is sent as it is.
						case 3: 
							if (cf.checkBoxAPNAuthReq.Checked) 
							{	cmdList[sequenceStep] += cf.textBoxAPNUser.Text.Trim();
								cmdList[sequenceStep+1] += cf.textBoxAPNPass.Text.Trim();
							}
							else 
							{ sequenceStep += 2; 
							Console.Write("Skip APN auth parameters"); continue; 
							}
							break;
						case 5:
							if (!cf.checkBoxChangePort.Checked) 
							{ sequenceStep ++; 
							Console.Write("Skip IP port setting"); continue; 
							}
							cmdList[sequenceStep] += cf.textBoxIPPortNumber.Text.Trim(); 
							break;
						case 7: 
							if (cf.checkBoxModBaud.Checked)
							{ 
								string nr8 = cf.listBoxBaud.Text; 
								string bits = cf.listBoxFraming.Text; 
								if (bits.Equals("8,N,1")) { nr8 += ",8N1"; }
								else if (bits.Equals("7,E,1")) { nr8 += ",7E1"; }
								Settings.Port wPort = new Settings.Port(nr8);

								cmdList[sequenceStep] += wPort.getWMECmd();

								// Over USB the baud command is sent at once and the local port
								// switches speed. The input buffer is cleared before and after the
								// switch to drop output garbled by the speed change.
								if (cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_USB) { // switch speed only on serial connection
									cf.ConnSendMessage(cmdList[sequenceStep] + "\r");
									Thread.Sleep(100);
									cf.SerialConn.DiscardInBuffer();
									cf.SerialConn.BaudRate = wPort.getBaudrate();
									cf.SpeedComboBox.Text = "" + cf.SerialConn.BaudRate;						
									Thread.Sleep(100);
									cf.SerialConn.DiscardInBuffer();
									// The scheduled send then becomes a bare AT, which checks that
									// the device answers at the new speed.
									cmdList[sequenceStep] = "AT";
								} 

							}
							else 
							{ sequenceStep++; 
							continue; }
							break;
						case 8:
							if (cf.listBoxRS485.SelectedIndex < 0) { sequenceStep++; continue; }
							string rs = cf.listBoxRS485.Text;
							// "Disable" gives AT#RS485=0; any other choice appends its first
							// character.
							cmdList[sequenceStep] += (rs == "Disable" ? "0" : ""+rs[0] );
							break;
						case 9: 
							if (cf.checkBoxGPRS.Checked)
							{
								cmdList[sequenceStep] += "1";
							}
							else 
							{
								cmdList[sequenceStep] += "0";
							} 
							break;
						// Off USB, falseOKTimer is started for the reboot command.
						case 11: if (cf.ConnType != (int)TerminalForm.CONN_TYPE.CONN_USB){	cf.falseOKTimer.Start(); } break; // device does not rspond on this 
						}
						break;
						}

							delayedSequenceSend(sequenceStep);
                        }
                        else
                        {
							// Reached after the last step is acknowledged: the sequence stops and
							// the connection is closed by timer.
							stopSequence();
							cf.closeConnTimer.Start();
							MessageBox.Show("Configuration finished. Device is restarting.", "Write Config");
                        }
                    }
				}
				else if (myEquals("ERROR", lastLine))
				{
					// An ERROR while sequenceStep is 5 in the normal flow starts the AT+W escape
					// instead of moving on. Leaving the line loop keeps the remaining text for the
					// prompt handling above.
					if (subStep == 0 && sequenceStep == 5)
					{ // first escape failed due to password on the port is set - escape with AT+W
						cf.ConnSendMessage("AT+W\r");
						Console.WriteLine("Start AT+W escape");
						subStep = 1;
						lastResponseReceived = (arrCMD.Length == 2) ? arrCMD[1] : "";
						break;
					}
					// Other errors still advance the sequence: the failing step's text is shown
					// and the next command goes out.
					cf.toolStripStatusLabel1.Text = lastResponseReceived;
					if (!responseReceived)
					{
						responseReceived = true;
						sequenceStep++;
						if (cmdDebug) cf.LogAdd("SP+E:" + lastLine.Length + ":" + lastLine, Color.Black, false);
						if (sequenceStep < sequenceCount)
						{
							cf.progressBarWriteConfig.Value = sequenceStep;
							delayedSequenceSend(sequenceStep);
						}
						else
						{
							stopSequence();
						}
					}
				}
				else if (myEquals("WM-E", lastLine))
				{
					switch (sequenceStep) 
					{
					case 1: cf.LogAdd("Version:    \t" + lastLine, Color.Black,true); break;
					}

				}
				else if (myEquals("+CGDCONT: 1,\"IP\",", lastLine))
				{
					// Skips the 17 characters of +CGDCONT: 1,"IP", and strips quotes, leaving the
					// APN name.
					string apn = lastLine.Substring(17).Replace("\"","");
					cf.LogAdd("APN name:     \t" + apn, Color.Black,true);
				}
				else
				{
					if (sequenceStep < cmdList.Length) {
						if (lastLine.Length > 0) {
							// The device's echo of the current command is ignored. Other lines not
							// starting with AT or / are logged with the step index.
							if ( String.Equals(cmdList[sequenceStep], Unescaper.Right(lastLine, cmdList[sequenceStep].Length), StringComparison.OrdinalIgnoreCase) ) {

							}
							else {
						if (!myEquals("AT", lastLine) ) if(lastLine[0] != '/') cf.LogAdd("[" + sequenceStep + "]" + lastLine, Color.Black,true);
							}
						}
					}
				}
			} 

			// Whatever follows the handled line becomes the buffer for the next pass; with no CR
			// left the loop ends.
			if (arrCMD.Length == 2) 
				lastResponseReceived = arrCMD[1];
			else 
				lastResponseReceived = "";
			if (cmdDebug) cf.LogAdd("SP: OUT: " + lastResponseReceived.Length, Color.Black,false);
		}

	}

	/// <summary>
	/// Marshalled to the UI thread like message handling. A State that is not a ConnectionState
	/// becomes null through the as-cast and is treated as not connected.
	/// </summary>
	public void sf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
	{
		if(cf.InvokeRequired)
		{
			sf_ConnectionStateChangedEventThreadSafe b = new sf_ConnectionStateChangedEventThreadSafe(sf_ConnectionStateChangedEvent);
			cf.Invoke(b, new object[] { sender, e });
			return;
		}

		if((e.State as TerminalForm.ConnectionState?) != TerminalForm.ConnectionState.Online)
		{ // we are not connected
			if (isRunning()) { // if sequence is running then stop it
				stopSequence();
				cf.StatusUpdate("");
			} else {
				// When idle, a disconnect leaves the state loaded if a command list exists from an
				// earlier run, otherwise idle.
				if(cmdList != null) {
					sequenceState = (int)TerminalForm.CmdState.loaded;
				} else {
					sequenceState = (int)TerminalForm.CmdState.idle;
				}
			}

		}
		else 
		 { 
			// Going online stops a pending connectionTimeout and starts the sequence if it was
			// waiting in the connecting state.
			if (connectionTimeout.Enabled) { 
				connectionTimeout.Enabled = false;
				if (sequenceState == (int)TerminalForm.CmdState.connecting) { // start sequence
					startSequence();
				}
			}
		}


		SetStatusText(e.Message);
		
	}

	private delegate void SetStatusTextThreadSafe(string message);
	private delegate void cs_MessageReceivedEventThreadSafe(object sender, MessageReceivedEventArgs e);
	private delegate void sf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
	private delegate void ReadStatusEndThreadSafe(string message);

	private void SetStatusText(string message)
	{
		if(cf.InvokeRequired)
		{
			SetStatusTextThreadSafe b = new SetStatusTextThreadSafe(SetStatusText);
			cf.Invoke(b, new object[] { message });
			return;
		}
		cf.toolStripStatusLabel1.Text = message;
		
	}

	/// <summary>
	/// Hides the progress bar and re-enables user actions, marshalled to the UI thread because
	/// stopSequence can be called from timer threads.
	/// </summary>
	private void ReadStatusEnd(string message)
	{
		if(cf.InvokeRequired)
		{
			ReadStatusEndThreadSafe b = new ReadStatusEndThreadSafe(ReadStatusEnd);
			cf.Invoke(b, new object[] { message });
			return;
		}
		cf.progressBarWriteConfig.Visible = false;
		cf.enableUserActions();		
	}

		private void connectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
		{
			connectionTimeout.Enabled = false;
			cf.StatusUpdate("Connection timeout");
			stopSequence();
		} // STOP connectionTimeout_Elapsed

		
	/// <summary>
	/// No answer within the step's interval. The state becomes timed_out, and the step number and
	/// the unparsed text are shown before stopping.
	/// </summary>
	private void sequenceTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		sequenceTimer.Enabled = false;
		sequenceState = (int)TerminalForm.CmdState.timed_out;
		cf.StatusUpdate("timeout " + sequenceStep + " reading: " + lastResponseReceived.Replace("\r","<CR>").Replace("\n","<LF>"));
		stopSequence();
	}

	}

  }
