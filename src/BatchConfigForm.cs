/*
 * Loads a list of remote devices into a grid and, on a background thread, visits each ticked row:
 * it opens a TCP connection or dials the device through a local serial modem, runs a fixed
 * read-status AT command sequence, then either writes configuration through a second AT command
 * sequence or runs a firmware upload, and writes a result into the row. Data received from the TCP
 * read callback or the serial reader goes through MessageReceivedEventCallback to
 * bcf_MessageReceivedEvent, which hands it to one sequence parser chosen by startedOperation. Each
 * parser moves to the next step on OK or ERROR and sends the next command after a 100 ms step
 * timer. Ending a sequence clears startedOperation, and the batch thread polls that in its sleep
 * loops. The settings to write come from processConfig, fed either once from a .cfg file or for
 * each row from the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Timers;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using System.IO;
using Timer = System.Timers.Timer;

namespace UniTerm
{
    /// <summary>
    /// Holds all UI, connection and batch state. The two nested sequence classes call back into it,
    /// and the configure sequence does so only through the static cf, which points to the most
    /// recently constructed form.
    /// </summary>
    public class BatchConfigForm : Form
    {
        /// <summary>
        /// Grid column of the Result cell: the grid has 14 columns, so 13 is the last one
        /// (colResult). A list line has no Select field, so there the Result is field 12.
        /// </summary>
        static int RESULT_IDX = 13;
        /// <summary>
        /// deviceToConfig skips cells with a lower index, so only grid columns 5 to 12 (GPRS On
        /// through New RS485 mode) turn into configuration commands.
        /// </summary>
        static int NEW_CFG_DATA_IDX = 5;
        /// <summary>
        /// Set by the constructor to the most recently built form. The configure sequence has no
        /// reference of its own and reaches the form only through this field; progressBarUpdate,
        /// doFWUpdate and ConnSendMessage also read it.
        /// </summary>
        private static BatchConfigForm cf = null;

        /// <summary>
        /// FeedConnectionStatus compares incoming characters one at a time against this text while
        /// dialing. The index keeps its position between received chunks, so "CONN" in one read and
        /// "ECT" in the next still complete the match; configureCSD resets it to 0 before each
        /// dial.
        /// </summary>
        static string ConnectStr = "CONNECT";
        static int ConnectParseIndex = 0;

        /// <summary>
        /// Matched the same way on the modem link in any state. A full match closes the connection,
        /// which ends the dialing wait in configureCSD as Offline.
        /// </summary>
        static string DisConnectStr = "NO CARRIER";
        static int DisConnectParseIndex = 0;

        /// <summary>
        /// Chosen by UpdateModeChange from the Update mode list, indexes 0 to 3 in declaration
        /// order. BatchThread uses it to decide which address fields to validate and which link to
        /// try first.
        /// </summary>
        private enum BATCH_MODE
        {
            ONLY_TCP,
            ONLY_CSD,
            TCP_FALLBACK_CSD,
            CSD_FALLBACK_TCP
        }
        /// <summary>
        /// The default matches list index 0, which setCFGMode and setFWUPMode both select.
        /// </summary>
        BATCH_MODE batch_mode = BATCH_MODE.ONLY_TCP;
        /// <summary>
        /// Decides how ConnSendMessage writes, how GetConnectionState and CloseConnection behave
        /// and which step timeouts the sequences use. Within this class it is assigned only
        /// CONN_SER_BOOT (by configureCSD) or CONN_GPRS (by configureTCP), each time before that
        /// link is opened.
        /// </summary>
        int ConnType = (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT; // Serial port
        /// <summary>
        /// Set by startBatchConfigButton_Click; BatchConfigForm_FormClosing aborts the thread if
        /// one exists.
        /// </summary>
        Thread batchThread = null;

        bool IPFirst = true;

        /// <summary>
        /// Updated by bcf_ConnectionStateChangedEvent only when the state differs from the last one
        /// seen. For the modem link GetConnectionState returns this value while the port is open,
        /// so the dialing loop in configureCSD waits on it. BatchThread and configureCSD also set
        /// it to Offline directly, without raising the event, so that the next Online or Dialing
        /// counts as a change.
        /// </summary>
        private TerminalForm.ConnectionState LastConnectionState = TerminalForm.ConnectionState.Offline; // keep track last connection state

        /// <summary>
        /// Selects which parser receives data: 1 read status, 2 configuration, 6 set by
        /// disconnectCSD, 0 none. bcf_MessageReceivedEvent and falseOKTimer_Elapsed dispatch only
        /// on 1 and 2. enableUserActions sets it back to 0 when a sequence ends, and configureTCP
        /// and configureCSD wait for that.
        /// </summary>
        public int startedOperation = 0; // started operation with timer

        /// <summary>
        /// Its interval is set to 5000 ms for the modem link or 10000 ms for TCP when a link goes
        /// Online, and it is stopped on Offline, Dialing, Disconnecting and by stopTimers.
        /// </summary>
        public Timer startReadTimer = new Timer();
        public Timer startConfigureTimer = new Timer();
        /// <summary>
        /// Used as a one-shot: its Elapsed handler stops it and feeds a synthetic "OK\r\n" to the
        /// active parser 1000 ms after it was started. The configure sequence starts it before the
        /// restart command on links other than USB, and the read sequence starts it on a SIM READY
        /// line; a real OK stops it in the read parser.
        /// </summary>
        public Timer falseOKTimer = new Timer();
        /// <summary>
        /// Started when the configure sequence finishes; stopTimers stops it.
        /// </summary>
        public Timer closeConnTimer = new Timer();

        /// <summary>
        /// Writes one configuration to a connected device by sending the twelve commands of
        /// cmdListA in order, adding values from the form's fields as each step comes up. A step
        /// ends when the parser sees OK or ERROR for it; the next command then goes out after the
        /// 100 ms step timer, and steps whose setting is not wanted are skipped. A step that gets
        /// no answer before the sequence timer elapses ends the run as timed out. configureTCP and
        /// configureCSD read the sequenceStep it reached afterwards, and 11 or more counts as
        /// success.
        /// </summary>
        public class batchConfigureCmdSequence
        {
            /// <summary>
            /// Static, so shared by every instance of this class but separate from the read-status
            /// class's field of the same name. It makes a command advance the step only once:
            /// SequenceSend clears it, the first OK or ERROR sets it, and later OK lines for the
            /// same command are ignored.
            /// </summary>
            private static bool responseReceived = false;
            /// <summary>
            /// Receive buffer: chunks are appended here until a CR ends a line. The line loop
            /// consumes whole lines and leaves any partial line for the next chunk, and
            /// SequenceSend clears it so leftovers from the previous command cannot complete the
            /// new one.
            /// </summary>
            private static string lastResponseReceived = "";

            // sequenceState
            // 0 Idle
            // 1 Configured
            // 2 Started
            // 3 Responded
            // 6 Aborted
            // 8 Timed out
            private string[] cmdList;
            /// <summary>
            /// Timeout for each command, restarted by SequenceSend with that step's interval; if it
            /// elapses the sequence is marked timed out and stopped.
            /// </summary>
            private Timer sequenceTimer;
            /// <summary>
            /// Elapses after 10000 ms and stops a sequence whose connection never came up; it
            /// starts disabled.
            /// </summary>
            private Timer connectionTimeout;
            /// <summary>
            /// Gap between the reply to one command and the sending of the next;
            /// delayedSequenceSend starts it and its handler sends.
            /// </summary>
            private Timer stepTimer;

            private string validResponse;
            private string response;

            public bool GPRSOn = false;

            /// <summary>
            /// Status method
            /// </summary>
            /// <returns>If the sequence is running</returns>
            public bool isRunning()
            {
                // The raw value 3 is the "Responded" state from the list above; terminating,
                // timed_out, loaded and idle all count as not running. configureTCP and
                // configureCSD poll this, so a sequence must leave the started state before the
                // batch moves on.
                return (sequenceState == (int)TerminalForm.CmdState.started || sequenceState == 3);
            }

            /// <summary>
            /// Called to stop the timers when sequence is stopped.
            /// </summary>
            public void onStop()
            {
                // enableUserActions also resets startedOperation to 0.
                sequenceTimer.Stop();
                cf.enableUserActions();
            }

            /// <summary>
            /// Sends the specified command in the list and setting the timeout. Starts the timer 
            /// and changes the state to Started.
            /// </summary>
            /// <param name="sn">Index in the cmdList array to send. </param>
            /// <returns>True if the command was sent, false if there was an exception.</returns>
            private bool SequenceSend(int sn)
            {
                int cmdTimeout = 0;
                // Refreshed on every send because startSequence replaces cmdList with a fresh
                // clone; the receive parser compares sequenceStep against this count.
                sequenceCount = cmdList.Length;

                // An index past the end sends nothing and returns false, leaving the timers and
                // the state as they were.
                if (sn < sequenceCount)
                {
                    string cmd;
                    try
                    {
                        // Only a CR ends the command; no LF is added.
                        cmd = cmdList[sn] + "\r";
                        cmdTimeout = stepTimeout;
                        // Step 11 is the restart command AT+R. On a USB link its timeout is raised
                        // to 15000 ms whatever stepTimeout is; on other links stepTimeout applies,
                        // e.g. 10000 ms on the modem link.
                        if (sequenceStep == 11 && cf.ConnType == (int)TerminalForm.CONN_TYPE.CONN_USB)
                        {
                            cmdTimeout = 15000; // extended timeout for reboot
                            System.Console.WriteLine("Extended timeout for reboot: " + cmdTimeout);
                        }
                        // A floor so a small stepTimeout cannot make the timer elapse before any
                        // reply could arrive; 150 becomes 200.
                        if (cmdTimeout < 200) cmdTimeout = 200;
                        sequenceTimer.Interval = cmdTimeout;
                        sequenceTimer.Start();
                        validResponse = "OK";
                        lastResponseReceived = "";
                        // Must be set before sending, because the receive parser drops all data
                        // while the state is anything but started.
                        sequenceState = (int)TerminalForm.CmdState.started;
                        cf.ConnSendMessage(cmd);
                        // Cleared here so the first OK or ERROR for this command advances the step
                        // exactly once.
                        responseReceived = false;
                        Thread.Sleep(50);
                        return true;
                    }
                    catch (Exception eex)
                    {
                        // The exception message goes to the log and the command timeout is
                        // cancelled; the stepTimer handler that calls this ignores the false
                        // result.
                        SetStatusText(eex.Message);
                        sequenceTimer.Stop();
                        return false;
                    }
                }
                return false;
            }


            /// <summary>
            /// Runs on a thread-pool thread. The timer is stopped first because System.Timers.Timer
            /// repeats by default, and without the stop the same command would be sent again every
            /// 100 ms.
            /// </summary>
            private void stepTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                stepTimer.Enabled = false;
                stepTimer.Stop();
                SequenceSend(delayedStepId);
            }

            /// <summary>
            /// Sends the command after the step delay
            /// </summary>
            /// <param name="sn">Index of the command to send</param>
            public void delayedSequenceSend(int sn)
            {
                // Stored before the timer starts so the elapsed handler sends this index.
                delayedStepId = sn;
                stepTimer.Start();
                stepTimer.Enabled = true;
            }

            /// <summary>
            /// Case-insensitive prefix test: true when s2 begins with s1. The length check returns
            /// false for a shorter s2 and keeps Substring from throwing, so myEquals("ERROR",
            /// "ERR") is false and myEquals("ok", "OK\r") is true; neither argument may be null.
            /// </summary>
            public bool myEquals(string s1, string s2)
            {
                int len = s1.Length;

                if (s2.Length < len) return false;

                return string.Equals(s1, s2.Substring(0, len), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Command templates by step: 0 ATE0V1Q0, 1 ATI, 2 APN, 3 user, 4 password, 5 TCP port,
            /// 6 AT#SKTSAV, 7 serial settings, 8 RS485, 9 GPRS on or off, 10 AT&amp;W, 11 AT+R.
            /// Steps 2, 3, 4, 5, 7, 8 and 9 get values appended at run time, so startSequence
            /// clones this array for each run and the templates stay unchanged from device to
            /// device.
            /// </summary>
            private string[] cmdListA = new string[] { 
                "ATE0V1Q0",
                "ATI",
                "AT+CGDCONT=1,IP,",
                "AT#USERID=",
                "AT#PASSW=",
                "AT#TCPPORT=",
                "AT#SKTSAV",
                "AT+",
                "AT#RS485=",
                "AT+G",
                "AT&W",
                "AT+R"
            };

            /// <summary>
            /// Values come from TerminalForm.CmdState plus the raw codes listed above; started and
            /// 3 mean running.
            /// </summary>
            private int sequenceState = 0;
            /// <summary>
            /// Index of the command being answered; the parser increments it, and skip cases add
            /// more. It is public because configureTCP and configureCSD read it after the sequence:
            /// 11 or more means the restart command was reached.
            /// </summary>
            public int sequenceStep = 0;
            /// <summary>
            /// 0 for normal parsing. 1 to 4 track the "/?&gt;" prompt dialog that AT+W opens after
            /// an ERROR at step 5: each prompt sends the next of "/U" with the port, "/V" and "/G",
            /// and at 4 a line ending in Exit completes the step.
            /// </summary>
            private int subStep = 0;
            private int sequenceCount = 0;

            /// <summary>
            /// startSequence replaces it by link type: 5000 ms for USB, 10000 ms for the modem,
            /// 15000 ms for TCP.
            /// </summary>
            private int stepTimeout = 5000;

            private int delayedStepId = 0;

            /// <summary>
            /// When true, every received chunk, the buffer and each parsed line are written to the
            /// log box and the log file.
            /// </summary>
            private bool cmdDebug = true;

            public int stepCount = 11;

            private string[] resultList = new string[] { 
                    "OK\r", 
                    "ERROR\r" };

            /// <summary>
            /// Evaluates the device response to the cmds sent
            /// </summary>
            /// <param name="sender">the object that sent the event</param>
            /// <param name="e">Message received</param>
            public void cs_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
            {

                // Data arrives on the TCP callback thread, the serial reader or the falseOKTimer
                // thread. Invoke runs this handler on the form's UI thread and blocks the caller
                // until parsing is done, so chunks are parsed one after another.
                if (BatchConfigForm.cf.InvokeRequired)
                {
                    cs_MessageReceivedEventThreadSafe f = new cs_MessageReceivedEventThreadSafe(cs_MessageReceivedEvent);
                    BatchConfigForm.cf.Invoke(f, new object[] { sender, e });
                }
                else
                {
                    string recvMsg = e.Message;
                    // maskParityRx defaults to true; RemoveParity clears bit 7 of each character,
                    // so a character with code 0xCB becomes 0x4B.
                    if (cf.maskParityRx) recvMsg = RemoveParity(e.Message);
                    if (cmdDebug) cf.LogAdd("RX[" + recvMsg.Length + "]:" + recvMsg.Replace("\r", "<CR>").Replace("\n", "<LF>"), Color.Green, false);

                    Thread.Sleep(1);
                    if (sequenceState == (int)TerminalForm.CmdState.started)
                    {
                        string successFlag = "OK";
                        // LFs are dropped and CR alone separates lines; appending lets a reply
                        // split over several reads be put back together.
                        lastResponseReceived += recvMsg.Replace("\n", "");

                        if (cmdDebug) cf.LogAdd("LR[" + lastResponseReceived.Length + "]:"
                            + lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>"),
                            Color.Green, false);

                        // Exit received flag
                        if (subStep == 4)
                        {
                            // Only after "/G" has been sent in the prompt dialog: the success
                            // marker then becomes "Exit", so a line ending in Exit completes step
                            // 5 in place of OK.
                            if (lastResponseReceived.Contains("Exit\r"))
                            {
                                successFlag = "Exit";
                            }
                        }

                        if (subStep > 0)
                        {
                            // In the dialog, each "/?>" prompt at the end of the buffer is
                            // answered with the next entry: at 1 "/U" plus IPPortNumber prefixed
                            // with "00000" and passed to Unescaper.Right with length 5, at 2 "/V",
                            // at 3 "/G". At 4 nothing more is sent and the step waits for Exit.
                            if (lastResponseReceived.EndsWith("/?>"))
                            {
                                switch (subStep)
                                {
                                    case 1:
                                        cf.ConnSendMessage("/U" + Unescaper.Right("00000" + cf.IPPortNumber, 5));
                                        subStep++;
                                        break;
                                    case 2:
                                        cf.ConnSendMessage("/V");
                                        subStep++;
                                        break;
                                    case 3:
                                        cf.ConnSendMessage("/G");
                                        subStep++;
                                        break;
                                }
                                // The prompt and the echoed "/V" are removed so neither is parsed
                                // as a reply line.
                                lastResponseReceived = lastResponseReceived.Replace("/?>", "").Replace("/V\r", "");
                            }
                            else
                            {
                                lastResponseReceived = lastResponseReceived.Replace("/V\r", "");
                            }
                        }
                        else
                        {
                            // Outside the dialog a prompt is answered with "/G" only, and the
                            // prompt text is left in the buffer.
                            if (lastResponseReceived.Contains("/?>"))
                            {
                                cf.ConnSendMessage("/G");
                            }
                        }

                        // Handle restart banners
                        if (lastResponseReceived.StartsWith("Bootloader"))
                        {
                            // A reboot banner at the start of the buffer during step 11 is turned
                            // into the OK for AT+R. At any other step the sequence is stopped, so
                            // configureTCP or configureCSD see a step below 11.
                            if (sequenceStep == 11)
                            {
                                lastResponseReceived = "OK\r";
                            }
                            else
                            {
                                cf.StatusUpdate("ERROR: Device is rebooting now");
                                stopSequence();
                            }
                        }

                        // Runs once per complete line; a trailing partial line has no CR and stays
                        // in the buffer for the next chunk.
                        while (lastResponseReceived.Contains('\r'))
                        {
                            char[] crSplitter = { '\r' };
                            // A count of 2 splits only at the first CR, e.g. "ATI\rWM-E\rOK\r"
                            // gives "ATI" and "WM-E\rOK\r"; the second part becomes the buffer at
                            // the end of the pass.
                            string[] ssCRS = lastResponseReceived.Split(crSplitter, 2);
                            string firstLine = ssCRS[0].Trim();


                            if (cmdDebug) cf.LogAdd("SP:" + sequenceStep +
                                " IN:" + e.Message.Length + " LB:" + lastResponseReceived.Length +
                                " SP:" + ssCRS.Length + " [" +
                                lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>") +
                                "]\r\n", Color.Black, false);

                            // Empty lines, such as the one between "\r\r", are still consumed but
                            // trigger nothing.
                            if (firstLine.Length > 0)
                            {
                                // The line counts as a success when the text Unescaper.Right
                                // returns for it, with the flag's length, equals the flag,
                                // ignoring case.
                                if (string.Equals(successFlag, Unescaper.Right(firstLine, successFlag.Length), StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!responseReceived)
                                    {
                                        responseReceived = true;
                                        // The step moves on before the switch below runs, so the
                                        // cases refer to the command about to go out, not the one
                                        // just answered.
                                        sequenceStep++;
                                        if (cmdDebug) cf.LogAdd("SP+:" + firstLine.Length + ":" + firstLine, Color.Black, false);

                                        // Next command
                                        if (sequenceStep < sequenceCount)
                                        {
                                            try
                                            {
                                                // progressBar1's maximum was set to the command
                                                // count in startSequence; a value past it throws
                                                // ArgumentOutOfRangeException, which Invoke passes
                                                // back here and the catch ignores.
                                                cf.progressBarUpdate(sequenceStep);
                                            }
                                            catch (ArgumentOutOfRangeException)
                                            {
                                            }

                                            // Loop for skipping: a case that skips advances
                                            // sequenceStep and uses continue to look at the new
                                            // step, and the break after the switch leaves with the
                                            // command to send. E.g. with no APN credentials and no
                                            // port setting, step 3 jumps to 5, step 5 moves to 6,
                                            // and AT#SKTSAV is sent next.
                                            while (true)
                                            {
                                                switch (sequenceStep)
                                                {
                                                    // Step 9 becomes AT+G1 when GPRS is on in the loaded
                                                    // settings and AT+G0 otherwise.
                                                    case 9:
                                                        if (cf.GPRS_Checked)
                                                        {
                                                            cmdList[sequenceStep] += "1";
                                                        }
                                                        else
                                                        {
                                                            cmdList[sequenceStep] += "0";
                                                        }
                                                        break;
                                                    // Before AT+R on any link but USB the false-OK timer
                                                    // starts. Its handler feeds OK into this parser 1000
                                                    // ms later, about 900 ms after the 100 ms step delay
                                                    // sends the command, so step 11 completes even
                                                    // without a reply.
                                                    case 11:
                                                        if (cf.ConnType != (int)TerminalForm.CONN_TYPE.CONN_USB)
                                                        {
                                                            cf.falseOKTimer.Start();
                                                        }
                                                        break;
                                                    // Without GPRS the template "AT+CGDCONT=1,IP," is
                                                    // sent with an empty APN.
                                                    case 2:
                                                        if (cf.GPRS_Checked)
                                                        {
                                                            cmdList[sequenceStep] += cf.cfgAPN;
                                                        }
                                                        else
                                                        {
                                                            cmdList[sequenceStep] += "";
                                                        }
                                                        break;
                                                    // With credentials the user is appended to step 3
                                                    // and the password to step 4 in one pass, which is
                                                    // why step 4 has no case of its own. Without them
                                                    // steps 3 and 4 are both skipped and the loop
                                                    // re-enters at step 5.
                                                    case 3:
                                                        if (cf.cfgGPRSAuth)
                                                        {
                                                            cmdList[sequenceStep] += cf.cfgUSER;
                                                            cmdList[sequenceStep+1] += cf.cfgPASS;
                                                        }
                                                        else
                                                        {
                                                            sequenceStep++;
                                                            sequenceStep++;
                                                            System.Console.Write("Skip APN auth parameters");
                                                            continue;
                                                        }
                                                        break;
                                                    // Without a port in the settings, step 6 is next; it
                                                    // has no case, so AT#SKTSAV goes out as it stands.
                                                    case 5:
                                                        if (!cf.cfgIPPort)
                                                        {
                                                            sequenceStep++;
                                                            System.Console.Write("Skip IP port setting");
                                                            continue;
                                                        }
                                                        cmdList[sequenceStep] += cf.IPPortNumber;
                                                        break;
                                                    case 7:
                                                        if (cf.cfgSerial)
                                                        {
                                                            // An RS485 value without a baud turns the
                                                            // serial step on too: only RS485 is sent.
                                                            if (cf.ExtBaud == "") { sequenceStep++; continue; }
                                                            // Baud and framing combine into one string, e.g.
                                                            // 4800 with "7,E,1" gives "4800,7E1", which is given
                                                            // to Settings.Port; its getWMECmd result completes
                                                            // the "AT+" template. Any framing other than the two
                                                            // listed leaves the baud as it is.
                                                            string cfgBaud = cf.ExtBaud;
                                                            string cfgFraming = cf.ExtFraming;
                                                            if (cfgFraming.Equals("8,N,1"))
                                                            {
                                                                cfgBaud += ",8N1";
                                                            }
                                                            else if (cfgFraming.Equals("7,E,1"))
                                                            {
                                                                cfgBaud += ",7E1";
                                                            }
                                                            Settings.Port cfgPort = new Settings.Port(cfgBaud);
                                                            cmdList[sequenceStep] += cfgPort.getWMECmd();
                                                        }
                                                        else
                                                        {
                                                            // Without serial settings step 7 and step 8 are both
                                                            // skipped and the loop re-enters at step 9, which
                                                            // always appends a value.
                                                            sequenceStep++;
                                                            sequenceStep++;
                                                            continue;
                                                        }
                                                        break;
                                                    case 8:
                                                        // Only the first character of RS485_Text is
                                                        // appended, e.g. "4" gives AT#RS485=4; processConfig
                                                        // assigns it only non-empty values and defaults it
                                                        // to "2". When RS485 is not set, step 8 is skipped
                                                        // and step 9 is next.
                                                        if (cf.RS485Mode_Checked)
                                                        {
                                                            string rs485param = cf.RS485_Text;
                                                            cmdList[sequenceStep] += rs485param[0].ToString();
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            sequenceStep++;
                                                            continue;
                                                        }
                                                }
                                                break;
                                            }
                                            // stepTimer sends the command after 100 ms, so this
                                            // handler returns to the UI thread without waiting.
                                            delayedSequenceSend(sequenceStep);
                                        }
                                        // Last command
                                        else
                                        {
                                            // Reached when step 11's OK makes sequenceStep 12.
                                            // stopSequence ends the running state, which releases
                                            // the wait in configureTCP or configureCSD, and the
                                            // false-OK timer is stopped in case the real OK came
                                            // first.
                                            stopSequence();
                                            sequenceTimer.Stop();
                                            if (cf.falseOKTimer.Enabled) cf.falseOKTimer.Stop();
                                            cf.closeConnTimer.Start();
                                            cf.LogAdd("Configuration finished. Device is restarting.", Color.Black, true);
                                        }
                                    }
                                }
                                else if (myEquals("ERROR", firstLine))
                                {

                                    // ERROR to the port command (step 5) switches to the "/?>"
                                    // prompt dialog through AT+W instead of advancing. The line is
                                    // consumed, then 'break' leaves the line loop and waits for
                                    // the prompt.
                                    if (subStep == 0 && sequenceStep == 5)
                                    {
                                        cf.ConnSendMessage("AT+W\r");
                                        System.Console.WriteLine("Start AT+W escape");
                                        subStep = 1;
                                        lastResponseReceived = (ssCRS.Length == 2) ? ssCRS[1] : "";
                                        break;
                                    }
                                    else
                                    {


                                        // Any other ERROR is logged and then advances the step
                                        // like an OK, so one refused setting does not stop the
                                        // sequence.
                                        cf.LogAdd(lastResponseReceived, Color.Gray, true);

                                        if (!responseReceived)
                                        {
                                            responseReceived = true;
                                            sequenceStep++;
                                            if (cmdDebug) cf.LogAdd("SP+E:" + firstLine.Length + ":" + firstLine, Color.Black, false);

                                            if (sequenceStep < sequenceCount)
                                            {
                                                cf.progressBarUpdate(sequenceStep);
                                                delayedSequenceSend(sequenceStep);
                                            }
                                            else
                                            {
                                                stopSequence();
                                            }
                                        }
                                    }
                                }
                                else if (myEquals("WM-E", firstLine))
                                {
                                    // Only the banner that answers ATI at step 1 is logged, as the
                                    // version.
                                    switch (sequenceStep)
                                    {
                                        case 1: // Version
                                            cf.LogAdd("Version:    \t" + firstLine, Color.Black, true);
                                            break;
                                    }
                                }
                                else if (myEquals("+CGDCONT: 1,\"IP\",", firstLine))
                                {
                                    // The prefix +CGDCONT: 1,"IP", is 17 characters long, so
                                    // Substring(17) leaves the APN and its quotes, which are then
                                    // removed; ,"internet" at the end gives internet.
                                    string newAPN = firstLine.Substring(17).Replace("\"", "");
                                    cf.LogAdd("APN name:     \t" + newAPN, Color.Black, true);
                                }
                                else
                                {

                                    // Lines not recognised above are logged with the step index,
                                    // except echoed commands starting with AT and dialog lines
                                    // starting with '/'.
                                    if (sequenceStep < cmdList.Length && firstLine.Length > 0)
                                    {
                                        if (string.Equals(cmdList[sequenceStep], Unescaper.Right(firstLine, successFlag.Length), StringComparison.OrdinalIgnoreCase))
                                        {
                                        }
                                        else
                                        {
                                            if (!myEquals("AT", firstLine) && (firstLine[0] != '/'))
                                                cf.LogAdd("[" + sequenceStep + "]" + firstLine, Color.Black, true);
                                        }
                                    }
                                }
                            }

                            // The text after the first CR becomes the buffer; when no CR is left
                            // the loop ends and waits for more data.
                            if (ssCRS.Length == 2)
                                lastResponseReceived = ssCRS[1];
                            else
                                lastResponseReceived = "";

                            if (cmdDebug) cf.LogAdd("SP: OUT: " + lastResponseReceived.Length, Color.Black, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Called when the connection state changes
            /// </summary>
            /// <param name="sendre">the object that sent the event</param>
            /// <param name="e">Connection State</param>

            public void sf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
            {
                // Make sure we're on the dispatcher thread
                if (cf.InvokeRequired)
                {
                    // Same marshalling onto the UI thread as in the receive handler.
                    sf_ConnectionStateChangedEventThreadSafe f = new sf_ConnectionStateChangedEventThreadSafe(sf_ConnectionStateChangedEvent);
                    cf.Invoke(f, new object[] { sender, e });
                }
                else
                {
                    // Online starts the sequence only if connectionTimeout is running and the
                    // state is connecting. Any other state stops a running sequence; a sequence
                    // that is not running becomes loaded when a command list exists, idle
                    // otherwise.
                    if (e.State == TerminalForm.ConnectionState.Online)
                    {
                        if (connectionTimeout.Enabled)
                        {
                            connectionTimeout.Enabled = false;
                            if (sequenceState == (int)TerminalForm.CmdState.connecting)
                            {
                                startSequence();
                            }
                        }
                    }
                    else
                    {
                        if (isRunning())
                        {
                            stopSequence();
                            cf.StatusUpdate(""); // Clear status bar
                        }
                        else
                        {
                            if (cmdList != null)
                            {
                                sequenceState = (int)TerminalForm.CmdState.loaded;
                            }
                            else
                            {
                                sequenceState = (int)TerminalForm.CmdState.idle;
                            }
                        }
                    }

                    // The state message is logged in grey in every case.
                    SetStatusText(e.Message);
                }
            }


            /// <summary>
            /// Writes to the log in grey from any thread by marshalling onto the UI thread.
            /// </summary>
            private void SetStatusText(string message)
            {
                if (cf.InvokeRequired)
                {
                    SetStatusTextThreadSafe f = new SetStatusTextThreadSafe(SetStatusText);
                    cf.Invoke(f, new object[] { message });
                }
                else
                {
                    cf.LogAdd(message, Color.Gray, true);
                }
            }

            /// <summary>
            /// Runs on the UI thread: it clears startedOperation through enableUserActions and
            /// stops the command timeout. The message argument is not used.
            /// </summary>
            private void ReadStatusEnd(string message)
            {
                if (cf.InvokeRequired)
                {
                    ReadStatusEndThreadSafe f = new ReadStatusEndThreadSafe(ReadStatusEnd);
                    cf.Invoke(f, new object[] { message });
                }
                else
                {
                    cf.enableUserActions();

                    sequenceTimer.Stop();

                    return;
                }
            }

            private void connectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
            {
                connectionTimeout.Enabled = false;
                cf.StatusUpdate("Connection timeout");
                stopSequence();
            }

            /// <summary>
            /// Sets timed_out before stopSequence, so isRunning is already false and stopSequence
            /// only ends the operation without the terminating state. sequenceStep keeps the step
            /// that timed out, e.g. a USB restart that never answers stays at 11, which
            /// configureTCP and configureCSD still count as success.
            /// </summary>
            private void sequenceTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                sequenceState = (int)TerminalForm.CmdState.timed_out;
                cf.StatusUpdate("timeout " + sequenceStep + " reading: " + 
                    lastResponseReceived.Replace("\r","<CR>").Replace("\n","<LF>"));
                stopSequence();
            }

            /// <summary>
            /// Builds the timers only; the form reference comes from the static cf, which the form
            /// constructor sets before creating this object.
            /// </summary>
            public batchConfigureCmdSequence()
            {
                sequenceTimer = new Timer();
                sequenceTimer.Elapsed += new ElapsedEventHandler(sequenceTimer_Elapsed);

                stepTimer = new Timer();
                stepTimer.Interval = 100; // Wait 100 ms between commands
                stepTimer.Elapsed += new ElapsedEventHandler(stepTimer_Elapsed);

                connectionTimeout = new Timer(10000); // connection timeout period
                connectionTimeout.Enabled = false;
                connectionTimeout.Elapsed += new ElapsedEventHandler(connectionTimeout_Elapsed);
            }

            public void startSequence()
            {
                try
                {
                    // A second start while running, or a start before any form exists, does
                    // nothing.
                    if (!isRunning() && cf != null)
                    {
                        cmdList = (string[])cmdListA.Clone();

                        // A link type not listed keeps the previous stepTimeout.
                        switch (cf.ConnType)
                        {
                            case (int)TerminalForm.CONN_TYPE.CONN_USB:
                                stepTimeout = 5000;
                                break;
                            case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT: // CSD
                                stepTimeout = 10000;
                                break;
                            case (int)TerminalForm.CONN_TYPE.CONN_GPRS: // TCP/IP
                                stepTimeout = 15000;
                                break;
                        }
                        // Sets progressBar1 to 0 of 12 before the first command.
                        cf.modem_SendStatusConfigEvent(this, cmdList.Length);
                        cf.StatusUpdate("Configuring device");
                        sequenceStep = 0;
                        // The state stays idle until SequenceSend marks it started, so data
                        // arriving in between is dropped.
                        sequenceState = (int)TerminalForm.CmdState.idle;
                        subStep = 0;
                        lastResponseReceived = "";
                        Thread.Sleep(10);
                        // The first command goes out at once, without the 100 ms step delay.
                        SequenceSend(sequenceStep);
                    }
                }
                catch (Exception ex)
                {
                    cf.StatusUpdate(ex.Message);
                }

            }

            /// <summary>
            /// Stops the timers and advances the sequence state from Running to Aborted
            /// </summary>
            public void stopSequence()
            {
                // Only a running sequence is marked terminating and has its timeout disabled.
                // ReadStatusEnd runs in every case, so startedOperation is cleared even after a
                // timeout.
                if (isRunning())
                {
                    sequenceState = (int)TerminalForm.CmdState.terminating;
                    sequenceTimer.Enabled = false;
                }
                ReadStatusEnd("");
            }

            /// <summary>
            /// Delegates used by Invoke to rerun these methods on the UI thread.
            /// </summary>
            private delegate void ReadStatusEndThreadSafe(string message);
            private delegate void SetStatusTextThreadSafe(string message);
            private delegate void cs_MessageReceivedEventThreadSafe(object sender, MessageReceivedEventArgs e);
            private delegate void sf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
        } // batchConfigureCmdSequence class end

        /// <summary>
        /// Reads device information by sending the list given to setCmdList, ReadStatusCmdList in
        /// this form, one command at a time and logging values parsed from the replies: version
        /// banner, SIM, GPRS and GSM state, voltage, IP address and port, APN, RS485 mode and
        /// signal strength. Steps advance on OK or ERROR as in the configure sequence, and some
        /// replies raise the step further so that a command is skipped. It holds its own form
        /// reference in place of the static cf and has its own static reply buffer.
        /// </summary>
        public class batchReadStatusCmdSequence
        {
            /// <summary>
            /// Set by the constructor; this class does not use the outer static cf.
            /// </summary>
            private BatchConfigForm cf = null;
            /// <summary>
            /// Static like the configure class's field of the same name, but a separate field, so
            /// the two sequences never share a buffer or a flag.
            /// </summary>
            private static bool responseReceived = false;
            private static string lastResponseReceived = "";



            // sequenceState
            // 0 Idle
            // 1 Configured
            // 2 Started
            // 3 Responded
            // 6 Aborted
            // 8 Timed out
            private string[] cmdList = null;
            private Timer sequenceTimer;
            private Timer connectionTimeout;
            private ElapsedEventHandler seqHndlr;
            private Timer stepTimer;

            private string validResponse;
            private string response;

            /// <summary>
            /// Status method
            /// </summary>
            /// <returns>If the sequence is running</returns>
            public bool isRunning()
            {
                // Same rule as in the configure sequence: started or raw 3 means running.
                return (sequenceState == (int)TerminalForm.CmdState.started || 
                    sequenceState == 3);
            }

            /// <summary>
            /// Called to stop the timers when sequence is stopped.
            /// </summary>
            public void onStop()
            {
                sequenceTimer.Stop();
                cf.enableUserActions();
            }

            /// <summary>
            /// Sends the specified command in the list and setting the timeout. Starts the timer 
            /// and changes the state to Started.
            /// </summary>
            /// <param name="sn">Index in the cmdList array to send. </param>
            /// <returns>True if the command was sent, false if there was an exception.</returns>
            private bool SequenceSend(int sn)
            {
                int cmdTimeout = 0;
                sequenceCount = cmdList.Length;

                if (sn < sequenceCount)
                {
                    string cmd;
                    try
                    {
                        cmd = cmdList[sn] + "\r";
                        cmdTimeout = stepTimeout;
                        // Same 200 ms floor as in the configure sequence; there is no longer
                        // timeout for a restart here.
                        if (cmdTimeout < 200) cmdTimeout = 200;
                        sequenceTimer.Interval = cmdTimeout;
                        sequenceTimer.Start();
                        validResponse = "OK";
                        // Clearing the buffer drops leftovers from the previous reply.
                        lastResponseReceived = "";
                        sequenceState = (int)TerminalForm.CmdState.started;
                        cf.ConnSendMessage(cmd);
                        responseReceived = false;
                        Thread.Sleep(50);
                        return true;
                    }
                    catch (Exception eex)
                    {
                        SetStatusText(eex.Message);
                        sequenceTimer.Stop();
                        return false;
                    }
                }
                return false;
            }


            private void stepTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                // Stops the repeating timer before sending, so the command goes out once.
                stepTimer.Enabled = false;
                stepTimer.Stop();
                SequenceSend(delayedStepId);
            }

            /// <summary>
            /// Sends the command after the step delay
            /// </summary>
            /// <param name="sn">Index of the command to send</param>
            public void delayedSequenceSend(int sn)
            {
                delayedStepId = sn;
                stepTimer.Start();
                stepTimer.Enabled = true;
            }

            /// <summary>
            /// Same case-insensitive prefix test as in the configure sequence.
            /// </summary>
            public bool myEquals(string s1, string s2)
            {
                int len = s1.Length;

                if (s2.Length < len) return false;

                return string.Equals(s1, s2.Substring(0, len), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Completes the current command as if OK had arrived, for replies that end a step
            /// without OK: Exit at step 5 and ERROR at step 3. Unlike the OK path it does not stop
            /// the false-OK timer.
            /// </summary>
            private void handle_as_OK(string line)
            {
                if (!responseReceived)
                {
                    responseReceived = true;
                    sequenceStep++;
                    if (cmdDebug) cf.LogAdd("SP+E:" + line.Length + ":" + line, Color.Black, false);

                    // Next command
                    if (sequenceStep < sequenceCount)
                    {
                        delayedSequenceSend(sequenceStep);
                    }
                    // Last command
                    else
                    {
                        stopSequence();
                    }
                }
            }

            /// <summary>
            /// Evaluates the device response to the cmds sent
            /// </summary>
            /// <param name="sender">the object that sent the event</param>
            /// <param name="e">Message received</param>
            public void cs_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
            {

                // Marshals onto the UI thread and blocks the calling thread until parsing is done.
                if (cf.InvokeRequired)
                {
                    cs_MessageReceivedEventThreadSafe f = new cs_MessageReceivedEventThreadSafe(cs_MessageReceivedEvent);
                    cf.Invoke(f, new object[] { sender, e });
                }
                else
                {
                    // No parity masking here, unlike the configure parser.
                    string recvMsg = e.Message;
                    if (cmdDebug) cf.LogAdd("RX[" + recvMsg.Length + "]:" + recvMsg.Replace("\r", "<CR>").Replace("\n", "<LF>"), Color.Green, false);

                    Thread.Sleep(1);
                    if (sequenceState == (int)TerminalForm.CmdState.started)
                    {
                        string successFlag = "OK";
                        lastResponseReceived += recvMsg.Replace("\n", "");

                        if (cmdDebug) cf.LogAdd("LR[" + lastResponseReceived.Length + "]:"
                            + lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>"),
                            Color.Green, false);


                        // The dialog here has two stages after AT+W: the first prompt gets "/V",
                        // the next "/G", and subStep returns to 0.
                        if (subStep > 0)
                        {
                            if (lastResponseReceived.EndsWith("/?>"))
                            {
                                switch (subStep)
                                {
                                    case 1:
                                        cf.ConnSendMessage("/V");
                                        subStep++;
                                        break;
                                    case 2:
                                        cf.ConnSendMessage("/G");
                                        subStep = 0;
                                        break;
                                }
                                lastResponseReceived = lastResponseReceived.Replace("/?>", "").Replace("/V\r", "");
                            }
                            else
                            {
                                lastResponseReceived = lastResponseReceived.Replace("/V\r", "");
                            }
                        }
                        else
                        {
                            // Same answer to a prompt outside the dialog as in the configure
                            // parser.
                            if (lastResponseReceived.Contains("/?>"))
                            {
                                cf.ConnSendMessage("/G");
                            }
                        }


                        // Same line loop as the configure parser, one CR-terminated line per pass.
                        while (lastResponseReceived.Contains('\r'))
                        {
                            char[] crSplitter = { '\r' };
                            string[] ssCRS = lastResponseReceived.Split(crSplitter, 2);
                            string firstLine = ssCRS[0].Trim();


                            if (cmdDebug) cf.LogAdd("SP:" + sequenceStep +
                                " IN:" + e.Message.Length + " LB:" + lastResponseReceived.Length +
                                " SP:" + ssCRS.Length + " [" +
                                lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>") +
                                "]\r\n", Color.Black, false);

                            if (firstLine.Length > 0)
                            {
                                if (string.Equals(successFlag, Unescaper.Right(firstLine, successFlag.Length), StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!responseReceived)
                                    {
                                        responseReceived = true;
                                        // A real OK stops a pending false OK, so the timer cannot
                                        // add a second OK for a later command.
                                        if (cf.falseOKTimer.Enabled) cf.falseOKTimer.Stop();

                                        sequenceStep++;
                                        if (cmdDebug) cf.LogAdd("SP+:" + firstLine.Length + ":" + firstLine, Color.Black, false);

                                        // Next command
                                        if (sequenceStep < sequenceCount)
                                        {
                                            delayedSequenceSend(sequenceStep);
                                        }
                                        // Last command
                                        else
                                        {
                                            stopSequence();
                                        }
                                    }
                                }
                                else if (myEquals("LPort", firstLine))
                                {
                                    // A line such as "LPort = 502" splits at '=' and gives 502;
                                    // UInt16.Parse rejects non-numbers and values over 65535, and
                                    // the catch then skips logging.
                                    string lport = firstLine;
                                    string[] sse2 = lport.Split(new char[] { '=' });
                                    try
                                    {

                                        UInt32 lportN = UInt16.Parse(sse2[1].Trim());
                                        cf.LogAdd("IP Port:    \t" + lportN, Color.Black, true);
                                    }
                                    catch (Exception) { }
                                }
                                else if (myEquals("Exit", firstLine))
                                {
                                    // AT#TCPPORT? is step 5; an Exit line there ends the step.
                                    if (sequenceStep == 5)
                                    {
                                        handle_as_OK(firstLine);
                                    }
                                }
                                else if (myEquals("ERROR", firstLine))
                                {
                                    // An ERROR to AT#VOLTAGE? at step 3 ends the step like OK;
                                    // responseReceived is then set, so the general ERROR handling
                                    // below does not advance a second time.
                                    if (sequenceStep == 3)
                                    {
                                        handle_as_OK(firstLine);
                                    }
                                    // An ERROR to AT#TCPPORT? opens the "/?>" dialog with AT+W;
                                    // break leaves the line loop and the rest of the buffer waits
                                    // for the prompt.
                                    if (subStep == 0 && sequenceStep == 5)
                                    {
                                        cf.ConnSendMessage("AT+W\r");
                                        subStep = 1;
                                        lastResponseReceived = (ssCRS.Length == 2) ? ssCRS[1] : "";
                                        break;
                                    }

                                    Console.WriteLine("E at " + sequenceStep + " " + lastResponseReceived);

                                    // Any other ERROR ends the step like an OK.
                                    if (!responseReceived)
                                    {
                                        responseReceived = true;
                                        sequenceStep++;
                                        if (cmdDebug) cf.LogAdd("SP+E:" + firstLine.Length + ":" + firstLine, Color.Black, false);

                                        if (sequenceStep < sequenceCount)
                                        {
                                            delayedSequenceSend(sequenceStep);
                                        }
                                        else
                                        {
                                            stopSequence();
                                        }
                                    }
                                }
                                else if (myEquals("WM-E", firstLine))
                                {
                                    // Case 0 answers ATI. On links other than USB the SIM state is
                                    // logged as ready without asking and the step is raised to 1,
                                    // so the following OK moves to 2 and AT+CPIN? is never sent.
                                    switch (sequenceStep)
                                    {
                                        case 0: // Version
                                            cf.LogAdd("Version:    \t" + firstLine, Color.Black, true);
                                            if (cf.ConnType != (int)TerminalForm.CONN_TYPE.CONN_USB)
                                            {
                                                cf.LogAdd("SIM_STATUS: \tREADY", Color.Black, true);
                                                sequenceStep++; // Skip SIM_STATUS step
                                            }
                                            break;
                                        // Case 2 answers AT+I: the line is split at spaces, and
                                        // the field positions depend on whether the first word is
                                        // WM-E1.
                                        case 2:
                                            try
                                            {
                                                string[] sse = firstLine.Split(' ');

                                                if (sse[0].Equals("WM-E1"))
                                                {
                                                    // For WM-E1, field 6 is split at ':' and '/': the
                                                    // number after the first character of the first part
                                                    // is the GPRS state and the third part is the RSSI.
                                                    // A short or non-numeric field throws and leaves
                                                    // GPRSStatus as it was.
                                                    string[] gprs = sse[6].Split(new char[] { ':', '/' });
                                                    try
                                                    {
                                                        int gprsSt = Int16.Parse(gprs[0].Substring(1));
                                                        int gprsRSSI = Int16.Parse(gprs[2]);
                                                        // State 0 reads as "not connected" when RSSI is
                                                        // above 0 and "not enabled" otherwise; states 1 to 3
                                                        // have names. Any other state keeps the previous
                                                        // text, which starts as an empty string and is not
                                                        // reset between devices.
                                                        switch (gprsSt)
                                                        {
                                                            case 0:
                                                                if (gprsRSSI > 0)
                                                                    GPRSStatus = "not connected";
                                                                else
                                                                    GPRSStatus = "not enabled";
                                                                break;
                                                            case 1:
                                                                GPRSStatus = "unknown";
                                                                break;
                                                            case 2:
                                                                GPRSStatus = "connecting";
                                                                break;
                                                            case 3:
                                                                GPRSStatus = "connected";
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                    try
                                                    {
                                                        // Field 7 without its first character is the network
                                                        // state; 0, 1, 2 and 5 have names and any other
                                                        // value keeps the previous text.
                                                        int gsmNetwork = Int16.Parse(sse[7].Substring(1));
                                                        switch (gsmNetwork)
                                                        {
                                                            case 0:
                                                                GSMNetwork = "not registered";
                                                                break;
                                                            case 1:
                                                                GSMNetwork = "registered";
                                                                break;
                                                            case 2:
                                                                GSMNetwork = "searching";
                                                                break;
                                                            case 5:
                                                                GSMNetwork = "roaming";
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                    // Module and firmware fields are logged as they are;
                                                    // an index past the end throws into the outer catch,
                                                    // which stops all further logging for this line.
                                                    cf.LogAdd("GSM module: \t" + sse[2], Color.Black, true);
                                                    cf.LogAdd("FW version: \t" + sse[1] + " " + sse[3], Color.Black, true);
                                                    try
                                                    {
                                                        // Field 5 without '+' is parsed as a number for
                                                        // Settings.Port; if parsing or the port lookup
                                                        // throws, the raw field is logged instead.
                                                        Settings.Port lport = new Settings.Port(Int16.Parse(sse[5].Replace("+", "")));
                                                        cf.LogAdd("port speed/mode: \t" + lport.getBaudFrameStr(), Color.Black, true);
                                                    }
                                                    catch (Exception) { cf.LogAdd("port speed/mode: \t" + sse[5], Color.Black, true); }
                                                    cf.LogAdd("GPRS status: \t" + GPRSStatus, Color.Black, true);
                                                    cf.LogAdd("GSM network: \t" + GSMNetwork, Color.Black, true);

                                                }
                                                else
                                                {

                                                    // Other banners have one field fewer before the
                                                    // state: field 5 split at '/' gives the state, after
                                                    // its first character, and the RSSI.
                                                    string[] gprs = sse[5].Split(new char[] { '/' });
                                                    try
                                                    {
                                                        int gprsSt = Int16.Parse(gprs[0].Substring(1));
                                                        int gprsRSSI = Int16.Parse(gprs[1]);
                                                        switch (gprsSt)
                                                        {
                                                            case 0:
                                                                if (gprsRSSI > 0)
                                                                    GPRSStatus = "not connected";
                                                                else
                                                                    GPRSStatus = "not enabled";
                                                                break;
                                                            case 1:
                                                                GPRSStatus = "unknown";
                                                                break;
                                                            case 2:
                                                                GPRSStatus = "connecting";
                                                                break;
                                                            case 3:
                                                                GPRSStatus = "connected";
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                    try
                                                    {
                                                        // The network state is field 6 in this format.
                                                        int gsmNetwork = Int16.Parse(sse[6].Substring(1));
                                                        switch (gsmNetwork)
                                                        {
                                                            case 0:
                                                                GSMNetwork = "not registered";
                                                                break;
                                                            case 1:
                                                                GSMNetwork = "registered";
                                                                break;
                                                            case 2:
                                                                GSMNetwork = "searching";
                                                                break;
                                                            case 5:
                                                                GSMNetwork = "roaming";
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                    cf.LogAdd("GSM module: \t" + sse[1], Color.Black, true);
                                                    cf.LogAdd("FW version: \t" + sse[2], Color.Black, true);
                                                    try
                                                    {
                                                        Settings.Port lport = new Settings.Port(Int16.Parse(sse[4].Replace("+", "")));
                                                        cf.LogAdd("port speed/mode: \t" + lport.getBaudFrameStr(), Color.Black, true);
                                                    }
                                                    catch (Exception) { cf.LogAdd("port speed/mode: \t" + sse[4], Color.Black, true); }
                                                    cf.LogAdd("GPRS status: \t" + GPRSStatus, Color.Black, true);
                                                    cf.LogAdd("GSM network: \t" + GSMNetwork, Color.Black, true);

                                                }
                                            }
                                            catch (Exception) { }
                                            break;

                                    }
                                }
                                else if (myEquals("+CPIN: READY", firstLine))
                                {
                                    // Starts the false OK: if no real OK comes within 1000 ms, the
                                    // timer handler feeds one and this step ends.
                                    cf.LogAdd("SIM_STATUS: \tREADY", Color.Black, true);
                                    cf.falseOKTimer.Start();
                                }
                                else if (myEquals("+CSQ: ", firstLine))
                                {
                                    // 100 marks "not parsed". The first comma field after the
                                    // space is the value: 99 and 0 read as not available, 1 to 31
                                    // are converted to dBm as -113 + 2n, so 20 gives -73 dBm, and
                                    // higher values are shown as unknown.
                                    int csqDBm = 100;
                                    string[] sse = firstLine.Split(new char[] { ' ' });
                                    if (sse.Length == 2)
                                    {
                                        try
                                        {
                                            string[] csq = sse[1].Split(new char[] { ',' });
                                            csqDBm = Int16.Parse(csq[0]);
                                            // signalStrengthUpdate only logs the raw value.
                                            cf.signalStrengthUpdate(csqDBm);
                                        }
                                        catch (Exception) { }
                                    }
                                    if (csqDBm == 100)
                                    {
                                        cf.LogAdd("Signal strength: \t", Color.Black, true);
                                    }
                                    else if (csqDBm == 99)
                                    {
                                        cf.LogAdd("Signal strength: \tnot available", Color.Black, true);
                                    }
                                    else if (csqDBm == 0)
                                    {
                                        cf.LogAdd("Signal strength: \tnot available", Color.Black, true);
                                    }
                                    else if (csqDBm < 32)
                                    {
                                        int csqDBmV = -113 + (csqDBm * 2);
                                        cf.LogAdd("Signal strength: \t" + csqDBmV + " dBm", Color.Black, true);
                                    }
                                    else
                                    {
                                        cf.LogAdd("Signal strength: \tunknown :" + csqDBm, Color.Black, true);
                                    }
                                }
                                else if (myEquals("#VOLTAGE=", firstLine))
                                {
                                    try
                                    {
                                        // "#VOLTAGE=" is 9 characters long; the first comma field
                                        // is divided by 100, so 1234 logs 12.34 V. Non-numbers and
                                        // values over 65535 throw and nothing is logged.
                                        string vtlvl = firstLine.Substring(9);
                                        string[] vtlvl2 = vtlvl.Split(new char[] { ',' });
                                        UInt32 vtlvl3 = UInt16.Parse(vtlvl2[0]);
                                        cf.LogAdd("Input voltage: \t" + vtlvl3 / 100.0f + " V", Color.Black, true);
                                    }
                                    catch (Exception) { }
                                }
                                else if (myEquals("#RS485=", firstLine))
                                {
                                    try
                                    {
                                        // "#RS485=" is 7 characters long; 2 and 4 name the wiring,
                                        // 65535 the firmware default, and any other number is
                                        // shown as unknown with its value.
                                        string rs485 = firstLine.Substring(7);
                                        int rs485n = Int32.Parse(rs485);
                                        string rs485tStr;
                                        switch (rs485n)
                                        {
                                            case 2:
                                                rs485tStr = "2-wire";
                                                break;
                                            case 4:
                                                rs485tStr = "4-wire";
                                                break;
                                            case 65535:
                                                rs485tStr = "FW default";
                                                break;
                                            default:
                                                rs485tStr = "Unknown (" + rs485n + ")";
                                                break;

                                        }
                                        cf.LogAdd("RS485 mode: \t" + rs485tStr, Color.Black, true);
                                    }
                                    catch (Exception) { }
                                }
                                else if (myEquals("IP:", firstLine))
                                {
                                    try
                                    {
                                        if (GPRSStatus == "connected")
                                        {
                                            string[] ad = firstLine.Substring(3).Trim().Split(new char[] { ':' });
                                            cf.LogAdd("IP Address: \t" + ad[0], Color.Black, true);
                                            if (ad.Length == 2)
                                            {
                                                cf.LogAdd("IP Port:    \t" + ad[1], Color.Black, true);
                                                sequenceStep++;
                                            }
                                        }
                                        else
                                        {
                                            cf.LogAdd("IP Address: \tnot available", Color.Black, true);
                                        }
                                    }
                                    catch (Exception) { cf.LogAdd("IP Address: \tnot available", Color.Black, true); }
                                }
                                else if (myEquals("#TCPPORT=", firstLine))
                                {
                                    try
                                    {
                                        // Substring(4) drops "#TCP", so "#TCPPORT=502" becomes
                                        // "PORT=502" and the part after '=' is logged.
                                        string[] ad = firstLine.Substring(4).Split(new char[] { '=' });
                                        cf.LogAdd("IP Port:    \t" +  ad[1], Color.Black, true);
                                    }
                                    catch (Exception) { }
                                }
                                else if (myEquals("+CGDCONT: 1,\"IP\",", firstLine))
                                {
                                    // Same 17-character prefix as in the configure parser.
                                    string newAPN = firstLine.Substring(17).Replace("\"", "");
                                    cf.LogAdd("APN name:     \t" + newAPN, Color.Black, true);
                                }
                                else
                                {

                                    if (sequenceStep < cmdList.Length && firstLine.Length > 0)
                                    {
                                        if (string.Equals(cmdList[sequenceStep], Unescaper.Right(firstLine, successFlag.Length), StringComparison.OrdinalIgnoreCase))
                                        {
                                        }
                                        else
                                        {
                                            if (!myEquals("AT", firstLine) && (firstLine[0] != '/'))
                                                cf.LogAdd("[" + sequenceStep + "]" + firstLine, Color.Black, true);
                                        }
                                    }
                                }
                            }

                            if (ssCRS.Length == 2)
                                lastResponseReceived = ssCRS[1];
                            else
                                lastResponseReceived = "";

                            if (cmdDebug) cf.LogAdd("SP: OUT: " + lastResponseReceived.Length, Color.Black, false);

                        }
                    }
                }
            }

            /// <summary>
            /// Called when the connection state changes
            /// </summary>
            /// <param name="sendre">the object that sent the event</param>
            /// <param name="e">Connection State</param>

            public void sf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
            {
                // Make sure we're on the dispatcher thread
                if (cf.InvokeRequired)
                {
                    // Same connection-state handling as in the configure sequence; the message is
                    // logged in black with a ConnStateChg prefix.
                    sf_ConnectionStateChangedEventThreadSafe f = new sf_ConnectionStateChangedEventThreadSafe(sf_ConnectionStateChangedEvent);
                    cf.Invoke(f, new object[] { sender, e });
                }
                else
                {
                    if (e.State == TerminalForm.ConnectionState.Online)
                    {
                        if (connectionTimeout.Enabled)
                        {
                            connectionTimeout.Enabled = false;
                            if (sequenceState == (int)TerminalForm.CmdState.connecting)
                            {
                                startSequence();
                            }
                        }
                    }
                    else
                    {
                        if (isRunning())
                        {
                            stopSequence();
                            cf.StatusUpdate(""); // Clear status bar
                        }
                        else
                        {
                            if (cmdList != null)
                            {
                                sequenceState = (int)TerminalForm.CmdState.loaded;
                            }
                            else
                            {
                                sequenceState = (int)TerminalForm.CmdState.idle;
                            }
                        }
                    }

                    SetStatusText("ConnStateChg:" + e.Message);
                }
            }


            /// <summary>
            /// Logs in black on the UI thread.
            /// </summary>
            private void SetStatusText(string message)
            {
                if (cf.InvokeRequired)
                {
                    SetStatusTextThreadSafe f = new SetStatusTextThreadSafe(SetStatusText);
                    cf.Invoke(f, new object[] { message });
                }
                else
                {
                    cf.LogAddCR(message, Color.Black);
                }
            }

            /// <summary>
            /// Only clears startedOperation through enableUserActions; stopSequence disables the
            /// timeout of a running sequence, not this method.
            /// </summary>
            private void ReadStatusEnd(string message)
            {
                if (cf.InvokeRequired)
                {
                    ReadStatusEndThreadSafe f = new ReadStatusEndThreadSafe(ReadStatusEnd);
                    cf.Invoke(f, new object[] { message });
                }
                else
                {
                    cf.enableUserActions();

                    return;
                }
            }

            private void connectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
            {
                connectionTimeout.Enabled = false;
                cf.StatusUpdate("Connection timeout");
                stopSequence();
            }

            private void sequenceTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                // Marks timed_out first, so stopSequence only ends the operation; the step that
                // timed out is logged with whatever partial reply is buffered.
                sequenceState = (int)TerminalForm.CmdState.timed_out;
                cf.StatusUpdate("timeout " + sequenceStep + " reading: " + 
                    lastResponseReceived.Replace("\r","<CR>").Replace("\n","<LF>"));
                stopSequence();
            }

            private int sequenceState = 0;
            private int sequenceStep = 0;
            private int subStep = 0;
            private int sequenceCount = 0;

            private int stepTimeout = 5000;

            private int delayedStepId = 0;

            /// <summary>
            /// Debug logging of every chunk and line is off for this sequence.
            /// </summary>
            private bool cmdDebug = false;

            private string GPRSStatus = "";
            private string GSMNetwork = "";

            private string[] resultList = new string[] { 
                    "OK\r", 
                    "ERROR\r", 
                    "Bootloader" };

            /// <summary>
            /// The form reference is passed in here; the timers are built the same way as in the
            /// configure sequence.
            /// </summary>
            public batchReadStatusCmdSequence(BatchConfigForm ConnForm)
            {
                cf = ConnForm;
                sequenceTimer = new Timer();
                seqHndlr = new System.Timers.ElapsedEventHandler(sequenceTimer_Elapsed);
                sequenceTimer.Elapsed += seqHndlr;
                stepTimer = new Timer();
                stepTimer.Interval = 100; // Wait 100 ms between commands
                stepTimer.Elapsed += new ElapsedEventHandler(stepTimer_Elapsed);

                connectionTimeout = new Timer(15000); // connection can take long on csd
                connectionTimeout.Enabled = false;
                connectionTimeout.Elapsed += new ElapsedEventHandler(connectionTimeout_Elapsed);
            }

            /// <summary>
            /// Ignored while a sequence runs. The array itself is kept, not a copy; this class only
            /// reads it, unlike the configure sequence, which appends to its command texts.
            /// </summary>
            public void setCmdList(string[] list)
            {
                if (!isRunning())
                {
                    cmdList = list;
                    sequenceState = (int)TerminalForm.CmdState.loaded;
                    sequenceCount = list.Length;
                }
            }

            public void startSequence()
            {
                try
                {
                    // A command list is required; without one only "cmd list not set" is logged.
                    if (!isRunning() && cf != null && cmdList != null)
                    {

                        // The modem and TCP links both get 15000 ms per command, USB 5000 ms.
                        switch (cf.ConnType)
                        {
                            case (int)TerminalForm.CONN_TYPE.CONN_USB:
                                stepTimeout = 5000;
                                break;
                            case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT: // CSD
                                stepTimeout = 15000;
                                break;
                            case (int)TerminalForm.CONN_TYPE.CONN_GPRS: // TCP/IP
                                stepTimeout = 15000;
                                break;
                        }
                        cf.StatusUpdate("Reading device status");
                        // sequenceState is not reset here; SequenceSend sets it to started.
                        sequenceStep = 0;
                        subStep = 0;
                        lastResponseReceived = "";
                        Thread.Sleep(10);
                        SequenceSend(sequenceStep);
                    }
                    else
                    {
                        if (cmdList == null) cf.LogAddCR("cmd list not set", Color.Black);
                    }
                }
                catch (Exception ex)
                {
                    cf.LogAddCR("startReadStatus:" + ex.Message, Color.Black);
                }

            }

            /// <summary>
            /// Stops the timers and advances the sequence state from Running to Aborted
            /// </summary>
            public void stopSequence()
            {
                // Besides marking the run terminating, a pending step timer is stopped so no
                // further command is sent after the stop.
                if (isRunning())
                {
                    sequenceState = (int)TerminalForm.CmdState.terminating;
                    sequenceTimer.Enabled = false;
                }
                if (stepTimer.Enabled)
                {
                    stepTimer.Stop();
                }
                ReadStatusEnd("");
            }

            private delegate void ReadStatusEndThreadSafe(string message);
            private delegate void SetStatusTextThreadSafe(string message);
            private delegate void cs_MessageReceivedEventThreadSafe(object sender, MessageReceivedEventArgs e);
            private delegate void sf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
        } // batchReadStatusCmdSequence class end

        // CONSTRUCTOR
        public BatchConfigForm()
        {
            // The designer layout must exist first, because the rest of the constructor fills
            // ModemPortComboBox and tbLogFileName.
            InitializeComponent();

            // Must happen before any sequence starts, because the configure sequence and several
            // helpers reach the form only through cf.
            BatchConfigForm.cf = this;

            // The form subscribes to its own events, so state changes, received data and sent data
            // raised by this form are handled by its own bcf_ handlers.
            // MessageReceivedEventCallback forwards data only when the received event has a
            // subscriber, which this block provides.
            cf.ConnectionStateChangedEvent += new ConnectionStateChangedEventHandler(bcf_ConnectionStateChangedEvent);
            cf.MessageReceivedEvent += new MessageReceivedEventHandler(bcf_MessageReceivedEvent);
            cf.MessageSentEvent += new MessageSentEventHandler(bcf_MessageSentEvent);

            // With no ports the array is empty and the combo stays unbound; configureCSD then
            // fails at the port lookup and its catch logs the failure.
            ModemComPortList = SerialPort.GetPortNames();


            if (ModemComPortList.Length > 0)
            {
                ModemPortComboBox.DataSource = ModemComPortList;
                // Index 0 first, then the saved Settings.ModemPort name if it is in the list.
                ModemPortComboBox.SelectedIndex = ModemPortIndex;
                if (ModemPortComboBox.Items.Contains(Settings.ModemPort.PortName))
                {
                    ModemPortComboBox.Text = Settings.ModemPort.PortName;
                } 
            }
            // The read sequence gets the fixed ReadStatusCmdList once; the configure sequence
            // builds its list from its templates on each start.
            ReadStatusSeq = new batchReadStatusCmdSequence(this);
            ReadStatusSeq.setCmdList(ReadStatusCmdList);
            ConfigureSeq = new batchConfigureCmdSequence();
            // 1000 ms between starting falseOKTimer and the synthetic OK.
            falseOKTimer.Interval = 1000;
            falseOKTimer.Elapsed += new ElapsedEventHandler(falseOKTimer_Elapsed);

            DateTime logTime = DateTime.Now;
            int logIndex = 0;
            string currentDir = Directory.GetCurrentDirectory();
            LogAddCR("Current directory is: " + currentDir, Color.Black);
            // A name of the form Uniterm_log_<yyyyMMdd_HHmmss>_00.log, shown in tbLogFileName.
            string logName = "Uniterm_log_" + logTime.ToString("yyyyMMdd_HHmmss") + "_" + logIndex.ToString("00");
            tbLogFileName.Text = logName + logExt;
            // File logging is turned on only when no file of that name exists yet in the current
            // directory; otherwise bcfLogFileName stays empty and logFile_writeLine writes
            // nothing.
            if (!File.Exists(Path.Combine(currentDir, logName + logExt)))
            {
                bcfLogFileName = logName + logExt;
            }
        }




        /// <summary>
        /// Prepares configuration mode: the per-row configuration columns are shown and starting is
        /// allowed; loading a .cfg file later hides these columns again.
        /// </summary>
        public void setCFGMode()
        {
            cfgLoaded = false;
            UpdateModeCB.SelectedIndex = 0;
            DescriptionL.Text = "Configuration:";
            FirmwareTLP.Visible = true;

            startBatchConfigButton.Enabled = true;
            UpdateModeCB.Enabled = true;
            ModemPortComboBox.Enabled = true;


            // Columns 5 to 12; Count - 1 leaves out the Result column, which stays visible.
            for (int i = 5; i < dataGridView1.Columns.Count - 1; i++)
            {
                dataGridView1.Columns[i].Visible = true;
            }

        }

        /// <summary>
        /// Firmware mode hides the configuration columns and retitles the form; BatchThread then
        /// skips deviceToConfig, and configureTCP and configureCSD run doFWUpdate after the status
        /// read.
        /// </summary>
        public void setFWUPMode()
        {
            cfgLoaded = false;
            UpdateModeCB.SelectedIndex = 0;
            DescriptionL.Text = "Firmware:";
            bcfFWUPMode = true;
            FirmwareTLP.Visible = true;

            for (int i = 5; i < dataGridView1.Columns.Count - 1; i++)
            {
                dataGridView1.Columns[i].Visible = false;
            }

            this.Text = "Batch firmware update";
            groupBox1.Text = "Batch firmware update parameters";
        }

        public int getConnType()
        {
            return ConnType;
        }

        public SerialPort getModemConn()
        {
            return ModemConn;
        }

        /// <summary>
        /// Sets progressBar1's maximum to the command count and resets it, marshalling onto the UI
        /// thread when needed.
        /// </summary>
        public void modem_SendStatusConfigEvent(object sender, int status)
        {
            if (this.InvokeRequired)
            {
                modem_SendStatusConfigEventThreadSafe f =

                    new modem_SendStatusConfigEventThreadSafe(modem_SendStatusConfigEvent);
                this.Invoke(f, new object[] { sender, status });
            }
            else
            {
                progressBar1.Maximum = status;
                progressBar1.Value = 0;
            }
        }

        /// <summary>
        /// progressBar1 shows the current step or transfer.
        /// </summary>
        public void modem_SendStatusChangedEvent(object sender, int status)
        {
            if (this.InvokeRequired)
            {
                modem_SendStatusChangedEventThreadSafe f =

                    new modem_SendStatusChangedEventThreadSafe(modem_SendStatusChangedEvent);
                this.Invoke(f, new object[] { sender, status });
            }
            else
            {
                progressBar1.Value = status;
            }
        }

        /// <summary>
        /// progressBar2 counts processed devices; startBatchConfigButton_Click sets its maximum to
        /// the number of ticked rows.
        /// </summary>
        public void BatchStatusChangedEvent(object sender, int status)
        {
            if (this.InvokeRequired)
            {
                BatchStatusChangedEventThreadSafe f =

                    new BatchStatusChangedEventThreadSafe(BatchStatusChangedEvent);
                this.Invoke(f, new object[] { sender, status });
            }
            else
            {
                progressBar2.Value = status;
            }
        }

        public void logFile_writeLine(string stringOut)
        {
            // The UI thread and the batch thread log too, so the file is opened by one at a time.
            lock (logFileLock)
            if (bcfLogFileName != "")
            {
                // The file is opened and closed for every line, in append mode and with
                // FileShare.Read so it can be read while the batch runs; closing the writer also
                // closes the stream.
                Stream LogFileStream = File.Open(bcfLogFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                if (LogFileStream != null)
                {
                    StreamWriter streamWr = new StreamWriter(LogFileStream, Encoding.UTF8);

                    streamWr.WriteLine(stringOut);
                    streamWr.Close();
                }
            }
        }

        /// <summary>
        /// Clears bit 7 of each character by masking with 127. Convert.ToByte throws
        /// OverflowException for a character above 255; the modem link decodes with code page
        /// 28591, which yields only codes 0 to 255, and TCP data is decoded as ASCII.
        /// </summary>
        public static string RemoveParity(string s)
        {
            string result = "";
            foreach (char c in s)
            {
                result += Convert.ToChar(Convert.ToByte(c) & 127).ToString();
            }
            return result;
        }

        private string[] ModemComPortList = new string[] { "" };
        /// <summary>
        /// Index 4 selects 9600, the rate at which configureCSD opens the modem port.
        /// </summary>
        private int[] ModemBaudRateList = { 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        /// <summary>
        /// Taken from the combo box when a batch starts; configureCSD uses it to pick the modem
        /// port.
        /// </summary>
        private int ModemPortIndex = 0;
        private int ModemBaudRateIndex = 4;
        private string[] ModemParamList = { "8N1", "7E1" };
        private int ModemParamIndex = 0;
        /// <summary>
        /// The number configureCSD dials; FeedConnectionStatus uses it in its log lines.
        /// </summary>
        private string ModemDialNumber = "";

        /// <summary>
        /// Step indexes: 0 ATI, 1 AT+CPIN?, 2 AT+I, 3 AT#VOLTAGE?, 4 AT+IP?, 5 AT#TCPPORT?, 6
        /// AT+CGDCONT?, 7 AT#RS485?, 8 AT+CSQ. The read parser uses these numbers when it skips or
        /// ends steps early.
        /// </summary>
        string[] ReadStatusCmdList = {

                                        "ATI",
                                        "AT+CPIN?",
                                        "AT+I",
                                        "AT#VOLTAGE?",
                                        "AT+IP?",
                                        "AT#TCPPORT?",
                                        "AT+CGDCONT?",
                                        "AT#RS485?",
                                        "AT+CSQ"

                                     };

        /// <summary>
        /// Outgoing TCP text is encoded as ASCII.
        /// </summary>
        Encoding TcpEncoding = Encoding.ASCII;
        public string IpAddress = "";
        /// <summary>
        /// Set by configureTCP from the row before BatchTcpConnectThread connects.
        /// </summary>
        public int TcpPort = 65000;
        /// <summary>
        /// Thread that runs BatchTcpConnectThread; FormClosing aborts it.
        /// </summary>
        private Thread connThread = null;

        private batchReadStatusCmdSequence ReadStatusSeq;

        private batchConfigureCmdSequence ConfigureSeq;

        /// <summary>
        /// The next fields hold the settings processConfig extracts and the configure sequence
        /// reads when it appends values; processConfig resets them at the start of each call.
        /// </summary>
        private bool cfgGPRSAuth = false;
        private bool cfgIPPort = false;
        private bool cfgSerial = false;

        private string cfgGPRS = null;
        private string cfgAPN = null;
        private string cfgUSER = "";
        private string cfgPASS = "";
        private string cfgTcpPortNumber = "";
        private string cfgSerialOption = "";
        private string cfgRS485 = null;

        /// <summary>
        /// When true, received text given to the configure parser and to the verbose echo has bit 7
        /// cleared.
        /// </summary>
        private bool maskParityRx = true;

        /// <summary>
        /// Port sent by the configure sequence at step 5 and in the "/U" dialog command.
        /// </summary>
        private string IPPortNumber = "";
        /// <summary>
        /// Empty means no baud was given; the configure sequence then skips the serial command and
        /// sends only the RS485 one.
        /// </summary>
        private string ExtBaud = "";
        private string ExtFraming = "";

        private bool GPRS_Checked = false;
        private bool RS485Mode_Checked = false;

        private string RS485_Text = "2";
        /// <summary>
        /// Lock object for log file writes.
        /// </summary>
        private readonly object logFileLock = new object();

        /// <summary>
        /// When true, sent and received data and step numbers are echoed to the log.
        /// </summary>
        private bool cmdVerbose = false;


        /// <summary>
        /// Empty turns file logging off.
        /// </summary>
        private string bcfLogFileName = "";
        private string logExt = ".log";

        /// <summary>
        /// Set only by setFWUPMode; it chooses between firmware upload and configuration for every
        /// row and decides which file dialog the browse button opens.
        /// </summary>
        private bool bcfFWUPMode = false;
        public string FWUPFileName = null;

        /// <summary>
        /// True after a .cfg file is loaded; that file's settings then apply to all rows and the
        /// per-row columns are not read.
        /// </summary>
        private bool cfgLoaded = false;

        /// <summary>
        /// Set only while doFWUpdate runs; TCP data goes to it while its status is 1 to 4.
        /// </summary>
        FWUpdate bcfFWUpdate = null;


        /// <summary>
        /// Devices handled in this batch, including rows with errors; shown on progressBar2.
        /// </summary>
        private int deviceCounter = 0;
        /// <summary>
        /// Set by the Stop button and cleared when a batch starts; the batch thread and the connect
        /// loops poll it and return early.
        /// </summary>
        private bool cancelConnectionFlag = false;

        public event ConnectionStateChangedEventHandler ConnectionStateChangedEvent;

        public event MessageSentEventHandler MessageSentEvent;

        /// <summary>
        /// Writes a message to the active connection.
        /// </summary>
        public void ConnSendMessage(string Message)
        {
            // Nothing is sent while the link reports Offline, which GetConnectionState gives for a
            // closed serial port or a disconnected TCP client.
            if (GetConnectionState() == TerminalForm.ConnectionState.Offline) return;
            try
            {
                // Reads the link type through the static cf, which is this form when only one
                // exists. The modem link writes with the port's encoding; TCP writes ASCII
                // asynchronously and WriteCallback completes the write. Other link types send
                // nothing.
                switch (BatchConfigForm.cf.ConnType)
                {
                    case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                        ModemConn.Write(Message);
                        break;
                    case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                        byte[] message = TcpEncoding.GetBytes(Message);
                        NetworkStream ns2 = TcpConn.GetStream();
                        ns2.BeginWrite(message, 0, message.Length, new AsyncCallback(WriteCallback), TcpConn);
                        break;
                }

                bool seqRunning = false;
                if (ReadStatusSeq != null)
                {
                    seqRunning = ReadStatusSeq.isRunning();
                }

                if (cmdVerbose)
                    MessageSentEventCallback(Message);
            }
            catch (Exception)
            {
                // Any write failure reports the link as Offline.
                ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
            }
        }

        public void WriteCallback(IAsyncResult result)
        {
            // Stop or CloseConnection may have closed the client while the write was pending.
            try
            {
                NetworkStream ns = TcpConn.GetStream();
                ns.EndWrite(result);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called to fire the MessageSentEvent.
        /// </summary>
        private void MessageSentEventCallback(string Message)
        {
            // Raises MessageSentEvent with the text; called only when cmdVerbose is on.
            if (MessageSentEvent != null)
            {
                MessageSentEventArgs args = new MessageSentEventArgs();
                args.Message = Message;
                MessageSentEvent(this, args);
            }
        }

        /// <summary>
        /// Called when the MessageSentEvent gets fired.
        /// </summary>
        /// <param name="sender">the object that sent the event</param>
        /// <param name="e">a MessageSentEventArgs that contains the event data</param>
        private void bcf_MessageSentEvent(object sender, MessageSentEventArgs e)
        {
            // Subscribed in the constructor; echoes sent text in blue.
            LogAdd(e.Message.Trim(), Color.Blue, true);
        }

        public event MessageReceivedEventHandler MessageReceivedEvent;


        /// <summary>
        /// Entry point for all received text. Verbose mode echoes it in red, and the modem link
        /// also feeds it to the CONNECT and NO CARRIER matchers. It then goes to the read parser
        /// for startedOperation 1 or the configure parser for 2; at 0 or 6 no parser sees it.
        /// </summary>
        private void bcf_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            if (cmdVerbose)
            {
                if (maskParityRx)
                    ReceiveMessage(RemoveParity(e.Message));
                else
                    ReceiveMessage(e.Message);
            }
            if (e.Message.Length > 0)
                FeedConnectionStatus(e.Message);
            switch (startedOperation)
            {
                case 1: // read status
                    if (ReadStatusSeq != null)
                        ReadStatusSeq.cs_MessageReceivedEvent(sender, e);
                    break;
                case 2:
                    if (ConfigureSeq != null)
                        ConfigureSeq.cs_MessageReceivedEvent(sender, e);
                    break;
            }

        }

        private void FeedConnectionStatus(string s)
        {
            if (ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT) // CSD modem specific code
            {
                // While hanging up, any 'K', such as the one in the modem's OK after ATH, closes
                // the port, and CloseConnection then reports Offline.
                if (GetConnectionState() == TerminalForm.ConnectionState.Disconnecting)
                {
                    foreach (char c in s)
                    {
                        if (c == 'K')
                        {
                            CloseConnection();
                        }
                    }
                }
                // A character that does not continue the match resets the index to 0; when all 7
                // letters of CONNECT have matched, the link goes Online.
                if (GetConnectionState() == TerminalForm.ConnectionState.Dialing)
                {

                    foreach (char c in s)
                    {
                        if (c == ConnectStr[ConnectParseIndex])
                        {
                            ConnectParseIndex++;
                            if (ConnectParseIndex == ConnectStr.Length)
                            {
                                ConnectParseIndex = 0;
                                ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Online);
                                LogAddCR("Connected to "+ ModemDialNumber, Color.Black);

                                // After CONNECT, "***" is sent to the device, the same text
                                // BatchTcpConn_Connect sends after a TCP connect.
                                string cmd = "***";
                                ConnSendMessage(cmd);

                                // A running firmware update is given TcpConn's stream.
                                if (bcfFWUpdate != null)
                                {
                                    bcfFWUpdate.ns = TcpConn.GetStream();
                                }
                                return;
                            }
                        }
                        else
                        {
                            ConnectParseIndex = 0;
                        }
                    }
                }

                // Runs on every modem chunk, whatever the state; a complete NO CARRIER closes the
                // port, which ends the dialing loop as Offline.
                foreach (char c in s)
                {
                    if (c == DisConnectStr[DisConnectParseIndex])
                    {
                        DisConnectParseIndex++;
                        if (DisConnectParseIndex == DisConnectStr.Length)
                        {
                            DisConnectParseIndex = 0;
                            LogAddCR(DisConnectStr, Color.Black);
                            CloseConnection();
                            LogAddCR("Can't connect to " + ModemDialNumber, Color.Black);
                            break;

                        }
                    }
                    else
                    {
                        DisConnectParseIndex = 0;
                    }
                }
            }
        }

        private void ReceiveMessage(string Message)
        {
            if (Message.Length > 0)
            {
                LogAdd(Message, Color.Red, false);
            }
        }


        /// <summary>
        /// Stops the read sequence first, which also clears startedOperation, then closes the
        /// current link and reports Offline. For the modem, Offline is raised only if the port
        /// reports closed; an exception still reports Offline and logs its message.
        /// </summary>
        public void CloseConnection()
        {
            if (ReadStatusSeq != null)
                ReadStatusSeq.stopSequence();
            try
            {
                switch (ConnType)
                {
                    case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                        ModemConn.Close();
                        if (!ModemConn.IsOpen)
                        {
                            ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
                        }
                        break;
                    case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                        TcpConn.Close();
                        ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
                        break;
                }
            }
            catch (Exception e)
            {
                ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
                LogAddCR("CloseConn:" + e.Message, Color.Red);
            }

        }


        /// <summary>
        /// Runs on a thread-pool thread 1000 ms after the timer starts, and stopping the timer
        /// first makes it fire once. The synthetic "OK\r\n" goes to the parser chosen by
        /// startedOperation, which marshals onto the UI thread itself.
        /// </summary>
        private void falseOKTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            falseOKTimer.Stop();
            MessageReceivedEventArgs args = new MessageReceivedEventArgs();
            args.Message = "OK\r\n";
            System.Console.WriteLine("False OK to " + startedOperation);
            switch (startedOperation)
            {
                case 1: // read status
                    if (ReadStatusSeq != null)
                        ReadStatusSeq.cs_MessageReceivedEvent(sender, args);
                    break;
                case 2:
                    if (ReadStatusSeq != null)
                        ConfigureSeq.cs_MessageReceivedEvent(sender, args);
                    break;
            }
        }

        /// <summary>
        /// According to the passed in event args, update the state of the form.
        /// </summary>
        /// <param name="sender">the object that sent the event</param>
        /// <param name="e">Connection State</param>
        private void bcf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
        {
            // Make sure we're on the dispatcher thread
            if (this.InvokeRequired)
            {

                bcf_ConnectionStateChangedEventThreadSafe f =

                    new bcf_ConnectionStateChangedEventThreadSafe(bcf_ConnectionStateChangedEvent);
                this.Invoke(f, new object[] { sender, e });

            }
            else
            {
                // Only a change is handled, so repeated reports of the same state are ignored;
                // BatchThread resets the stored state to Offline for each row so the first Online
                // is seen.
                if (LastConnectionState != e.State)
                {
                    LastConnectionState = e.State;

                    switch (e.State)
                    {
                        case TerminalForm.ConnectionState.Online:
                            // After Stop, a late Online is recorded as the last state but nothing
                            // else happens, not even the status log line.
                            if (cancelConnectionFlag)
                            {
                                return;
                            }

                            LogAddCR("Device is online", Color.Black);

                            if (ReadStatusSeq != null)
                            {
                                switch (ConnType)
                                {
                                    case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT: // CSD
                                        // Interval by link: 5000 ms for the modem, 10000 ms for
                                        // TCP.
                                        startReadTimer.Interval = 5000;
                                        break;
                                    case (int)TerminalForm.CONN_TYPE.CONN_GPRS: // TCP
                                        startReadTimer.Interval = 10000;
                                        break;
                                }
                                startReadTimer.Enabled = true;
                                startReadTimer.Start();
                            }

                            break;


                        case TerminalForm.ConnectionState.Offline:
                            LogAddCR("Device is offline", Color.Black);
                            disableUserActions();
                            startReadTimer.Enabled = false;
                            startReadTimer.Stop();
                            break;

                        case TerminalForm.ConnectionState.Dialing:
                            startReadTimer.Enabled = false;
                            disableUserActions();
                            break;

                        case TerminalForm.ConnectionState.Disconnecting:
                            LogAddCR("Disconnecting", Color.Black);
                            disableUserActions();
                            startReadTimer.Enabled = false;
                            break;
                    }
                    // Logs the message that ConnectionStateChangedEventCallback set for this
                    // state.
                    StatusUpdate(e.Message);
                }
            }
        }
        public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionStateChangedEventArgs e);
        public delegate void MessageSentEventHandler(object sender, MessageSentEventArgs e);
        public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);


        /// <summary>
        /// Replaces the grid with rows read from a ';'-separated file, one row per line. Each
        /// line's fields fill the columns after Select in order, and Select is ticked only when
        /// field 12, the result, is empty. Lines that are blank, that throw while parsing, or that
        /// form a leading header are skipped.
        /// </summary>
        private void loadButton_Click(object sender, EventArgs e)
        {

            // Always true here, so every line needs at least 13 fields.
            bool IsHeaderEnabled = true;

            dataGridView1.Rows.Clear();
            dataGridView1.Refresh();

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "List (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.CheckFileExists = true;

            int lcount = 0;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                StreamReader sr = new StreamReader(dlg.FileName);
                while (!sr.EndOfStream)
                {
                    try
                    {
                        string s2 = sr.ReadLine();
                        string[] st = s2.Split(';');
                        List<object> l = new List<object>();
                        bool IsOnlyHeaderExist = true;
                        int lenClm2Nm = 0;
                        // A row is ticked when its result is empty, so a list written by SaveToCSV
                        // can be loaded again and only rows without a result run again.
                        if (IsHeaderEnabled)
                        {
                                // A line with fewer than 13 fields throws here and is skipped by
                                // the outer catch.
                                IsOnlyHeaderExist = (st[RESULT_IDX - 1].Trim().Length == 0);
                        }
                        l.Add(IsOnlyHeaderExist);
                        
                        // At most 14 fields are copied after Select; their total trimmed length
                        // decides below whether the line is blank.
                        for (int i = 0; i < st.Count(); i++)
                        {

                            if (i < (IsHeaderEnabled ? RESULT_IDX + 1 : RESULT_IDX))
                            {
                                string strtm = st[i].Trim();
                                l.Add(strtm);
                                lenClm2Nm += strtm.Length;
                            }
                        }
                        if (!IsHeaderEnabled)
                                l.Add("");

                        if ((l.Count > 1) && (lenClm2Nm > 0))
                        {
                            // The first readable line is taken as a header when it contains
                            // DeviceName; SaveToCSV writes column names such as colDeviceName
                            // there. lcount only counts lines that did not throw, so a short first
                            // line that throws does not use up the header check.
                            if ((lcount == 0) && s2.Contains("DeviceName"))
                            {
                            }
                            else
                            {
                                try
                                {
                                    // Rows the grid refuses are dropped without a message.
                                    dataGridView1.Rows.Add(l.ToArray());
                                }
                                catch (Exception)
                                {
                                }
                                dataGridView1.Refresh();
                            }
                        }

                        lcount++;
                    }
                    catch
                    {
                    }
                }
                sr.Close();
            }
        }


        private void SaveButton_Click(object sender, EventArgs e)
        {
            SaveToCSV(dataGridView1);
        }


        public bool myEquals(string s1, string s2)
        {
            int len = s1.Length;

            if (s2.Length < len) return false;

            return string.Equals(s1, s2.Substring(0, len), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the row's configuration cells into the same command lines a .cfg file holds and
        /// passes them to processConfig, which sets the fields the configure sequence reads. Errors
        /// are caught per cell, so a cell that throws, such as an empty text cell, just leaves its
        /// setting out.
        /// </summary>
        private void deviceToConfig(DataGridViewRow Row)
        {
            List<string> expandedCfg = new List<string>();

            int baudIndex = 0;
            int formatIndex = 0;


            for (int i = 0; i < Row.Cells.Count; i++)
            {

                if (i < NEW_CFG_DATA_IDX) continue;
                try
                {
                    string cellText;
                    switch (i)
                    {
                        case 5:
                            // The check-box cell holds the text "True" when loaded from a list and
                            // a bool when ticked in the grid; anything else gives "False".
                            cellText = ((Convert.ToString(Row.Cells[i].Value) == "True") ? "True" : "False");
                            break;
                        default: 
                            // Other cells hold text or combo-box strings; a null value makes the
                            // Split below throw and the cell is skipped.
                            cellText = (string)Row.Cells[i].Value;
                            break;
                    }

                    // Only the text before the first ';' is used.
                    string[] cellParts = cellText.Split(';');
                    if (cellParts != null)
                    {
                        if (cellParts[0] != null)
                        {
                            if (cellParts[0].Length > 0)
                            {
                                string data = cellParts[0];
                                // A trailing literal backslash followed by r is cut off.
                                if (data.EndsWith("\\r"))
                                    data = data.Substring(0, data.Length - 2);
                                switch (i)
                                {
                                    // GPRS On always yields AT+G1 or AT+G0, so every row sets GPRS
                                    // explicitly.
                                    case 5:
                                        if (data != "")
                                        {
                                            switch (data)
                                            {
                                                case "True":
                                                    expandedCfg.Add("AT+G1");
                                                    break;
                                                case "False":
                                                    expandedCfg.Add("AT+G0");
                                                    break;
                                                default:
                                                    expandedCfg.Add("AT+G0");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            expandedCfg.Add("AT+G0");
                                        }
                                        break;
                                    case 6:
                                        if (data != "")
                                        {
                                            expandedCfg.Add("AT+CGDCONT=1,IP," + data);
                                        }
                                        break;
                                    case 7:
                                        if (data != "")
                                                expandedCfg.Add("AT#USERID=" + data);
                                        break;
                                    case 8:
                                        if (data != "")
                                                expandedCfg.Add("AT#PASSW=" + data);
                                        break;
                                    case 9:
                                        if (data != "")
                                                expandedCfg.Add("AT#TCPPORT=" + data);
                                        break;
                                    // The baud gives an even index and the framing adds 0 or 1:
                                    // 9600 gives 0, 4800 gives 2, 2400 gives 4, 1200 gives 6.
                                    case 10:
                                        if (data != "")
                                        {
                                            switch (data)
                                            {
                                                case "9600":
                                                    baudIndex = 0;
                                                    break;
                                                case "4800":
                                                    baudIndex = 2;
                                                    break;
                                                case "2400":
                                                    baudIndex = 4;
                                                    break;
                                                case "1200":
                                                    baudIndex = 6;
                                                    break;

                                            }
                                        }
                                        break;
                                    // AT+ is added only when the format cell has text; 2400 with
                                    // 7,E,1 gives AT+5, which processConfig decodes back to 2400
                                    // and 7,E,1. A format without a baud uses 9600, and a baud
                                    // without a format adds no serial command.
                                    case 11:
                                        if (data != "")
                                        {
                                            switch (data)
                                            {
                                                case "8,N,1":
                                                    formatIndex = 0;
                                                    break;
                                                case "7,E,1":
                                                    formatIndex = 1;
                                                    break;
                                            }
                                        }
                                        expandedCfg.Add("AT+" + (baudIndex + formatIndex));
                                        break;
                                    // Disable gives AT#RS485=0, which processConfig still treats
                                    // as an RS485 setting.
                                    case 12:
                                        if (data != "")
                                        {
                                            switch (data)
                                            {
                                                case "4-Wire":
                                                    expandedCfg.Add("AT#RS485=4");
                                                    break;
                                                case "2-Wire":
                                                    expandedCfg.Add("AT#RS485=2");
                                                    break;
                                                case "Disable":
                                                    expandedCfg.Add("AT#RS485=0");
                                                    break;
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

            }

            processConfig(expandedCfg);



        }

        delegate void processConfigDelegate(List<string> cfg);
        /// <summary>
        /// Marshalled onto the UI thread; when called from BatchThread, Invoke waits until the
        /// settings are set.
        /// </summary>
        private void processConfig(List<string> cfg)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new processConfigDelegate(processConfig), new object[] { cfg });
            }
            else
            {
                // Each call starts from defaults, so settings from the previous row or file never
                // carry over.
                cfgSerial = cfgIPPort = cfgGPRSAuth = false;
                cfgGPRS = "0";
                cfgAPN = cfgUSER = cfgPASS = "";
                GPRS_Checked = false;
                cfgRS485 = "0";
                RS485Mode_Checked = false;
                ExtBaud = ExtFraming = "";
                RS485_Text = "2";
                foreach (string line in cfg)
                {
                    if (myEquals("AT+G", line))
                    {
                        // Only the five-character form counts, e.g. AT+G1; any last character but
                        // 0 turns GPRS on.
                        if (line.Length == 5)
                        {
                            cfgGPRS = line.Substring(4);
                            if (cfgGPRS[0] == '0') GPRS_Checked = false;
                            else GPRS_Checked = true;
                        }
                    }
                    else if (myEquals("AT+CGDCONT=", line))
                    {
                        // The third comma field is the APN, so AT+CGDCONT=1,IP,internet gives
                        // internet.
                        string[] sse = line.Split(new char[] { ',' });
                        if (sse.Length >= 3)
                        {
                            cfgAPN = string.Copy(sse[2]);
                        }
                    }
                    else if (myEquals("AT+0", line) | myEquals("AT+1", line) | myEquals("AT+2", line) | myEquals("AT+3", line) | myEquals("AT+4", line) |
                      myEquals("AT+5", line) | myEquals("AT+6", line) | myEquals("AT+7", line))
                    {
                        // Exactly four characters, e.g. AT+3: the digit selects baud and framing
                        // as in the table below, the reverse of the encoding in deviceToConfig.
                        if (line.Length == 4)
                        {
                            cfgSerial = true;
                            cfgSerialOption = line.Substring(3);
                            switch (cfgSerialOption)
                            {
                                case "0":
                                    ExtBaud = "9600";
                                    ExtFraming = "8,N,1";
                                    break;
                                case "1":
                                    ExtBaud = "9600";
                                    ExtFraming = "7,E,1";
                                    break;
                                case "2":
                                    ExtBaud = "4800";
                                    ExtFraming = "8,N,1";
                                    break;
                                case "3":
                                    ExtBaud = "4800";
                                    ExtFraming = "7,E,1";
                                    break;
                                case "4":
                                    ExtBaud = "2400";
                                    ExtFraming = "8,N,1";
                                    break;
                                case "5":
                                    ExtBaud = "2400";
                                    ExtFraming = "7,E,1";
                                    break;
                                case "6":
                                    ExtBaud = "1200";
                                    ExtFraming = "8,N,1";
                                    break;
                                case "7":
                                    ExtBaud = "1200";
                                    ExtFraming = "7,E,1";
                                    break;
                                default:
                                    ExtBaud = "9600";
                                    ExtFraming = "8,N,1";
                                    break;
                            }
                        }
                    }
                    else if (myEquals("AT#USERID=", line))
                    {
                        // The text after the first '=', up to any second '=', is the user; a
                        // non-empty user or password turns authentication on.
                        string[] sse = line.Split(new char[] { '=' });
                        if (sse.Length >= 2)
                        {
                            cfgUSER = string.Copy(sse[1]);
                            if (cfgUSER.Length > 0)
                                cfgGPRSAuth = true;
                        }
                    }
                    else if (myEquals("AT#PASSW=", line))
                    {
                        string[] sse = line.Split(new char[] { '=' });
                        if (sse.Length >= 2)
                        {
                            cfgPASS = string.Copy(sse[1]);
                            if (cfgPASS.Length > 0)
                                cfgGPRSAuth = true;
                        }
                    }
                    else if (myEquals("AT#TCPPORT=", line))
                    {
                        // A non-empty port turns the port step on.
                        string[] sse = line.Split(new char[] { '=' });
                        if (sse.Length >= 2)
                        {
                            cfgTcpPortNumber = string.Copy(sse[1]);
                            if (cfgTcpPortNumber.Length > 0)
                            {
                                cfgIPPort = true;
                                IPPortNumber = cfgTcpPortNumber;
                            }
                        }

                    }
                    else if (myEquals("AT#RS485=", line))
                    {
                        // A non-empty RS485 value turns on both the serial step and the RS485
                        // step.
                        string[] sse = line.Split(new char[] { '=' });
                        if (sse.Length >= 2)
                        {
                            cfgRS485 = string.Copy(sse[1]);
                            if (cfgRS485.Length > 0)
                            {
                                cfgSerial = true;
                                RS485_Text = cfgRS485;
                                RS485Mode_Checked = true;
                            }
                        }

                    }
                    else
                    {
                        // Lines not recognised above only go to the console.
                        Console.WriteLine("Unknown cmd in cfg file:" + line);
                    }

                }

                LogAddCR("loaded configuration processed",Color.Black);
                // GPRS stays off unless an AT+G line with a digit other than 0 was seen.
                if (!GPRS_Checked)
                {
                    LogAddCR("WARNING: GPRS will be disabled on device", Color.Red);
                }

            }
        }





        /// <summary>
        /// In firmware mode the chosen file becomes FWUPFileName and starting is enabled. Otherwise
        /// a .cfg file is read: the text before the first ';' on each line is one command,
        /// processConfig applies them once, and cfgLoaded makes BatchThread use these settings for
        /// every row instead of the grid columns.
        /// </summary>
        private void BCFBrowseCfgButton_Click(object sender, EventArgs e)
        {
            if (bcfFWUPMode)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    FWUPFileName = dlg.FileName;
                    FirmwareLocationTB.Text = dlg.FileName;

                    startBatchConfigButton.Enabled = true;
                    UpdateModeCB.Enabled = true;
                    ModemPortComboBox.Enabled = true;
                }
            }
            else
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Configuration (*.cfg)|*.cfg|Text files (*.txt)|*.txt|All files (*.*)|*.*";
                dlg.CheckFileExists = true;
                List<string> expandedCfg = new List<string>();


                int lcount = 0;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The per-row configuration columns are hidden because the file's settings
                    // replace them.
                    for (int i = 5; i < dataGridView1.Columns.Count - 1; i++)
                    {
                        dataGridView1.Columns[i].Visible = false;
                    }

                    cfgLoaded = true;
                    FirmwareLocationTB.Text = dlg.FileName;


                    StreamReader sr = new StreamReader(dlg.FileName);
                    while (!sr.EndOfStream)
                    {
                        try
                        {
                            string s2 = sr.ReadLine();
                            string[] st = s2.Split(';');

                            if (st != null)
                            {
                                if (st[0] != null)
                                {
                                    if (st[0].Length > 0)
                                    {
                                        string data = st[0];
                                        // Same trailing cut as in deviceToConfig.
                                        if (data.EndsWith("\\r"))
                                            data = data.Substring(0, data.Length - 2);
                                        expandedCfg.Add(data);
                                    }
                                }
                            }

                            lcount++;
                        }
                        catch
                        {
                        }
                    }
                    sr.Close();
                    processConfig(expandedCfg);

                    startBatchConfigButton.Enabled = true;
                    UpdateModeCB.Enabled = true;
                    ModemPortComboBox.Enabled = true;
                }
            }
        }


        delegate void BatchThreadDelegate();

        /// <summary>
        /// Runs on its own thread and handles the rows in order, waiting for each device before the
        /// next. Grid changes and logging go through helpers that use Invoke. Cancellation is
        /// checked at each stage and returns at once, skipping the end-of-batch logging.
        /// </summary>
        private void BatchThread()
        {
            // RowCount includes the grid's empty new-row line, which is left out.
            int lineStep = dataGridView1.RowCount - 1;
            int done = 0;
            bool validationError = false;
            // The grid belongs to the UI thread, so this thread changes it through Invoke.
            this.Invoke((MethodInvoker)delegate
            {
                dataGridView1.MultiSelect = false;
                dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            });
            // Disabling the start button also locks the mode list, port list and grid.
            buttonStateChange(startBatchConfigButton, false);

            for (int line = 0; line < lineStep; line++)
            {
                Thread.Sleep(20);

                DataGridViewRow row = dataGridView1.Rows[line];

                string statusText = null;
                string ifAbandoned = null;
                validationError = false;
                try
                {
                    if (cancelConnectionFlag)
                    {
                        return;
                    }
                    // A row whose Select cell holds no value makes this unboxing throw; the catch
                    // below then marks the row Error.
                    if ((bool)row.Cells["colSelect"].Value)
                    {
                        string deviceName = "";
                        string FullPhoneNumber = "";
                        string ipAddress = "";
                        int ipPort = 65000;


                        bool phoneNumberValid = true;
                        bool ipAddressValid = true;
                        SetFocusOnRow(row);

                        // Makes the next Online count as a change in
                        // bcf_ConnectionStateChangedEvent.
                        LastConnectionState = TerminalForm.ConnectionState.Offline;
                        try
                        {
                            if (row.Cells["colDeviceName"].Value == null)
                                deviceName = "";
                            else
                                deviceName = ((string)row.Cells["colDeviceName"].Value).Trim();
                        }
                        catch (Exception)
                        {
                        }

                        string tempIpPort = Convert.ToString(row.Cells["colIpPort"].Value).Trim();
                        // In per-row configuration mode the new port is checked here: UInt16.Parse
                        // rejects non-numbers and values over 65535, which marks the row invalid.
                        if (!bcfFWUPMode && !cfgLoaded)
                        {
                            tempIpPort = Convert.ToString(row.Cells["NewIPPort"].Value).Trim();
                            if (tempIpPort.Length > 0)
                            {
                                try
                                {
                                    UInt32 portNumber = UInt16.Parse(tempIpPort);
                                    if (portNumber < 0 || portNumber > 65535)
                                        throw new Exception("New port number out of range");
                                }
                                catch (Exception mex)
                                {
                                    LogAddCR("ERROR processing new IP port number: " + tempIpPort + "\r\n" + mex.Message, Color.Red);
                                    validationError = true;
                                }
                            }
                        }

                        // With GPRS on, an APN is required.
                        try // If GPRS Checked check APN name
                        {
                            if (row.Cells["GPRSON"].Value != null)
                            {
                                if ((Convert.ToString(row.Cells["GPRSON"].Value) == "True") && (((string)row.Cells["NewAPN"].Value == null ||
                                    ((string)row.Cells["NewAPN"].Value).Length == 0)))
                                {
                                    LogAddCR("ERROR if GPRS enabled then APN name required!", Color.Red);
                                    validationError = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Each mode validates only the addresses it will use. An empty address or
                        // number passes validation, and the configure call then returns false for
                        // it.
                        switch (batch_mode)
                        {
                            case BATCH_MODE.ONLY_TCP:
                                try
                                {
                                    ipAddress = ((string)row.Cells["colIpAddress"].Value).Trim();
                                    if ((ipAddress != "") && !Utils.ValidateIPv4(ipAddress))
                                    {
                                        ipAddressValid = false;
                                        LogAddCR("ERROR IP Address format invalid", Color.Red);
                                    }
                                }
                                catch (Exception)
                                {
                                    LogAddCR("ERROR processing IP Address", Color.Red);
                                    ipAddressValid = false;
                                }

                                tempIpPort = Convert.ToString(row.Cells["colIpPort"].Value).Trim();
                                if (tempIpPort.Length > 0)
                                {
                                    try
                                    {
                                        ipPort = UInt16.Parse(tempIpPort);
                                        if (ipPort < 0 || ipPort > 65535)
                                            throw new Exception("Port number out of range");
                                    }
                                    catch (Exception mex)
                                    {
                                        LogAddCR("ERROR processing IP Port Number: " + tempIpPort + "\r\n" + mex.Message, Color.Red);
                                        validationError = true;
                                    }
                                }

                                break;
                            case BATCH_MODE.ONLY_CSD:
                                try
                                {
                                    FullPhoneNumber = ((string)row.Cells["colPhoneNumber"].Value).Trim();
                                    if ((FullPhoneNumber != "") && !Utils.IsPhoneNumber(FullPhoneNumber))
                                    {
                                        phoneNumberValid = false;
                                        LogAddCR("ERROR Phone Number invalid", Color.Red);
                                    }
                                }
                                catch (Exception)
                                {
                                    LogAddCR("ERROR processing Phone Number", Color.Red);
                                    phoneNumberValid = false;
                                }
                                break;
                            case BATCH_MODE.TCP_FALLBACK_CSD:
                            case BATCH_MODE.CSD_FALLBACK_TCP:
                                try
                                {
                                    ipAddress = ((string)row.Cells["colIpAddress"].Value).Trim();
                                    if ((ipAddress != "") && !Utils.ValidateIPv4(ipAddress))
                                    {
                                        ipAddressValid = false;
                                        LogAddCR("ERROR IP Address format invalid", Color.Red);
                                    }
                                }
                                catch (Exception)
                                {
                                    LogAddCR("ERROR processing IP Address", Color.Red);
                                }

                                tempIpPort = Convert.ToString(row.Cells["colIpPort"].Value).Trim();
                                if (tempIpPort.Length > 0)
                                {
                                    try
                                    {
                                        ipPort = UInt16.Parse(tempIpPort);
                                        if (ipPort < 0 || ipPort > 65535)
                                            throw new Exception("Port number out of range");
                                    }
                                    catch (Exception mex)
                                    {
                                        LogAddCR("ERROR processing IP Port Number: " + tempIpPort + "\r\n" + mex.Message, Color.Red);
                                        validationError = true;
                                    }
                                }

                                try
                                {
                                    FullPhoneNumber = ((string)row.Cells["colPhoneNumber"].Value).Trim();
                                    if ((FullPhoneNumber != "") && !Utils.IsPhoneNumber(FullPhoneNumber))
                                    {
                                        phoneNumberValid = false;
                                        LogAddCR("ERROR Phone Number invalid", Color.Red);
                                    }
                                }
                                catch (Exception)
                                {
                                    LogAddCR("ERROR processing Phone Number", Color.Red);
                                }
                                break;
                        }

                        // A row needs a device name and no validation error to be run.
                        if (deviceName.Length > 0 && !validationError)
                        {
                            modem_SendStatusChangedEvent(this, 0);
                            LogAddCR("processing [" + (line + 1) + "]: " + deviceName, Color.Black);
                            deviceCounter++;
                            BatchStatusChangedEvent(this, deviceCounter);

                            // Per-row settings are applied before connecting, unless a .cfg file
                            // or firmware mode is in use.
                            if (!bcfFWUPMode && !cfgLoaded)
                            {
                                deviceToConfig(row);
                            }

                            switch (batch_mode)
                            {
                                // When TCP fails without a cancel, only a log line is written;
                                // statusText stays null, so the Result cell and the tick stay as
                                // they were.
                                case BATCH_MODE.ONLY_TCP:
                                    if (ipAddressValid)
                                    {

                                        IPAddressError = false;
                                        if (configureTCP(ipAddress, ipPort))
                                        {
                                            LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (IP)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }
                                        Thread.Sleep(100);
                                            if (ipAddress.Length > 0)
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                            else
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " skipped, no IP Address", Color.Black);

                                        }
                                    }
                                    break;
                                case BATCH_MODE.ONLY_CSD:
                                    if (phoneNumberValid)
                                    {
                                        if (configureCSD(FullPhoneNumber))
                                        {
                                            LogAddCR("CSD " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (CSD)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }
                                            Thread.Sleep(100);
                                            LogAddCR("remote " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " failed";
                                        }
                                    }
                                    break;
                                // TCP first; if it fails, CSD is tried when the number is valid.
                                // An invalid address goes straight to CSD.
                                case BATCH_MODE.TCP_FALLBACK_CSD:

                                    if (ipAddressValid)
                                    {

                                        IPAddressError = false;
                                        if (configureTCP(ipAddress, ipPort))
                                        {
                                            LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (IP)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }
                                        Thread.Sleep(100);
                                            if (ipAddress.Length > 0)
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                            else
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " skipped, no IP Address", Color.Black);

                                            if (phoneNumberValid && configureCSD(FullPhoneNumber))
                                            {
                                                LogAddCR("CSD " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                                statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (CSD)";
                                            }
                                            else
                                            {
                                                if (cancelConnectionFlag)
                                                {
                                                    return;
                                                }
                                            Thread.Sleep(100);
                                                LogAddCR("remote " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                                statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " failed";
                                            }
                                        }
                                    }
                                    else if (phoneNumberValid) // try CSD fallback if no ipAddress
                                    {
                                        if (configureCSD(FullPhoneNumber))
                                        {
                                            LogAddCR("CSD " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (CSD)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }
                                            Thread.Sleep(100);
                                            LogAddCR("remote " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " failed";
                                        }
                                    }
                                    else
                                    {
                                        if (!phoneNumberValid || !ipAddressValid)
                                        {
                                            LogAddCR("Some device information invalid " + (line + 1), Color.Red);
                                            statusText = "Validation error";
                                        }
                                    }

                                    break;

                                // The mirror of the previous mode, with CSD first and TCP as the
                                // fallback.
                                case BATCH_MODE.CSD_FALLBACK_TCP:
                                    if (phoneNumberValid)
                                    {
                                        if (configureCSD(FullPhoneNumber))
                                        {
                                            LogAddCR("CSD " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (CSD)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }

                                            IPAddressError = false;
                                            if (ipAddressValid && configureTCP(ipAddress, ipPort))
                                            {
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                                statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (IP)";
                                            }
                                            else
                                            {
                                                if (cancelConnectionFlag)
                                                {
                                                    return;
                                                }
                                            Thread.Sleep(100);
                                                LogAddCR("remote " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                                statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " failed";
                                            }
                                        }

                                    }
                                    else if (ipAddressValid) // try TCP fallback if no phone number
                                    {
                                        IPAddressError = false;
                                        if (configureTCP(ipAddress, ipPort))
                                        {
                                            LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " successful", Color.Black);
                                            statusText = (bcfFWUPMode ? "firmware update" : "configuration") + " OK (IP)";
                                        }
                                        else
                                        {
                                            if (cancelConnectionFlag)
                                            {
                                                return;
                                            }
                                        Thread.Sleep(100);
                                            if (ipAddress.Length > 0)
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " failed", Color.Black);
                                            else
                                                LogAddCR("TCP " + (bcfFWUPMode ? "firmware update" : "configuration") + " skipped, no IP Address", Color.Black);
                                        }
                                    }
                                    else
                                    {
                                        if (!phoneNumberValid || !ipAddressValid)
                                        {
                                            LogAddCR("Some device information invalid " + (line + 1), Color.Red);
                                            statusText = "Validation error";
                                        }
                                    }
                                    break;

                            }

                        }
                        else
                        {
                            // A missing name or a validation error gives the result Syntax error,
                            // and the row still counts as handled.
                            if (cancelConnectionFlag)
                            {
                                return;
                            }
                            if (validationError)
                                LogAddCR("Invalid device information in line " + (line + 1), Color.Red);
                            else
                                LogAddCR("Missing device information in line " + (line + 1), Color.Red);

                            statusText = "Syntax error";

                            deviceCounter++;
                            BatchStatusChangedEvent(this, deviceCounter);
                        }
                    }
                    else
                    {
                        // Unticked rows are skipped with a log line and keep their result.
                        if (cancelConnectionFlag)
                        {
                            return;
                        }
                        LogAddCR("Device in row " + (line + 1) + " not selected on the list, skip", Color.Black);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception for a row is logged and the row's result becomes Error.
                    LogAddCR("Row " + (line + 1) + " error: " + ex.Message, Color.Black);
                    statusText = "Error";
                    ifAbandoned = ex.Message;
                    BatchStatusChangedEvent(this, deviceCounter);

                }
                // Result and tick are set on the UI thread; clearing the tick means a rerun skips
                // this row.
                if (statusText != null)
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        row.Cells["colResult"].Value = statusText;
                        row.Cells["colSelect"].Value = false;
                    });
                }
                // Counts every row visited, ticked or not.
                done++;
                if (cancelConnectionFlag)
                {
                    return;
                }

            }

            // Reached only when no cancel happened; the start button is also enabled again by the
            // extra delegate combined in startBatchConfigButton_Click.
            LogAddCR("Finished " + done + " of " + lineStep, Color.Black);
            buttonStateChange(startBatchConfigButton,true);
            buttonStateChange(stopBatchButton,false);
            progressBarUpdateFinish();

        }

        delegate void ButtonStateChangeThreadSafe(Button Button, bool State);
        /// <summary>
        /// Marshals onto the UI thread. The start button also locks or unlocks the mode list, the
        /// port list and the grid with it.
        /// </summary>
        public void buttonStateChange(Button Button, bool State)
        {
            if (Button.InvokeRequired)
            {

                ButtonStateChangeThreadSafe f = new ButtonStateChangeThreadSafe(buttonStateChange);
                this.Invoke(f, new object[] { Button, State });

            }
            else
            {

                Button.Enabled = State;
                if (Button.Name == "startBatchConfigButton")
                {
                    UpdateModeCB.Enabled = State;
                    ModemPortComboBox.Enabled = State;
                    dataGridView1.Enabled = State;
                }
            }
        }


        // Delegates to enable async calls for setting controls properties
        private delegate void LogAddThreadSafe(string LogMessage, Color color, DateTime t, bool addNL);
        /// <summary>
        /// Called to append a message to the log box.
        /// </summary>
        /// <param name="LogMessage">message to append</param>
        public void LogAdd(string LogMessage, Color color, DateTime t, bool addNL)
        {
            // Appends coloured text at the end of the log box from any thread. The caret moves to
            // the end with nothing selected so the colour applies only to the new text, and the
            // colour is reset afterwards. Exceptions, for example after the form is closed, are
            // ignored.
            try
            {
                if (richTextBox1.InvokeRequired)
                {
                    LogAddThreadSafe f = new LogAddThreadSafe(LogAdd);
                    this.Invoke(f, new object[] { LogMessage, color, t, addNL });

                }
                else
                {
                    richTextBox1.SelectionStart = richTextBox1.TextLength;
                    richTextBox1.SelectionLength = 0;

                    richTextBox1.SelectionColor = color;
                    richTextBox1.AppendText(LogMessage);
                    if (addNL)
                        richTextBox1.AppendText(Environment.NewLine);
                    richTextBox1.SelectionColor = richTextBox1.ForeColor;

                    richTextBox1.ScrollToCaret();
                    // VERY expensive call.
                    richTextBox1.Update();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every log line goes to the box and, when file logging is on, to the log file; the file
        /// always gets a line break.
        /// </summary>
        public void LogAdd(string LogMessage, Color color, bool addNL)
        {
            LogAdd(LogMessage, color, DateTime.Now, addNL);
            logFile_writeLine(LogMessage);
        }

        public void LogAddCR(string LogMessage, Color color)
        {
            LogAdd(LogMessage, color, true);
        }



        /// <summary>
        /// Writes the grid to a ';'-separated file chosen by the user, without the Select column,
        /// so loadButton_Click can read it back. The first line holds column names and each later
        /// line one row's cell values, each followed by ';'. Check-box cells with no value are
        /// written as False.
        /// </summary>
        void SaveToCSV(DataGridView DGV)
        {
            string filename = "";
            string sep = (";");
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "CSV (*.csv)|*.csv";
            dlg.FileName = "Output.csv";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                if (System.IO.File.Exists(filename))
                {
                    try
                    {
                        System.IO.File.Delete(filename);
                    }
                    catch (System.IO.IOException ex)
                    {
                        MessageBox.Show("It wasn't possible to write the data to the disk." + ex.Message);
                    }
                }
                int columnCount = DGV.ColumnCount;
                string columnNames = "";
                string[] outputCsv = new string[DGV.RowCount + 1];
                for (int i = 1; i < columnCount; i++)
                {
                    columnNames += DGV.Columns[i].Name.ToString() + sep;
                }
                outputCsv[0] += columnNames;

                // RowCount - 1 leaves out the empty new-row line.
                for (int i = 1; (i - 1) < DGV.RowCount - 1; i++)
                {
                    for (int j = 1; j < columnCount; j++)
                    {
                        if (DGV.Rows[i - 1].Cells[j].Value != null)
                        {
                            if ("DataGridViewCheckBoxColumn" == DGV.Columns[j].GetType().Name)
                                if (DGV.Rows[i - 1].Cells[j].Value.ToString() == "")
                                {
                                    outputCsv[i] += "False" + sep;
                                }
                                else
                                {
                                    outputCsv[i] += DGV.Rows[i - 1].Cells[j].Value.ToString() + sep;
                                }
                            else
                                outputCsv[i] += DGV.Rows[i - 1].Cells[j].Value.ToString() + sep;
                        }
                        else
                        {
                            if ("DataGridViewCheckBoxColumn" == DGV.Columns[j].GetType().Name)
                            {
                                outputCsv[i] += "False" + sep;
                            }
                            else outputCsv[i] += sep;
                        }
                    }
                }
                System.IO.File.WriteAllLines(dlg.FileName, outputCsv, Encoding.UTF8);
                MessageBox.Show("list saved.");
            }
        }





        /// <summary>
        /// Raises ConnectionStateChangedEvent on the UI thread with a message for the state. The
        /// start controls are re-enabled by the batch thread when it ends, not on each Offline.
        /// </summary>
        public void ConnectionStateChangedEventCallback(TerminalForm.ConnectionState State)
        {
            // Marshals onto the UI thread and raises the event synchronously; the form's own
            // bcf_ConnectionStateChangedEvent is the subscriber.
            if (this.InvokeRequired)
            {

                ConnectionStateChanedEventCallbackThreadSafe f =

                    new ConnectionStateChanedEventCallbackThreadSafe(ConnectionStateChangedEventCallback);
                this.Invoke(f, new object[] { State });
            }
            else
            {
                if (ConnectionStateChangedEvent != null)
                {
                    ConnectionStateChangedEventArgs args = new ConnectionStateChangedEventArgs();
                    args.State = State;
                    switch (State)
                    {
                        case (TerminalForm.ConnectionState.Online):
                            args.Message = "Connection opened";
                            break;
                        case (TerminalForm.ConnectionState.Offline):
                            args.Message = "Connection closed";
                            break;
                        case (TerminalForm.ConnectionState.Dialing):
                            args.Message = "Dialing number";
                            break;
                    }

                    ConnectionStateChangedEvent(this, args);
                }
            }
        }


        delegate void modem_SendStatusChangedEventThreadSafe(object sender, int status);
        delegate void modem_SendStatusConfigEventThreadSafe(object sender, int status);
        delegate void BatchStatusChangedEventThreadSafe(object sender, int status);

        delegate void bcf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
        delegate void ConnectionStateChanedEventCallbackThreadSafe(TerminalForm.ConnectionState State);

        /// <summary>
        /// For the modem link the last state seen is returned while the port is open; for TCP only
        /// Online or Offline are possible, from TcpClient.Connected. Any other link type, or a link
        /// not yet created, gives Offline.
        /// </summary>
        public TerminalForm.ConnectionState GetConnectionState()
        {
            TerminalForm.ConnectionState state = TerminalForm.ConnectionState.Offline;
            switch (ConnType)
            {
                case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                    if (ModemConn != null)
                    {
                        if (ModemConn.IsOpen)
                        {
                            state = LastConnectionState;
                        }
                    }
                    break;
                case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                    if (TcpConn != null)
                    {
                        if (TcpConn.Connected)
                            state = TerminalForm.ConnectionState.Online;
                    }
                    break;
            }

            return state;
        }

        /// <summary>
        /// Replaced by BatchTcpConnectThread for every TCP attempt.
        /// </summary>
        public TcpClient TcpConn = null;
        /// <summary>
        /// Replaced by configureCSD for every dial.
        /// </summary>
        private SerialPort ModemConn = null;

        /// <summary>
        /// Calls the form's own handler directly, on the caller's thread, once the event has any
        /// subscriber; the parsers marshal onto the UI thread themselves.
        /// </summary>
        private void MessageReceivedEventCallback(string Message)
        {
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEventArgs args = new MessageReceivedEventArgs();
                args.Message = Message;
                bcf_MessageReceivedEvent(this, args);
            }
        }

        /// <summary>
        /// Handles async callback from BeginRead on the TCP stream.
        /// </summary>
        private void BatchTcpConn_DataReceived(IAsyncResult result)
        {
            // Completes one read on a thread-pool thread and issues the next, so reading continues
            // until the client disconnects or a read returns 0 bytes. Exceptions, for example
            // after the client is closed, end the chain silently.
            try
            {
                if (TcpConn != null)
                {
                    if (TcpConn.Connected)
                    {
                        NetworkStream ns = TcpConn.GetStream();
                        int iRx = ns.EndRead(result);

                        if (iRx > 0)
                        {
                            bool doFWUpd = false;
                            byte[] receiveBuffer = (byte[])result.AsyncState;
                            if (bcfFWUpdate != null)
                            {
                                // During a firmware upload, while its status is 1 to 4, raw bytes
                                // go to FWUpdate instead of the text parsers.
                                doFWUpd = (bcfFWUPMode && ((bcfFWUpdate.FWUpdateStatus > 0) && (bcfFWUpdate.FWUpdateStatus < 5)));
                            }
                            if (doFWUpd)
                            {
                                bcfFWUpdate.TCPDataReceived(receiveBuffer, iRx);
                            }
                            else
                            {
                                string buffer = System.Text.Encoding.ASCII.GetString(receiveBuffer,0,iRx); // response data from target device
                                
                                MessageReceivedEventCallback(buffer);
                            }

                            // The same buffer is passed again as the state of the next read.
                            ns.BeginRead(receiveBuffer, 0, receiveBuffer.Length, new AsyncCallback(BatchTcpConn_DataReceived), receiveBuffer);
                        }
                    }
                    else
                    {
                        // A disconnected client reports Offline.
                        ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles async callback from BeginConnect.
        /// </summary>
        private void BatchTcpConn_Connect(IAsyncResult result)
        {
            // Completes the connect started by BatchTcpConnectThread. A failed connect throws in
            // EndConnect and sets IPAddressError, which ends configureTCP's wait.
            try
            {
                TcpConn.EndConnect(result);


                // After Stop, a connection that completes late is closed.
                if (cancelConnectionFlag)
                {
                    if (TcpConn.Connected)
                    {
                        TcpConn.Close();
                    }
                    return;
                }

                if (TcpConn.Connected)
                {
                    // Online is reported before reading starts, then "***" is sent.
                    ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Online);
                    NetworkStream ns = TcpConn.GetStream();
                    byte[] receiveBuffer = new byte[TcpConn.ReceiveBufferSize];
                    ns.BeginRead(receiveBuffer, 0, receiveBuffer.Length, new AsyncCallback(BatchTcpConn_DataReceived), receiveBuffer);

                    string cmd = "***";
                    ConnSendMessage(cmd);
                }
            }
            catch (Exception err)
            {
                ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Offline);
                LogAddCR("ERROR connecting TCP: "+err.Message, Color.Black);
                IPAddressError = true;
            }
        }

        private bool TcpIsConnected(TcpClient tcp)
        {
            if (tcp == null) return false;
            if (tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Client.Poll(0, SelectMode.SelectWrite))
                return true;
            return false;
        }

        /// <summary>
        /// Called to start the TCP connect with the connector.
        /// </summary>
        private void BatchTcpConnectThread()
        {
            // Creates the client, starts the connect and returns; configureTCP polls TcpConn until
            // the callback has finished.
            TcpConn = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            TcpConn.BeginConnect(IpAddress, TcpPort, new AsyncCallback(BatchTcpConn_Connect), TcpConn);
        }

        /// <summary>
        /// Set by BatchTcpConn_Connect on a failed connect and cleared by BatchThread before each
        /// attempt.
        /// </summary>
        private bool IPAddressError = false;

        /// <summary>
        /// Connects to one device over TCP, reads its status, then writes configuration or uploads
        /// firmware, all on the batch thread. It returns true on success and false for an empty
        /// address, a cancel, a failed connect or upload, or a configure sequence that stopped
        /// below step 11; exceptions are logged and give false.
        /// </summary>
        private bool configureTCP(string ipAddress, int ipPort)
        {

            try
            {
                if (ipAddress.Length == 0) return false;
                LogAddCR("Device IP connection " + ipAddress + ":" + ipPort, Color.Black);
                // The link type is set before connecting so sends and state checks use TCP.
                ConnType = (int)TerminalForm.CONN_TYPE.CONN_GPRS; // TCP/IP connection

                IpAddress = ipAddress;
                TcpPort = ipPort;
                connThread = new Thread(BatchTcpConnectThread);
                connThread.Start();
                while (TcpConn == null)
                {
                    Thread.Sleep(1000);
                }
                // No overall timeout: the wait ends on connect, on cancel or on a connect error.
                while (!TcpConn.Connected)
                {
                    if (cancelConnectionFlag)
                    {
                        try
                        {
                            TcpConn.Close();
                        }
                        catch (Exception)
                        {
                        }

                        LogAddCR("TCP connection cancelled", Color.Black);
                        return false;
                    }
                    else
                    if (IPAddressError)
                    {
                        TcpConn.Close();
                        return false;
                    }


                    Thread.Sleep(1000);
                }
                LogAddCR("Connected to device: TCP", Color.Black);
                // Waits 15 s after connecting before the first command.
                Thread.Sleep(15000);

                if (ReadStatusSeq != null)
                {
                    LogAddCR("Read device info", Color.Black);
                    // Routes received data to the read parser; the wait ends when the sequence has
                    // stopped and enableUserActions has cleared startedOperation.
                    startedOperation = 1; //read status
                    ReadStatusSeq.startSequence();
                    Thread.Sleep(1000);
                    while (ReadStatusSeq.isRunning() || (startedOperation > 0))
                    {
                        Thread.Sleep(1000);
                    }
                }

                Thread.Sleep(1000);
                if (bcfFWUPMode)
                {
                    if (doFWUpdate())
                    {
                        LogAddCR("TCP Firmware update completed: " + IpAddress + ":" + ipPort, Color.Black);
                    }
                    else
                    {
                        Thread.Sleep(1000);

                        // After a failed upload, disconnectCSD closes the TCP link, since ConnType
                        // is not the modem link.
                        disconnectCSD();

                        Thread.Sleep(1000);
                        return false;
                    }
                    Thread.Sleep(1000);
                }
                else
                {
                    if (ConfigureSeq != null)
                    {
                        LogAddCR("Writing configuration to device", Color.Black);
                        // Routes received data to the configure parser.
                        startedOperation = 2; // write configuration
                        ConfigureSeq.startSequence();

                        while (ConfigureSeq.isRunning())
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    // Success means the configure sequence reached step 11 (the restart command),
                    // or 12 once that got its OK. A timeout or abort before that counts as failure.
                    if (ConfigureSeq.sequenceStep >= 11)
                        LogAddCR("Writing configuration completed: " + IpAddress + ":" + ipPort, Color.Black);

                    // The link is closed whether or not configuration succeeded.
                    CloseConnection();

                    if (ConfigureSeq.sequenceStep < 11)
                        return false;
                }

                Thread.Sleep(2500);
                return true;
            }
            catch (Exception ex)
            {
                LogAddCR("ERROR TCP:" + ex.Message, Color.Red);
            }

            return false;
        }
        /// <summary>
        /// Ends the current link. On the modem link while online it sends "+++", waits 5 s, sends
        /// ATH and sets Disconnecting, after which the 'K' of the modem's reply closes the port.
        /// While dialing it sends ATH, waits 3 s and closes. Other link types are closed at once;
        /// startedOperation 6 keeps received data away from the parsers.
        /// </summary>
        private void disconnectCSD()
        {
            signalStrengthUpdate(0);

            if (ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
            {
                startedOperation = 6; //disconnect
                string cmd;
                switch (LastConnectionState)
                {
                    case TerminalForm.ConnectionState.Online:
                        cmd = "+++";
                        ConnSendMessage(cmd);

                        Thread.Sleep(5000);
                        cmd = "ATH\r";
                        ConnSendMessage(cmd);
                        ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Disconnecting);
                        break;
                    case TerminalForm.ConnectionState.Dialing:
                        cmd = "ATH\r";
                        ConnSendMessage(cmd);
                        Thread.Sleep(3000);
                        CloseConnection();
                        startedOperation = 0;
                        break;
                    case TerminalForm.ConnectionState.Disconnecting:
                        break;
                }

            }
            else
            {
                CloseConnection();
                startedOperation = 0;
            }
        }

        /// <summary>
        /// Stops each running timer and logs which one it was with its interval.
        /// </summary>
        public void stopTimers()
        {
            if (startReadTimer.Enabled)
            {
                LogAddCR("R Timer " + startReadTimer.Interval, Color.Black);
                startReadTimer.Stop();
            }
            if (startConfigureTimer.Enabled)
            {
                LogAddCR("C Timer " + startConfigureTimer.Interval, Color.Black);
                startConfigureTimer.Stop();
            }
            if (falseOKTimer.Enabled)
            {
                LogAddCR("F Timer " + falseOKTimer.Interval, Color.Black);
                falseOKTimer.Stop();
            }
            if (closeConnTimer.Enabled)
            {
                LogAddCR("N Timer " + closeConnTimer.Interval, Color.Black);
                closeConnTimer.Stop();
            }
        }

        /// <summary>
        /// Dials one device through the local modem and, once online, reads its status and then
        /// uploads firmware or writes configuration, like configureTCP. It returns true on success;
        /// no number, a failed dial, a cancel, a failed upload or a configure sequence below step
        /// 11 gives false.
        /// </summary>
        private bool configureCSD(string phoneNumber)
        {

            LogAddCR("CSD <" + phoneNumber + "> " + (bcfFWUPMode ? "FWUP" : "CNF"), Color.Black);
            ModemDialNumber = phoneNumber;
            ConnType = (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT;
            int i = 0;
            // 600 waits of 100 ms, so the dial is given up after about 60 s.
            int timeout = 600;// x 100ms
            try
            {
                if (phoneNumber.Length == 0) return false;
                if (ModemConn != null)
                    if (ModemConn.IsOpen)
                        ModemConn.Close();
                // Opened at 9600, the rate at index 4.
                ModemConn = new SerialPort(ModemComPortList[ModemPortIndex], ModemBaudRateList[ModemBaudRateIndex]);
                // Code page 28591 maps each byte to the character with the same code, 0 to 255,
                // which RemoveParity relies on.
                ModemConn.Encoding = Encoding.GetEncoding(28591);
                ModemConn.NewLine = "\r\n";
                ModemConn.ReadTimeout = 250;
                ModemConn.WriteTimeout = 250;
                ModemConn.Open();
                // Mono never raises DataReceived, so the port is read by TerminalForm.BeginSerialRead.
                TerminalForm.BeginSerialRead(ModemConn, (buffer, count) => MessageReceivedEventCallback(ModemConn.Encoding.GetString(buffer, 0, count)));
                if (ModemConn.IsOpen)
                {
                    if (ModemDialNumber == null) ModemDialNumber = "";
                    if (ModemDialNumber.Length > 0)
                    {
                        // Reset so partial matches left from an earlier call cannot complete
                        // early.
                        ConnectParseIndex = 0;
                        DisConnectParseIndex = 0;
                        ModemConn.Write("\r");
                        Thread.Sleep(1000);
                        if (cancelConnectionFlag)
                        {
                            ModemConn.Close();
                            LastConnectionState = TerminalForm.ConnectionState.Offline;
                            LogAddCR("CSD Firmware update cancelled: " + ModemDialNumber, Color.Black);
                            return false;
                        }
                        // Dialing is raised before ATD is written, so FeedConnectionStatus is
                        // already matching CONNECT when the modem answers.
                        string cmd = "ATD" + ModemDialNumber + "\r";
                        LogAddCR("Dialing...", Color.Black);
                        ConnectionStateChangedEventCallback(TerminalForm.ConnectionState.Dialing);
                        ModemConn.Write(cmd);
                        // Waits while the state is Dialing; CONNECT makes it Online and NO CARRIER
                        // Offline.
                        do
                        {
                            Thread.Sleep(100);
                            i++;
                            // On timeout the call is hung up and the port closed; the state is set
                            // to Offline directly, without the event.
                            if (i > timeout)
                            {
                                LogAdd("timed out",Color.Black, true);
                                cmd = "ATH\r";
                                ModemConn.Write(cmd);
                                Thread.Sleep(5000);
                                ModemConn.Close();
                                LastConnectionState = TerminalForm.ConnectionState.Offline;
                                break;
                            }
                            // On cancel the modem is sent "+++", a CR and ATH before the port
                            // closes.
                            if (cancelConnectionFlag)
                            {
                                 ModemConn.Write("+++");
                                Thread.Sleep(1000);
                                ModemConn.Write("\r");
                                Thread.Sleep(500);
                                cmd = "ATH\r";
                                ModemConn.Write(cmd);
                                Thread.Sleep(5000);
                                ModemConn.Close();
                                LastConnectionState = TerminalForm.ConnectionState.Offline;
                                break;
                            }
                        }
                        while (GetConnectionState() == TerminalForm.ConnectionState.Dialing);
                        LogAdd("",Color.Black,true);
                    }
                    else
                    {
                        LogAddCR("NO NUMBER TO DIAL", Color.Red);
                    }

                    // Online runs the device operations and Offline gives false; any other state
                    // falls through to false.
                    switch (GetConnectionState())
                    {
                        case TerminalForm.ConnectionState.Online:
                            LogAddCR("Connected to device: CSD " + ModemDialNumber, Color.Black);
                            Thread.Sleep(1000);

                            if (ReadStatusSeq != null)
                            {
                                LogAddCR("Read device info", Color.Black);
                                startedOperation = 1;// read status
                                ReadStatusSeq.startSequence();
                                Thread.Sleep(1000);
                                while (ReadStatusSeq.isRunning() || (startedOperation > 0))
                                {
                                    Thread.Sleep(1000);
                                }
                            }

                            LogAddCR("Next CSD operation: " + (bcfFWUPMode ? "FW update" : "configuration"), Color.Gray);
                            Thread.Sleep(1000);


                            if (bcfFWUPMode)
                            {
                                if (doFWUpdate())
                                {
                                    LogAddCR("CSD Firmware update completed: " + ModemDialNumber, Color.Black);
                                }
                                else
                                {
                                    Thread.Sleep(1000);
                                    disconnectCSD();
                                    Thread.Sleep(1000);
                                    LogAddCR("CSD Firmware update failed: " + ModemDialNumber, Color.Black);
                                    return false;
                                }
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                if (ConfigureSeq != null)
                                {
                                    LogAddCR("Writing configuration to device", Color.Black);
                                    startedOperation = 2; // write configuration
                                    ConfigureSeq.startSequence();

                                    while (ConfigureSeq.isRunning())
                                    {
                                        Thread.Sleep(1000);
                                    }
                                }
                                
                                if (ConfigureSeq.sequenceStep >= 11)
                                    LogAddCR("Writing configuration completed", Color.Black);

                                Thread.Sleep(1000);
                                // The call is hung up whether or not configuration succeeded.
                                disconnectCSD();

                                if (ConfigureSeq.sequenceStep < 11)
                                    return false;
                            }

                            return true;

                        case TerminalForm.ConnectionState.Offline:
                            Thread.Sleep(1000);
                            LogAddCR("CSD Firmware update failed: " + ModemDialNumber, Color.Black);
                            return false;
                    }
                }
                else
                {
                    LogAddCR("ERROR: Can't open modem serial port", Color.Red);
                }
            }
            catch (Exception ex)
            {
                LogAddCR("CSD Firmware update failed: " + ModemDialNumber + " " + ex.Message, Color.Red);
            }

            return false;
        }



        /// <summary>
        /// Starts the upload for the current link and waits until FWUpdate reports status 5 or
        /// higher. The result is true for status 5, the one success.
        /// </summary>
        private bool doFWUpdate()
        {
            if (!bcfFWUPMode) return false;

            // A new FWUpdate for every device; its status starts at 0.
            bcfFWUpdate = new FWUpdate(this);
            
            bcfFWUpdate.FWUpdateStatus = 0;
            modem_SendStatusChangedEvent(this, 0);
            // The upload method is chosen by the current link type, read through the static cf.
            switch (cf.ConnType)
            {
                case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                    bcfFWUpdate.serial_upload();
                    break;
                case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                    bcfFWUpdate.tcpip_upload();
                    break;
            }

            // No timeout: a status of 5 or more ends the wait, and BatchConfigForm_FormClosing
            // sets 6 to end a running upload.
            while (bcfFWUpdate.FWUpdateStatus < 5)
            {
                Thread.Sleep(1000);
            }

            LogAddCR("FW update finished: " + bcfFWUpdate.FWUpdateStatus, Color.Black);
            bool updated = bcfFWUpdate.FWUpdateStatus == 5;
            bcfFWUpdate.FWUpdateStatus = 0;
            // Cleared so TCP data goes back to the text parsers.
            bcfFWUpdate = null;

            return updated;
        }

        delegate void SetFocusOnRowThreadSafe(DataGridViewRow r);
        /// <summary>
        /// Selects the row and moves the current cell to its first column, on the UI thread.
        /// </summary>
        public void SetFocusOnRow(DataGridViewRow r)
        {
            if (this.InvokeRequired)
            {

                SetFocusOnRowThreadSafe f = new SetFocusOnRowThreadSafe(SetFocusOnRow);
                this.Invoke(f, new object[] { r });

            }
            else
            {
                r.Selected = true;
                dataGridView1.CurrentCell = r.Cells[0];
            }
        }


        /// <summary>
        /// Ends a running upload by setting its status to 6, which doFWUpdate counts as failure,
        /// then aborts the batch and connect threads and closes both links. Each step swallows its
        /// own exceptions, including those from a link that was never created.
        /// </summary>
        private void BatchConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (bcfFWUpdate != null)
            {
                if (bcfFWUpdate.FWUpdateStatus > 0)
                {
                    if (bcfFWUpdate.FWUpdateStatus < 5)
                    {
                        bcfFWUpdate.FWUpdateStatus = 6;
                    }
                }
            }
            if (batchThread != null)
            {
                try
                {
                    // Thread.Abort throws PlatformNotSupportedException on .NET Core and later;
                    // the catch ignores it.
                    batchThread.Abort();
                }
                catch (Exception)
                {
                }
            }
            try
            {
                if (connThread != null)
                {
                    if (connThread.IsAlive)
                    {
                        try
                        {
                            if (TcpConn != null)
                            {
                                TcpConn.Close();
                            }
                        }
                        catch (Exception)
                        {
                        }

                        connThread.Abort();
                        connThread = null;
                     }
                    else
                    {
                        connThread.Abort();
                        connThread = null;
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (ModemConn.IsOpen)
                {
                    ModemConn.Close();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (TcpConn.Connected)
                {
                    TcpConn.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ModemPortComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void BatchConfigForm_Shown(object sender, EventArgs e)
        {
            LogAddCR("Batch process in " + (bcfFWUPMode ? "FW update" : "configuration") + " mode", Color.Black);

        }

        /// <summary>
        /// Counts the ticked rows, locks the controls and starts BatchThread on a new thread. Rows
        /// whose Select cell has no value throw in the cast and are not counted.
        /// </summary>
        private void startBatchConfigButton_Click(object sender, EventArgs e)
        {
            int deviceCount = 0;
            cancelConnectionFlag = false;

            foreach (DataGridViewRow r in dataGridView1.Rows)
            {
                if (r != null)
                {
                    try
                    {
                        if ((bool)r.Cells["colSelect"].Value)
                            deviceCount++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (deviceCount == 0)
            {
                LogAddCR("No device selected on the list", Color.Black);
            }

            // The modem port is fixed when the batch starts.
            ModemPortIndex = ModemPortComboBox.SelectedIndex;
            startBatchConfigButton.Enabled = false;
            stopBatchButton.Enabled = true;
            UpdateModeCB.Enabled = false;
            ModemPortComboBox.Enabled = false;
            LogAddCR("Batch process started in " + (bcfFWUPMode ? "FW update" : "configuration") + " mode " + deviceCount + " devices selected", Color.Black);
            progressBar2.Maximum = deviceCount;
            progressBar2.Value = 0;
            deviceCounter = 0;
            dataGridView1.Enabled = false;


            // The combined delegate runs BatchThread and then this lambda on the same thread, so 1
            // s after BatchThread returns, whether it finished or was cancelled, the start button
            // and its controls are enabled again.
            ThreadStart thrBatchRef = new ThreadStart(this.BatchThread);
            thrBatchRef = (ThreadStart)Delegate.Combine(thrBatchRef, new ThreadStart(() =>
            {
                Thread.Sleep(1000);
                buttonStateChange(startBatchConfigButton, true);

            }));
            batchThread = new Thread(thrBatchRef);
            batchThread.Start();
        }

        /// <summary>
        /// Acts only while a batch runs: it sets the cancel flag, stops any upload and sequence,
        /// hangs up the modem, closes TCP and stops the timers. The sleeps, 10 s plus another 10 s
        /// on the modem link, run on the UI thread, so the form does not respond and Invoke calls
        /// from the batch thread wait until this handler returns.
        /// </summary>
        private void stopBatchButton_Click(object sender, EventArgs e)
        {
            if (!startBatchConfigButton.Enabled)
            {
                LogAddCR("Stopping batch process on user request", Color.Black);
                cancelConnectionFlag = true;
                stopBatchButton.Enabled = false;
                try
                {
                    if (bcfFWUPMode && bcfFWUpdate != null)
                    {
                        if (bcfFWUpdate.isRunning())
                        {
                            bcfFWUpdate.stop();
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (ReadStatusSeq != null)
                    {
                        if (ReadStatusSeq.isRunning())
                        {
                            ReadStatusSeq.stopSequence();
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (ConfigureSeq != null)
                    {
                        if (ConfigureSeq.isRunning())
                        {
                            ConfigureSeq.stopSequence();
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
                    {
                        // Reopens the port if needed so disconnectCSD can send its hang-up
                        // commands.
                        if (!ModemConn.IsOpen)
                        {
                            ModemConn.Open();
                        }
                        disconnectCSD();
                        Thread.Sleep(10000);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (TcpConn != null)
                    {
                        if (TcpConn.Connected)
                        {
                            TcpConn.Close();
                        }
                    }
                }
                catch (Exception)
                {
                }
                stopTimers();
                Thread.Sleep(10000);
                if (ConnType == (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT)
                {
                    try
                    {
                        ModemConn.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                startBatchConfigButton.Enabled = true;
                UpdateModeCB.Enabled = true;
                ModemPortComboBox.Enabled = true;
                BatchStatusChangedEvent(this, 0);
            }
        }

        delegate void progressBarUpdateThreadSafe(int sequenceStep);
        /// <summary>
        /// Marshals through cf; a value above progressBar1.Maximum throws
        /// ArgumentOutOfRangeException back to the caller.
        /// </summary>
        public void progressBarUpdate(int sequenceStep)
        {
            if (cf.InvokeRequired)
            {

                progressBarUpdateThreadSafe f =

                    new progressBarUpdateThreadSafe(progressBarUpdate);
                cf.Invoke(f, new object[] { sequenceStep });

            }
            else
            {
                if (cmdVerbose)
                {
                    LogAddCR("step " + sequenceStep, Color.Black);
                }

                progressBar1.Value = sequenceStep;
            }
        }

        delegate void progressBarUpdateFinishThreadSafe();
        /// <summary>
        /// Fills the bar only if some progress was shown.
        /// </summary>
        public void progressBarUpdateFinish()
        {
            if (cf.InvokeRequired)
            {

                progressBarUpdateFinishThreadSafe f = new progressBarUpdateFinishThreadSafe(progressBarUpdateFinish);
                cf.Invoke(f, new object[] { });

            }
            else
            {
                if (progressBar1.Value != 0)
                {
                    progressBar1.Value = progressBar1.Maximum;
                }
            }
        }



        /// <summary>
        /// Status text goes to the log.
        /// </summary>
        private void StatusUpdate(string v)
        {
            LogAddCR(v, Color.Black);
        }

        private void signalStrengthUpdate(int cSQ)
        {
            cf.LogAddCR("remote CSQ " + cSQ, Color.Black);
        }


        private void label3_Click(object sender, EventArgs e)
        {

        }



        /// <summary>
        /// Clears startedOperation, which ends the wait loops in configureTCP and configureCSD and
        /// stops routing data to the parsers.
        /// </summary>
        private void enableUserActions()
        {
            if (startedOperation > 0)
            {
                LogAddCR("en_act - op finished : " + startedOperation + " mode:" + (bcfFWUPMode ? "1" : "0"), Color.Black);
                startedOperation = 0;
            }
        }

        private void disableUserActions()
        {
        }

        private void LogSave(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sets the batch mode from the list index and shows the columns that mode reads: 2 phone
        /// number, 3 IP address, 4 IP port.
        /// </summary>
        private void UpdateModeChange(object sender, EventArgs e)
        {
            switch (((ComboBox)sender).SelectedIndex)
            {
                case 0: //TCP/IP
                    batch_mode = BATCH_MODE.ONLY_TCP;
                    dataGridView1.Columns[2].Visible = false;
                    dataGridView1.Columns[3].Visible = true;
                    dataGridView1.Columns[4].Visible = true;
                    break;
                case 1: // CSD
                    batch_mode = BATCH_MODE.ONLY_CSD;
                    dataGridView1.Columns[2].Visible = true;
                    dataGridView1.Columns[3].Visible = false;
                    dataGridView1.Columns[4].Visible = false;
                    break;
                case 2: // TCP/IP fallback to CSD
                    batch_mode = BATCH_MODE.TCP_FALLBACK_CSD;
                    dataGridView1.Columns[2].Visible = true;
                    dataGridView1.Columns[3].Visible = true;
                    dataGridView1.Columns[4].Visible = true;
                    break;
                case 3: // CSD fallback to TCP/IP
                    batch_mode = BATCH_MODE.CSD_FALLBACK_TCP;
                    dataGridView1.Columns[2].Visible = true;
                    dataGridView1.Columns[3].Visible = true;
                    dataGridView1.Columns[4].Visible = true;
                    break;
            }
        }

        private IContainer components = null;

        private GroupBox groupBox1;
        private Button startBatchConfigButton;
        private Button loadButton;
        private Button SaveButton;
        private RichTextBox richTextBox1;
        private DataGridView dataGridView1;
        private Label label2;
        private ComboBox ModemPortComboBox;
        private ProgressBar progressBar1;
        private Label label3;
        private DataGridViewCheckBoxColumn Select;
        private DataGridViewTextBoxColumn DeviceName;
        private DataGridViewTextBoxColumn PhoneNumber;
        private Label label4;
        private TextBox tbLogFileName;
        private ProgressBar progressBar2;
        private Label lbBar1;
        private Label lbBar2;
        private Button stopBatchButton;
        private TableLayoutPanel FirmwareTLP;
        private Button BCFBrowseFWButton;
        private Label DescriptionL;
        private TextBox FirmwareLocationTB;
        private ComboBox UpdateModeCB;
        private Label label1;
        private DataGridViewCheckBoxColumn colSelect;
        private DataGridViewTextBoxColumn colDeviceName;
        private DataGridViewTextBoxColumn colPhoneNumber;
        private DataGridViewTextBoxColumn colIpAddress;
        private DataGridViewTextBoxColumn colIpPort;
        private DataGridViewCheckBoxColumn GPRSON;
        private DataGridViewTextBoxColumn NewAPN;
        private DataGridViewTextBoxColumn NewAPNUser;
        private DataGridViewTextBoxColumn NewAPNPassword;
        private DataGridViewTextBoxColumn NewIPPort;
        private DataGridViewComboBoxColumn NewBaudrate;
        private DataGridViewComboBoxColumn NewFormat;
        private DataGridViewComboBoxColumn NewRS485Mode;
        private DataGridViewTextBoxColumn colResult;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The column order sets the indexes used elsewhere: 0 Select, 1 device
        /// name, 2 phone, 3 IP address, 4 IP port, 5 GPRS On, 6 APN, 7 user, 8 password, 9 new
        /// port, 10 baud, 11 format, 12 RS485 mode, 13 Result.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.UpdateModeCB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.FirmwareTLP = new System.Windows.Forms.TableLayoutPanel();
            this.BCFBrowseFWButton = new System.Windows.Forms.Button();
            this.DescriptionL = new System.Windows.Forms.Label();
            this.FirmwareLocationTB = new System.Windows.Forms.TextBox();
            this.stopBatchButton = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.tbLogFileName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.ModemPortComboBox = new System.Windows.Forms.ComboBox();
            this.startBatchConfigButton = new System.Windows.Forms.Button();
            this.loadButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.colSelect = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colDeviceName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPhoneNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colIpAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colIpPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.GPRSON = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.NewAPN = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.NewAPNUser = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.NewAPNPassword = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.NewIPPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.NewBaudrate = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.NewFormat = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.NewRS485Mode = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colResult = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.Select = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.DeviceName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.PhoneNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.lbBar1 = new System.Windows.Forms.Label();
            this.lbBar2 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.FirmwareTLP.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.UpdateModeCB);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.FirmwareTLP);
            this.groupBox1.Controls.Add(this.stopBatchButton);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.tbLogFileName);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.ModemPortComboBox);
            this.groupBox1.Controls.Add(this.startBatchConfigButton);
            this.groupBox1.Controls.Add(this.loadButton);
            this.groupBox1.Controls.Add(this.SaveButton);
            this.groupBox1.Controls.Add(this.richTextBox1);
            this.groupBox1.Location = new System.Drawing.Point(10, 9);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(2);
            this.groupBox1.Size = new System.Drawing.Size(1186, 303);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Batch Configuration Parameters";
            // 
            // UpdateModeCB
            // 
            this.UpdateModeCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.UpdateModeCB.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.UpdateModeCB.FormattingEnabled = true;
            this.UpdateModeCB.Items.AddRange(new object[] {
            "Only TCP/IP",
            "Only CSD",
            "TCP/IP fallback to CSD",
            "CSD fallback to TCP/IP"});
            this.UpdateModeCB.Location = new System.Drawing.Point(176, 186);
            this.UpdateModeCB.Name = "UpdateModeCB";
            this.UpdateModeCB.Size = new System.Drawing.Size(145, 20);
            this.UpdateModeCB.TabIndex = 18;
            this.UpdateModeCB.SelectedIndexChanged += new System.EventHandler(this.UpdateModeChange);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 185);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Update mode:";
            // 
            // FirmwareTLP
            // 
            this.FirmwareTLP.ColumnCount = 3;
            this.FirmwareTLP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.FirmwareTLP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.FirmwareTLP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 29F));
            this.FirmwareTLP.Controls.Add(this.BCFBrowseFWButton, 2, 0);
            this.FirmwareTLP.Controls.Add(this.DescriptionL, 0, 0);
            this.FirmwareTLP.Controls.Add(this.FirmwareLocationTB, 1, 0);
            this.FirmwareTLP.Location = new System.Drawing.Point(23, 18);
            this.FirmwareTLP.Name = "FirmwareTLP";
            this.FirmwareTLP.RowCount = 1;
            this.FirmwareTLP.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.FirmwareTLP.Size = new System.Drawing.Size(1158, 25);
            this.FirmwareTLP.TabIndex = 16;
            // 
            // BCFBrowseFWButton
            // 
            this.BCFBrowseFWButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.BCFBrowseFWButton.Location = new System.Drawing.Point(1131, 3);
            this.BCFBrowseFWButton.Margin = new System.Windows.Forms.Padding(2);
            this.BCFBrowseFWButton.Name = "BCFBrowseFWButton";
            this.BCFBrowseFWButton.Size = new System.Drawing.Size(25, 19);
            this.BCFBrowseFWButton.TabIndex = 13;
            this.BCFBrowseFWButton.Text = "...";
            this.BCFBrowseFWButton.UseVisualStyleBackColor = true;
            this.BCFBrowseFWButton.Click += new System.EventHandler(this.BCFBrowseCfgButton_Click);
            // 
            // DescriptionL
            // 
            this.DescriptionL.AutoSize = true;
            this.DescriptionL.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DescriptionL.Location = new System.Drawing.Point(3, 0);
            this.DescriptionL.Name = "DescriptionL";
            this.DescriptionL.Size = new System.Drawing.Size(94, 25);
            this.DescriptionL.TabIndex = 0;
            this.DescriptionL.Text = "Configuration:";
            this.DescriptionL.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FirmwareLocationTB
            // 
            this.FirmwareLocationTB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.FirmwareLocationTB.Location = new System.Drawing.Point(103, 3);
            this.FirmwareLocationTB.Name = "FirmwareLocationTB";
            this.FirmwareLocationTB.Size = new System.Drawing.Size(1023, 20);
            this.FirmwareLocationTB.TabIndex = 1;
            // 
            // stopBatchButton
            // 
            this.stopBatchButton.Enabled = false;
            this.stopBatchButton.Location = new System.Drawing.Point(174, 218);
            this.stopBatchButton.Margin = new System.Windows.Forms.Padding(2);
            this.stopBatchButton.Name = "stopBatchButton";
            this.stopBatchButton.Size = new System.Drawing.Size(147, 39);
            this.stopBatchButton.TabIndex = 15;
            this.stopBatchButton.Text = "Stop";
            this.stopBatchButton.UseVisualStyleBackColor = true;
            this.stopBatchButton.Click += new System.EventHandler(this.stopBatchButton_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(337, 282);
            this.label4.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(44, 13);
            this.label4.TabIndex = 14;
            this.label4.Text = "Log File";
            // 
            // tbLogFileName
            // 
            this.tbLogFileName.Location = new System.Drawing.Point(385, 279);
            this.tbLogFileName.Margin = new System.Windows.Forms.Padding(2);
            this.tbLogFileName.Name = "tbLogFileName";
            this.tbLogFileName.Size = new System.Drawing.Size(794, 20);
            this.tbLogFileName.TabIndex = 13;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(338, 56);
            this.label3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(55, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "Messages";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 155);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(79, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "Locale modem:";
            // 
            // ModemPortComboBox
            // 
            this.ModemPortComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ModemPortComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.ModemPortComboBox.FormattingEnabled = true;
            this.ModemPortComboBox.Location = new System.Drawing.Point(176, 153);
            this.ModemPortComboBox.Name = "ModemPortComboBox";
            this.ModemPortComboBox.Size = new System.Drawing.Size(145, 20);
            this.ModemPortComboBox.TabIndex = 9;
            this.ModemPortComboBox.SelectedIndexChanged += new System.EventHandler(this.ModemPortComboBox_SelectedIndexChanged);
            // 
            // startBatchConfigButton
            // 
            this.startBatchConfigButton.Enabled = false;
            this.startBatchConfigButton.Location = new System.Drawing.Point(15, 218);
            this.startBatchConfigButton.Margin = new System.Windows.Forms.Padding(2);
            this.startBatchConfigButton.Name = "startBatchConfigButton";
            this.startBatchConfigButton.Size = new System.Drawing.Size(151, 39);
            this.startBatchConfigButton.TabIndex = 4;
            this.startBatchConfigButton.Text = "Start";
            this.startBatchConfigButton.UseVisualStyleBackColor = true;
            this.startBatchConfigButton.Click += new System.EventHandler(this.startBatchConfigButton_Click);
            // 
            // loadButton
            // 
            this.loadButton.Location = new System.Drawing.Point(15, 98);
            this.loadButton.Margin = new System.Windows.Forms.Padding(2);
            this.loadButton.Name = "loadButton";
            this.loadButton.Size = new System.Drawing.Size(151, 39);
            this.loadButton.TabIndex = 2;
            this.loadButton.Text = "Load list";
            this.loadButton.UseVisualStyleBackColor = true;
            this.loadButton.Click += new System.EventHandler(this.loadButton_Click);
            // 
            // SaveButton
            // 
            this.SaveButton.Location = new System.Drawing.Point(176, 98);
            this.SaveButton.Margin = new System.Windows.Forms.Padding(2);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(145, 39);
            this.SaveButton.TabIndex = 1;
            this.SaveButton.Text = "Save list";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(341, 74);
            this.richTextBox1.Margin = new System.Windows.Forms.Padding(2);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(841, 201);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSelect,
            this.colDeviceName,
            this.colPhoneNumber,
            this.colIpAddress,
            this.colIpPort,
            this.GPRSON,
            this.NewAPN,
            this.NewAPNUser,
            this.NewAPNPassword,
            this.NewIPPort,
            this.NewBaudrate,
            this.NewFormat,
            this.NewRS485Mode,
            this.colResult});
            this.dataGridView1.Location = new System.Drawing.Point(11, 316);
            this.dataGridView1.Margin = new System.Windows.Forms.Padding(2);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(1186, 246);
            this.dataGridView1.TabIndex = 1;
            // 
            // colSelect
            // 
            this.colSelect.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.colSelect.HeaderText = "Select";
            this.colSelect.Name = "colSelect";
            this.colSelect.Width = 43;
            // 
            // colDeviceName
            // 
            this.colDeviceName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.colDeviceName.HeaderText = "DeviceName";
            this.colDeviceName.Name = "colDeviceName";
            this.colDeviceName.Width = 94;
            // 
            // colPhoneNumber
            // 
            this.colPhoneNumber.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.colPhoneNumber.HeaderText = "Phone Number";
            this.colPhoneNumber.Name = "colPhoneNumber";
            this.colPhoneNumber.Width = 95;
            // 
            // colIpAddress
            // 
            this.colIpAddress.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colIpAddress.HeaderText = "IP Address";
            this.colIpAddress.Name = "colIpAddress";
            this.colIpAddress.Width = 77;
            // 
            // colIpPort
            // 
            this.colIpPort.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.colIpPort.HeaderText = "IP Port";
            this.colIpPort.Name = "colIpPort";
            this.colIpPort.Width = 60;
            // 
            // GPRSON
            // 
            this.GPRSON.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.GPRSON.HeaderText = "GPRS On";
            this.GPRSON.Name = "GPRSON";
            this.GPRSON.Width = 54;
            // 
            // NewAPN
            // 
            this.NewAPN.HeaderText = "New APN";
            this.NewAPN.Name = "NewAPN";
            // 
            // NewAPNUser
            // 
            this.NewAPNUser.HeaderText = "New APN username";
            this.NewAPNUser.Name = "NewAPNUser";
            // 
            // NewAPNPassword
            // 
            this.NewAPNPassword.HeaderText = "New APN password";
            this.NewAPNPassword.Name = "NewAPNPassword";
            // 
            // NewIPPort
            // 
            this.NewIPPort.HeaderText = "New IP port";
            this.NewIPPort.Name = "NewIPPort";
            // 
            // NewBaudrate
            // 
            this.NewBaudrate.HeaderText = "New baudrate";
            this.NewBaudrate.Items.AddRange(new object[] {
            "9600",
            "4800",
            "2400",
            "1200"});
            this.NewBaudrate.Name = "NewBaudrate";
            this.NewBaudrate.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.NewBaudrate.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // NewFormat
            // 
            this.NewFormat.HeaderText = "New format";
            this.NewFormat.Items.AddRange(new object[] {
            "8,N,1",
            "7,E,1"});
            this.NewFormat.Name = "NewFormat";
            this.NewFormat.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.NewFormat.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // NewRS485Mode
            // 
            this.NewRS485Mode.HeaderText = "New RS485 mode";
            this.NewRS485Mode.Items.AddRange(new object[] {
            "4-Wire",
            "2-Wire",
            "Disable"});
            this.NewRS485Mode.Name = "NewRS485Mode";
            this.NewRS485Mode.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.NewRS485Mode.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // colResult
            // 
            this.colResult.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colResult.HeaderText = "Result";
            this.colResult.Name = "colResult";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 579);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(1186, 24);
            this.progressBar1.TabIndex = 2;
            // 
            // Select
            // 
            this.Select.HeaderText = "Select";
            this.Select.Name = "Select";
            this.Select.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // DeviceName
            // 
            this.DeviceName.HeaderText = "DeviceName";
            this.DeviceName.Name = "DeviceName";
            // 
            // PhoneNumber
            // 
            this.PhoneNumber.HeaderText = "Phone number";
            this.PhoneNumber.Name = "PhoneNumber";
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(12, 621);
            this.progressBar2.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(1186, 24);
            this.progressBar2.TabIndex = 3;
            // 
            // lbBar1
            // 
            this.lbBar1.AutoSize = true;
            this.lbBar1.Location = new System.Drawing.Point(11, 564);
            this.lbBar1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbBar1.Name = "lbBar1";
            this.lbBar1.Size = new System.Drawing.Size(89, 13);
            this.lbBar1.TabIndex = 4;
            this.lbBar1.Text = "file transfer status";
            // 
            // lbBar2
            // 
            this.lbBar2.AutoSize = true;
            this.lbBar2.Location = new System.Drawing.Point(11, 606);
            this.lbBar2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbBar2.Name = "lbBar2";
            this.lbBar2.Size = new System.Drawing.Size(44, 13);
            this.lbBar2.TabIndex = 5;
            this.lbBar2.Text = "devices";
            // 
            // BatchConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1207, 650);
            this.Controls.Add(this.lbBar2);
            this.Controls.Add(this.lbBar1);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.groupBox1);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "BatchConfigForm";
            this.Text = "Batch Configuration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BatchConfigForm_FormClosing);
            this.Shown += new System.EventHandler(this.BatchConfigForm_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.FirmwareTLP.ResumeLayout(false);
            this.FirmwareTLP.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    } // class end

} // namespace end
