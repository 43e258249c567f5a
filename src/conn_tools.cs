/*
 * Runs a scripted status readout against a connected device and draws text scaled to fit a
 * control. CmdSequence sends one command at a time through the form's connection and collects
 * received chunks into a shared line buffer. It moves to the next command 100 ms after a line
 * ending in OK, or after certain ERROR or Exit replies at fixed steps, and a per-step timer ends
 * the run if no answer arrives. Reply lines recognised by prefix are parsed into the form's
 * ReadStatusResultList slots and labels, and stopSequence writes that list to the log when the
 * form's LogOut and NewReadout flags are both set. The received-data and connection-state handlers
 * re-enter themselves on the form's UI thread through Invoke, while the timer handlers, including
 * the delayed send of the next command, run on timer threads.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Timers;

namespace UniTerm
    {
    /// <summary>
    /// Carries a connection state change; sf_ConnectionStateChangedEvent treats State Online
    /// specially and shows Message in the status bar for every state.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
        {
        public TerminalForm.ConnectionState State;
        public string Message;
        }
    public class ConnectionParametersChangedEventArgs : EventArgs
        {
        public string Parameters;
        }
    public class StatusReportEventArgs : EventArgs
        {
        public string Status;
        }
    public class MessageReceivedEventArgs : EventArgs
        {
        /// <summary>
        /// Holds one received chunk, which cs_MessageReceivedEvent appends to its line buffer, so
        /// it can contain several lines or only part of one.
        /// </summary>
        public string Message;
        }
    public class MessageSentEventArgs : EventArgs
        {
        public string Message;
        }
    /// <summary>
    /// String helpers; Right is the suffix match behind the OK test and the command-echo test in
    /// cs_MessageReceivedEvent.
    /// </summary>
    public static class Unescaper
        {
        /// <summary>
        /// Turns regex-style escapes such as \r or \t in s into the characters they stand for; when
        /// Regex.Unescape rejects the input with an ArgumentException, s itself is returned
        /// unchanged.
        /// </summary>
        public static string Unescape(string s)
            {
            string rs = "";
            try
                {
                rs = System.Text.RegularExpressions.Regex.Unescape(s);
                }
            catch (System.ArgumentException)
                {
                rs = s;
                }
            return rs;
            }

        /// <summary>
        /// Returns the last l characters of s, built by walking backwards from the end and
        /// prepending each one; for example, Right("xyzOK", 2) gives "OK". When l exceeds the
        /// length, the whole string comes back, and an l of zero or less gives "".
        /// </summary>
        public static string Right(string s, int l)
            {
            string rs="";
            char c = ' ';
            int pos = s.Length - 1;

            for (int i = 0; i < l; i++)
                {
                // Stops early once every character has been taken, so a short s never indexes
                // below zero.
                if (pos < 0)
                    break;
                c = s[pos];
                rs = c.ToString() +rs;
                pos--;
                }
            return rs;
            }
        }

    /// <summary>
    /// Fits a string into a layout box by scaling a font between a minimum and a maximum size.
    /// </summary>
    public class FontWizard
        {
        /// <summary>
        /// Measures s, scales the font size by the smaller of the height and width ratios between
        /// layoutSize and the measured extent, clamps it to the two limits, then measures again.
        /// For example, size 20 measuring 100x40 in a 200x40 box gives ratios 1 and 2, so the size
        /// stays 20. With min above max the passed font itself is returned, so the caller must not
        /// dispose both then.
        /// </summary>
        public static Font FlexFont(Graphics g, float minFontSize, float maxFontSize, Size layoutSize, string s, Font f, out SizeF extent)
            {
            // Equal limits pin the size: the font is rebuilt at that size and returned after a
            // single measurement.
            if (maxFontSize == minFontSize)
                f = new Font(f.FontFamily, minFontSize, f.Style);

            extent = g.MeasureString(s, f);

            if (maxFontSize <= minFontSize)
                return f; // No opimization if minSize and maxSize have the same value

            // The smaller ratio wins so the text fits both dimensions; the int layout sizes
            // divided by float extents give float division.
            float hRatio = layoutSize.Height / extent.Height;
            float wRatio = layoutSize.Width / extent.Width;
            float ratio = (hRatio < wRatio) ? hRatio : wRatio;

            float newSize = f.Size * ratio;

            // When even minFontSize is too large the result is still clamped to it, so the text
            // can overflow the box.
            if (newSize < minFontSize)
                newSize = minFontSize;
            else if (newSize > maxFontSize)
                newSize = maxFontSize;

            f = new Font(f.FontFamily, newSize, f.Style);
            // Measured again so the out extent describes the resized font, not the one passed in.
            extent = g.MeasureString(s, f);

            return f;
            }

        /// <summary>
        /// Paint helper that draws text centred in the sender control, sized between 5 and 50
        /// points starting from a 20.25 pt bold font.
        /// </summary>
        public static void OnPaint(object sender, PaintEventArgs e, string text)
            {
            // We assume that the sender is actually a label,
            // otherwise return
            Control label1 = sender as Control;
            if (label1 == null)
                return;

            // The control's own Text is emptied so only the string drawn below is shown.
            label1.Text = string.Empty;

            Rectangle r = label1.ClientRectangle;
            using (Font tryFont = new Font("Microsoft Sans Serif", 20.25f, FontStyle.Bold))
                {
                SizeF extent;
                // Both fonts are disposed by the using blocks; with limits 5 and 50, FlexFont
                // returns a new font, so the two are distinct objects.
                using (Font statusFont = FlexFont(e.Graphics, 5, 50, r.Size, text, tryFont, out extent))
                    {
                    // You can use g.MeasureString(..) to retrieve
                    // the size of the text
                    //
                    // Anchor the text in the middle
                    PointF point = new PointF((r.Width - extent.Width) / 2, (r.Height - extent.Height) / 2);

                    // Offsets are half the leftover space; for example, a 200x40 area with a
                    // 100x30 extent places the text at (50, 5), and text wider than the area gets
                    // a negative offset.
                    e.Graphics.DrawString(text, statusFont, Brushes.Black, point);
                    }
                }
            }
        }

    /// <summary>
    /// Runs a command list over the form's connection and parses replies into the form's status
    /// fields. setCmdList loads the list, startSequence sends the first command and arms the step
    /// timeout, each accepted reply schedules the next command through stepTimer, and stopSequence
    /// ends the run and writes the log.
    /// </summary>
    public class CmdSequence
        {
        /// <summary>
        /// Delegate types used to call the matching method again on the form's UI thread through
        /// Invoke.
        /// </summary>
        private delegate void ReadStatusEndThreadSafe (string message);
        private delegate void SetStatusTextThreadSafe(string message);
        private delegate void cs_MessageReceivedEventThreadSafe(object sender, MessageReceivedEventArgs e);
        private delegate void sf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
        
        private delegate void stopSequenceThreadSafe();
        
        /// <summary>
        /// The owning form; every send, label, log line and result slot goes through it.
        /// </summary>
        private TerminalForm cf = null;
        /// <summary>
        /// Per-step reply timeout; its Elapsed handler aborts the run as timed out.
        /// </summary>
        private System.Timers.Timer sequenceTimer;
        /// <summary>
        /// Ten-second connection timeout; sf_ConnectionStateChangedEvent only reacts to Online
        /// while this timer is enabled.
        /// </summary>
        private System.Timers.Timer connectionTimeout;
        /// <summary>
        /// 100 ms delay between an accepted reply and the next command; stepTimer_Elapsed disables
        /// it each time it fires.
        /// </summary>
        private System.Timers.Timer stepTimer;
        private string[] cmdList = null;
        /// <summary>
        /// Holds a TerminalForm.CmdState value as an int; isRunning, the receive handler and the
        /// timers all branch on it.
        /// </summary>
        private int sequenceState = 0;
        /// <summary>
        /// Index into cmdList of the command awaiting its reply; accepted replies and some parsers
        /// advance it, and an extra advance skips a command.
        /// </summary>
        private int sequenceStep = 0;
        /// <summary>
        /// Progress of the prompt exchange started by an ERROR at step 5: 0 means none, 1 means
        /// waiting to send "/V", and 2 means waiting to send "/G".
        /// </summary>
        private int subStep = 0;
        private int sequenceCount = 0;
        /// <summary>
        /// Milliseconds allowed per step; startSequence sets it by connection type, and
        /// SequenceSend enforces a 200 ms floor.
        /// </summary>
        private int stepTimeout = 5000;
        /// <summary>
        /// Step that stepTimer will send when it fires.
        /// </summary>
        private int delayedStepId = 0;
        /// <summary>
        /// When true, raw receive and step diagnostics are written to the log.
        /// </summary>
        private bool cmdDebug=false;
        private string validResponse;
        private string response;
        /// <summary>
        /// Set while parsing the step-2 status line and kept across lines and runs; the "IP:"
        /// parser stores an address only when this value is "connected".
        /// </summary>
        private string GPRSStatus = "";
        private string GSMNetwork = "";
        private string[] resultList = new string[]{"OK\r", "ERROR\r", "Bootloader" };

        /// <summary>
        /// Static, so it is shared by every CmdSequence instance. Once a reply has been accepted
        /// for the current send, it stops duplicate OK or ERROR lines from advancing the step
        /// twice, until SequenceSend clears it.
        /// </summary>
        private static bool responseReceived = false;
        /// <summary>
        /// Static receive buffer: chunks are appended without LF, and complete CR-terminated lines
        /// are cut from its front, leaving any partial line for the next chunk.
        /// </summary>
        private static string lastResponseReceived = "";

        /// <summary>
        /// Only started and finished count as running; loaded, connecting, terminating and
        /// timed_out do not, so a timed-out run can be restarted or given a new list.
        /// </summary>
        public bool isRunning() { return (sequenceState == (int)TerminalForm.CmdState.started || sequenceState == (int)TerminalForm.CmdState.finished); }

        /// <summary>
        /// Hands control back to the user through the form.
        /// </summary>
        public void onStop()
            {
            cf.enableUserActions();
            }

        /// <summary>
        /// Builds the three timers without starting them; no SynchronizingObject is set, so their
        /// handlers run on timer threads. The sequence timer interval is set on each send.
        /// </summary>
        public CmdSequence(TerminalForm ConnForm)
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
        /// Replaces the command list and marks the sequence loaded, but only while no run is
        /// active; during a run the call is silently ignored.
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

        /// <summary>
        /// Starts a run at the first command with no prompt exchange pending. It does nothing while
        /// running, without a form or without a list, and exceptions from the send path are shown
        /// in the status bar instead of being thrown.
        /// </summary>
        public void startSequence()
            {
            try
                {
                if (!isRunning() && cf!=null && cmdList != null)
                    {
                    // Step timeout by link type: USB 5 s, GPRS 10 s, serial boot 15 s; any other
                    // connection type keeps whatever value the previous run left.
                    switch (cf.ConnType)
                        {
                        case (int)TerminalForm.CONN_TYPE.CONN_USB:
                            stepTimeout = 5000;
                            break;
                        case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                            stepTimeout = 10000;
                            break;
                        case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                            stepTimeout = 15000;
                            break;
                        }

                    cf.StatusUpdate("Reading device status");
                    sequenceStep = 0;
                    subStep = 0;
                    // The shared buffer is emptied so leftovers from an earlier run are not parsed
                    // as replies to this one.
                    lastResponseReceived = "";
                    System.Threading.Thread.Sleep(10);
                    SequenceSend(sequenceStep);
                    }
                }
            catch (Exception e)
                {
                cf.toolStripStatusLabel1.Text = e.Message;
                }
            }

        /// <summary>
        /// Same as startSequence, but begins at command n and leaves subStep unchanged.
        /// </summary>
        public void startSequence(int n)
            {
            try
                {
                // This reset comes before the running check, so it happens even when no run
                // starts.
                cf.ReadStatusResultList[8] = "IP Address: \t";  // make sure its empty to avoid old value to be committed to log file

                if (!isRunning() && cf != null && cmdList != null)
                    {
                    switch (cf.ConnType)
                        {
                        case (int)TerminalForm.CONN_TYPE.CONN_USB:
                            stepTimeout = 5000;
                            break;
                        case (int)TerminalForm.CONN_TYPE.CONN_GPRS:
                            stepTimeout = 10000;
                            break;
                        case (int)TerminalForm.CONN_TYPE.CONN_SER_BOOT:
                            stepTimeout = 15000;
                            break;
                        }

                    cf.StatusUpdate("Reading device status");
                    // With n at or past the end of the list, SequenceSend sends nothing, and the
                    // state does not become started.
                    sequenceStep = n;
                    lastResponseReceived = "";
                    System.Threading.Thread.Sleep(10);
                    SequenceSend(sequenceStep);
                    }
                }
            catch (Exception e)
                {
                cf.toolStripStatusLabel1.Text = e.Message;
                }
            }

        /// <summary>
        /// Ends a run, and when the form has both LogOut and NewReadout set, writes the collected
        /// ReadStatusResultList to the log and re-enables the UI. It can be called from timer
        /// threads, so it first calls itself again on the UI thread.
        /// </summary>
        public void stopSequence()
            {
            if (cf.InvokeRequired)
                cf.Invoke(new stopSequenceThreadSafe(stopSequence), new object[] { });
            else
                {
                // Only an active run is moved to terminating; a timed_out state is kept, and its
                // timer was already disabled.
                if (isRunning())
                    {
                    sequenceState = (int)TerminalForm.CmdState.terminating;
                    sequenceTimer.Enabled = false;
                    }

                try
                    {
                    if (cf.LogOut && cf.NewReadout)
                        {
                        // Positions that get a blank log line before them. lineindex counts only
                        // non-null entries, so if slot 0 is null, the first blank line goes before
                        // slot 1.
                        int[] linelist = { 0, 4 };
                        int lineindex=0;

                        foreach(string st in cf.ReadStatusResultList)
                            {
                            if (st != null)
                                {
                                // Null entries are skipped entirely, and empty ones write nothing.
                                if (linelist.Contains(lineindex++) && st.Length>0)
                                    {
                                    cf.LogAdd("", Color.Black, true);
                                    cf.LogAdd(st,Color.Black, true);
                                    }
                                else if (st.Length > 0)
                                    cf.LogAdd(st, Color.Black, true);
                                }
                            }

                        // A closing blank line is written, then NewReadout is cleared so the same
                        // results are not logged twice, and ReadStatusEnd hides the progress bar.
                        cf.LogAdd("", Color.Black, true);
                        cf.NewReadout = false;
                        ReadStatusEnd("");
                        }
                    // Cleared whether or not anything was written; an exception in the logging
                    // loop skips this line and leaves LogOut set.
                    cf.LogOut = false;
                    }
                catch (System.Exception)
                    {
                    // ignore
                    }
                }
            }

        /// <summary>
        /// Sends command sn with a CR appended, after arming the step timeout, clearing the buffer
        /// and the received flag, and marking the run started. Returns false without sending when
        /// sn is past the end of the list; it also returns false when the send throws, and the
        /// exception's message then goes to the status bar.
        /// </summary>
        private bool SequenceSend(int sn)
            {
            int timeout = 0;

            // Recomputed from the list so the count stays correct if the list was replaced.
            sequenceCount = cmdList.Length;

            if (sn < sequenceCount)
                {
                try
                    {
                    String line = cmdList[sn] + "\r";
                    timeout = stepTimeout;
                    // For example, a stepTimeout of 100 still waits 200 ms.
                    if (timeout < 200) timeout = 200;
                    sequenceTimer.Interval = timeout;
                    sequenceTimer.Start();
                    validResponse = "OK";
                    // Cleared before sending so text still buffered from the previous step is not
                    // read as this command's reply.
                    lastResponseReceived = "";
                    sequenceState = (int)TerminalForm.CmdState.started;
                    // The received flag is cleared before the send, so a quick reply handled on the
                    // UI thread is taken as the answer to this step.
                    responseReceived = false;
                    cf.ConnSendMessage(line);
                    // Blocks the calling thread for 50 ms after each send.
                    System.Threading.Thread.Sleep(50);
                    return true;
                    }
                catch (System.Exception ex)
                    {
                    SetStatusText(ex.Message);
                    }
                }
            return false;
            }

        /// <summary>
        /// Runs on a timer thread 100 ms after delayedSequenceSend; disabling the timer first keeps
        /// the auto-resetting timer from repeating the send.
        /// </summary>
        private void stepTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            stepTimer.Enabled = false;
            stepTimer.Stop();
            SequenceSend(delayedStepId);
            }

        /// <summary>
        /// Defers the send of step sn by the 100 ms stepTimer interval; a second call before it
        /// fires replaces the step, so only the last one is sent.
        /// </summary>
        public void delayedSequenceSend(int sn)
            {
            delayedStepId = sn;
            stepTimer.Start();
            stepTimer.Enabled = true;
            }

        public bool myEquals(string s1, string s2)
            {
            int l = s1.Length;

            if (s2.Length < l) return false;
            return string.Equals(s1, s2.Substring (0,l),StringComparison.OrdinalIgnoreCase);
            }

        /// <summary>
        /// Accepts line as this step's reply although it is not an OK, using the same guarded
        /// advance as a real OK. The step increments once, then either the next command is
        /// scheduled or, after the last, LogOut is set and the run stops so the results are logged.
        /// Unlike the OK path, it leaves falseOKTimer running.
        /// </summary>
        private void handle_as_OK(string line)
            {
            if (!responseReceived)
                {
                responseReceived = true;
                sequenceStep++;
                if (cmdDebug) cf.LogAdd("SP+E:" + line.Length + ":" + line, Color.Black, false);
                if (sequenceStep < sequenceCount)
                    {
                    cf.progressBarReadStatus.Value=sequenceStep;
                    delayedSequenceSend(sequenceStep);
                    }
                else
                    {
                    cf.LogOut = true;
                    stopSequence();
                    }
                }

            }

        /// <summary>
        /// Receive handler: it calls itself again on the UI thread and strips parity when
        /// maskParityRx is set. While the run is in started state, it appends the chunk to the
        /// shared buffer and processes every complete CR-terminated line; data arriving in any
        /// other state is dropped.
        /// </summary>
        public void cs_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
            {
            try
                {
                if (cf.InvokeRequired)
                    {
                    cs_MessageReceivedEventThreadSafe d = new cs_MessageReceivedEventThreadSafe(cs_MessageReceivedEvent);
                    // Invoke blocks the calling thread until the UI thread has handled the chunk.
                    cf.Invoke(d, new object[] { sender, e });
                    }
                else
                    {
                    string s;
                    
                    if (cf.maskParityRx)
                        s = cf.RemoveParity(e.Message);
                    else s = e.Message;

                    if (cmdDebug) cf.LogAdd("RX[" + s.Length +"]:" + s.Replace("\r", "<CR>").Replace("\n", "<LF>"), Color.Green, false);
                    Thread.Sleep(1);

                    if (sequenceState == (int)TerminalForm.CmdState.started)
                        {
                        string res = "OK";

                        // LF characters are dropped so a CR alone ends a line; for example,
                        // "OK\r\n" becomes "OK\r".
                        lastResponseReceived += s.Replace ("\n","");
                        if (cmdDebug) cf.LogAdd("LR["+lastResponseReceived.Length+"]:" + lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>"), Color.Green, false);

                        // During the prompt exchange, each "/?>" prompt at the buffer end gets the
                        // next reply: first "/V", then "/G", which closes the exchange. The prompt
                        // and any "/V" echo are then removed so they never reach the line loop.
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
                                        subStep=0;
                                        break;
                                    }
                                lastResponseReceived = lastResponseReceived.Replace("/?>", "").Replace ("/V\r","");
                                }
                            else
                                {
                                lastResponseReceived = lastResponseReceived.Replace("/V\r","");
                                }
                            }
                        else
                            {
                            // Outside the exchange, a prompt anywhere in the buffer is answered
                            // with "/G". It is not removed here, so it stays until the loop below
                            // consumes its line, and each chunk arriving meanwhile sends "/G"
                            // again.
                            if (lastResponseReceived.Contains("/?>"))
                                {
                                cf.ConnSendMessage("/G");
                                }
                            }

                        // For example, the buffer "+CSQ: 20,0\rOK\rpar" yields two lines, "+CSQ:
                        // 20,0" and "OK", while "par" waits for the rest of its line.
                        while (lastResponseReceived.Contains('\r'))
                            {
                            string[] reslist0 = lastResponseReceived.Split(new char[] { '\r' }, 2);
                            string line = reslist0[0].Trim();

                            if (cmdDebug) cf.LogAdd("SP:" + sequenceStep + " IN:" + e.Message.Length + " LB:" + lastResponseReceived.Length + " SP:"+reslist0.Length +" ["+lastResponseReceived.Replace("\r","<CR>").Replace ("\n", "<LF>")+ "]\r\n", Color.Black, false);
                            // Empty lines skip the whole chain below; the first matching test
                            // wins, so a line ending in OK is never handled by the prefix parsers.
                            if (line.Length > 0)
                                if (string.Equals(res, Unescaper.Right (line,res.Length), StringComparison.OrdinalIgnoreCase))
                                    {
                                    // Only the first accepted reply per send advances the step;
                                    // later OK lines are ignored until SequenceSend clears the
                                    // flag.
                                    if (!responseReceived)
                                        {
                                        responseReceived = true;
                                        // The timer started by a "+CPIN: READY" line is stopped
                                        // once a real OK is seen.
                                        if (cf.falseOKTimer.Enabled) cf.falseOKTimer.Stop();
                                        sequenceStep++;
                                        if (cmdDebug) cf.LogAdd("SP+:" + line.Length + ":" + line, Color.Black, false);
                                        // After the last command the run ends, and LogOut makes
                                        // stopSequence write the results.
                                        if (sequenceStep < sequenceCount)
                                            {
                                            cf.progressBarReadStatus.Value=sequenceStep;
                                            delayedSequenceSend(sequenceStep);
                                            }
                                        else
                                            {
                                            cf.LogOut = true;
                                            stopSequence();
                                            }
                                        }
                                    }
                                else if (myEquals("LPort",line))
                                    {
                                    // Takes the text after the first '='; if there is no '=' or
                                    // the value is outside 0 to 65535, the parse throws and the
                                    // line is dropped.
                                    string[] strvalue = line.Split(new char[] { '=' });
                                    try
                                        {
                                        int port = UInt16.Parse(strvalue[1].Trim());
                                        cf.LogAdd("IP Port:    \t" + port, Color.Black, true);
                                        }
                                    catch (System.Exception)
                                        {
                                        // ignore
                                        }
                                    }
                                else if (myEquals("Exit", line))
                                    {
                                    // "Exit" counts as the reply only at step 5 and is ignored at
                                    // every other step.
                                    if (sequenceStep == 5)
                                        {
                                        handle_as_OK(line);
                                        }
                                    }
                                else if (myEquals("ERROR", line))
                                    {
                                    // At step 3 an ERROR is accepted as the reply, which moves the
                                    // step to 4, so the step-5 check below does not apply to the
                                    // same line.
                                    if (sequenceStep == 3)
                                        {
                                        handle_as_OK(line);
                                        }
                                    // An ERROR at step 5 with no extra exchange yet sends "AT+W"
                                    // and starts the subStep exchange. The line is consumed before
                                    // the break leaves the line loop.
                                    if (subStep == 0 && sequenceStep == 5)
                                        {
                                        cf.ConnSendMessage("AT+W" +"\r");
                                        subStep = 1;
                                        lastResponseReceived = (reslist0.Length == 2) ? reslist0[1] : "";
                                        break;
                                        }
                                    // Debug trace to the console, not to the log.
                                    Console.WriteLine("E at " + sequenceStep + " " + lastResponseReceived);
                                    // Any other ERROR, including one at step 5 after the prompt
                                    // exchange has begun, ends the step like an OK.
                                    if (!responseReceived)
                                        {
                                        responseReceived = true;
                                        sequenceStep++;
                                        if (cmdDebug) cf.LogAdd("SP+E:" + line.Length+":"+line, Color.Black, false);
                                        if (sequenceStep < sequenceCount)
                                            {
                                            cf.progressBarReadStatus.Value = sequenceStep;
                                            delayedSequenceSend(sequenceStep);
                                            }
                                        else
                                            {
                                            cf.LogOut = true;
                                            stopSequence();
                                            }
                                        }
                                    }
                                else if (myEquals("WM-E", line))
                                    {
                                    // At step 0 this is the version line, and at step 2 it is the
                                    // status line split on spaces; WM-E lines at other steps are
                                    // ignored.
                                    switch (sequenceStep)
                                        {
                                        case 0:
                                            cf.LogAdd("Version:    \t" + line, Color.Black, true);
                                            // On links other than USB, the step is advanced here,
                                            // so the OK that follows advances it again and command
                                            // 1 is never sent. For example, at step 0 the OK moves
                                            // to step 2 and cmdList[2] goes out next. The SIM
                                            // label is set to READY without a +CPIN reply.
                                            if (cf.ConnType!=(int)TerminalForm.CONN_TYPE.CONN_USB)
                                                {
                                                sequenceStep++;
                                                cf.SetLabel("SIMStatusL","SIM_STATUS: \tREADY");
                                                }
                                            break;
                                        case 2:
                                            try
                                                {
                                                string[] resitems = line.Split (new char[] {' '});

                                                // An exact, case-sensitive "WM-E1" first token
                                                // selects the older layout: GSM module in token 2,
                                                // firmware label from tokens 1 and 3, port setting
                                                // in token 5, GPRS state in token 6 and network
                                                // state in token 7. A missing token throws to the
                                                // outer catch and leaves the later slots unset.
                                                if (resitems[0].Equals("WM-E1"))
                                                    {
                                                    char[] delimitorChars = { ':', '/' };
                                                    // The GPRS token is split on ':' and '/'. Part 0
                                                    // without its first character is the attach flag,
                                                    // and part 2 is the context state; for example,
                                                    // "+1:0/3" gives attached 1 and context 3, which
                                                    // reads "connected".
                                                    string[] gprsitems = resitems[6].Split(delimitorChars);

                                                    try
                                                        {
                                                        int attached = Int16.Parse(gprsitems[0].Substring(1));
                                                        int context = Int16.Parse(gprsitems[2]);
                                                        // Context 0 reads "not connected" when attached and
                                                        // "not enabled" otherwise; values outside 0 to 3, or
                                                        // a parse failure, keep the previous GPRSStatus,
                                                        // possibly from an earlier run.
                                                        switch (context)
                                                            {
                                                            case 0:
                                                                if (attached > 0)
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
                                                    catch (System.Exception) { }


                                                    try
                                                        {
                                                        // Network state is the token after its first
                                                        // character; 0, 1, 2 and 5 are mapped, and any other
                                                        // value or a parse failure keeps the previous
                                                        // GSMNetwork.
                                                        int gstatus = Int16.Parse(resitems[7].Substring(1));
                                                        switch (gstatus)
                                                            {
                                                            case 0:
                                                                { GSMNetwork = "not registered"; break; }
                                                            case 1:
                                                                { GSMNetwork = "registered"; break; }
                                                            case 2:
                                                                { GSMNetwork = "searching"; break; }
                                                            case 5:
                                                                { GSMNetwork = "roaming"; break; }
                                                            }
                                                        }
                                                    catch (System.Exception) { }


                                                    cf.ReadStatusResultList[5] = "GSM module: \t" + resitems[2];
                                                    cf.SetLabel("FWVersionL", resitems[1] + " " + resitems[3]);

                                                    try
                                                        {
                                                        // The port token without '+' is parsed as Int16 and
                                                        // passed to Settings.Port for its getBaudFrameStr
                                                        // text; if that fails, the raw token is stored
                                                        // instead.
                                                        Settings.Port port = new Settings.Port(Int16.Parse(resitems[5].Replace("+", "")));

                                                        cf.ReadStatusResultList[2] = "port speed/mode: \t" + port.getBaudFrameStr();
                                                        }
                                                    catch (System.Exception)
                                                        {
                                                        cf.ReadStatusResultList[2] = "port speed/mode: \t" + resitems[5];
                                                        }

                                                    // Both slots are written from the fields, so values
                                                    // kept from a previous parse appear here when this
                                                    // line did not update them.
                                                    cf.ReadStatusResultList[7] = "GPRS status: \t" + GPRSStatus;
                                                    cf.ReadStatusResultList[6] = "GSM network: \t" + GSMNetwork;
                                                    }
                                                else    //16+ firmware
                                                    {
                                                    // Newer layout: module in token 1, firmware in token
                                                    // 2, port in token 4, GPRS in token 5 and network in
                                                    // token 6. The GPRS token has only '/' parts, with
                                                    // the attach flag in part 0 after its first
                                                    // character and the context in part 1; for example,
                                                    // "+1/3" gives attached 1 and context 3.
                                                    char[] delimitorChars = { '/' };
                                                    string[] gprsitems = resitems[5].Split(delimitorChars);

                                                    try
                                                        {
                                                        int attached = Int16.Parse(gprsitems[0].Substring(1));
                                                        int context = Int16.Parse(gprsitems[1]);
                                                        switch (context)
                                                            {
                                                            case 0:
                                                                if (attached>0)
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
                                                    catch (System.Exception) { }


                                                    try
                                                        {
                                                        int gstatus = Int16.Parse(resitems[6].Substring(1));
                                                        switch (gstatus)
                                                            {
                                                            case 0:
                                                                { GSMNetwork = "not registered"; break; }
                                                            case 1:
                                                                { GSMNetwork = "registered"; break; }
                                                            case 2:
                                                                { GSMNetwork = "searching"; break; }
                                                            case 5:
                                                                { GSMNetwork = "roaming"; break; }
                                                            }
                                                        }
                                                    catch (System.Exception) { }


                                                    cf.ReadStatusResultList[5] = "GSM module: \t" + resitems[1];
                                                    cf.SetLabel("FWVersionL", resitems[2]);

                                                    try
                                                        {
                                                        Settings.Port port = new Settings.Port(Int16.Parse(resitems[4].Replace("+", "")));

                                                        cf.ReadStatusResultList[2] = "port speed/mode: \t" + port.getBaudFrameStr();
                                                        }
                                                    catch (System.Exception)
                                                        {
                                                        cf.ReadStatusResultList[2] = "port speed/mode: \t" + resitems[4];
                                                        }

                                                    cf.ReadStatusResultList[7] = "GPRS status: \t" + GPRSStatus;
                                                    cf.ReadStatusResultList[6] = "GSM network: \t" + GSMNetwork;
                                                    }
                                                }
                                            catch (System.Exception)
                                                {
                                                // ignore
                                                }
                                            break;
                                        }
                                    }
                                else if (myEquals("^SCID: ", line))
                                    {
                                    // Exactly two space-separated tokens are required; otherwise
                                    // the ICCID label shows "-" and nothing is logged.
                                    string[] resitems = line.Split (new char[] {' '});
                                    if (resitems.Length == 2)
                                        {
                                        cf.LogAdd("SCID:    \t" + resitems[1], Color.Black, true);
                                        cf.SetLabel("ICCIDL",resitems[1]);
                                        }
                                    else
                                        cf.SetLabel("ICCIDL", "-");
                                    }
                                else if (myEquals("+CPIN: READY", line))
                                    {
                                    // falseOKTimer starts here and is stopped by the next accepted
                                    // OK.
                                    cf.SetLabel("SIMStatusL", "SIM_STATUS: \tREADY");
                                    cf.falseOKTimer.Start();
                                    }
                                else if (myEquals("+CSQ: ", line))
                                    {
                                    // 100 stays as the marker for "not parsed" and leads to an
                                    // empty signal field below.
                                    Int16 signal=100;
                                    string[] resitems = line.Split(new char[] { ' ' });

                                    if (resitems.Length == 2)
                                        {
                                        try
                                            {
                                            string[] signalitems = resitems[1].Split(new char[] { ',' });
                                            // The first comma-separated field is the value; once
                                            // parsed, it goes to signalStrengthUpdate before the
                                            // mapping below, including 99.
                                            signal = Int16.Parse(signalitems[0]);
                                            cf.signalStrengthUpdate (signal);
                                            }
                                        catch (System.Exception)
                                            {
                                            // ignore
                                            }
                                        }
                                    if (signal == 100)
                                        {
                                        cf.ReadStatusResultList[9] = "Signal strength: \t";
                                        }
                                    else if (signal == 99)
                                        {
                                        cf.ReadStatusResultList[9] = "Signal strength: \tnot available";
                                        }
                                    else if (signal == 0)
                                        {
                                        cf.ReadStatusResultList[9] = "Signal strength: \tnot available";
                                        }
                                    else if (signal < 32)
                                        {
                                        // Each unit adds 2 dB to -113 dBm: 1 gives -111 dBm, and
                                        // 20 gives -73 dBm.
                                        int rssi = -113 + signal * 2;
                                        cf.ReadStatusResultList[9] = "Signal strength: \t" + rssi + " dBm";
                                        }
                                    else
                                        {
                                        // Any other value, such as 50, is shown as "unknown :50".
                                        cf.ReadStatusResultList[9] = "Signal strength: \tunknown :" + signal;
                                        }


                                    }
                                else if (myEquals("#VOLTAGE=", line))
                                    {
                                    try
                                        {
                                        string vstr;
                                        // Skips the 9-character "#VOLTAGE=" prefix. The first
                                        // comma field is in hundredths of a volt, so 1234 gives
                                        // "12.34 V", using the current culture's decimal
                                        // separator.
                                        vstr = line.Substring(9);
                                        string[] plist = vstr.Split(new char[] { ',' });
                                        int v = UInt16.Parse(plist[0]);
                                        cf.ReadStatusResultList[4] = "Input voltage: \t" + ((float)v / 100).ToString() + " V";
                                        }
                                    catch (System.Exception)
                                        {
                                        // ignore
                                        }
                                    }
                                else if (myEquals("#RS485=", line))
                                    {
                                    try
                                        {
                                        string rsstr;
                                        // Skips the 7-character "#RS485=" prefix. 2 and 4 name the
                                        // wiring, 65535 means the firmware default, other numbers
                                        // are shown as Unknown, and non-numeric text leaves slot 3
                                        // unchanged.
                                        rsstr = line.Substring(7);
                                        int rs485mode = int.Parse(rsstr);
                                        string rsstatus;

                                        switch (rs485mode)
                                            {
                                            case 2: rsstatus = "2-wire";break;
                                            case 4: rsstatus = "4-wire";break;
                                            case 65535: rsstatus = "FW default"; break;
                                            default: rsstatus ="Unknown ("+rs485mode+")"; break;
                                            }
                                        cf.ReadStatusResultList[3] = "RS485 mode: \t" + rsstatus;
                                        }
                                    catch (System.Exception)
                                        {
                                        // ignore
                                        }
                                    }
                                else if (myEquals("IP:", line))
                                    {
                                    try
                                        {
                                        string istr;
                                        // The text after "IP:" is split on ':' so that an
                                        // address:port pair is separated.
                                        istr = line.Substring(3).Trim();
                                        // result is dotted notation IP '192.168.31.105' 
                                        //           or http redirect '10.215.173.1:9201' 
                                        //           or configuration error '0.0.0.0'
                                        string[] plist = istr.Split(new char[] { ':' });
                                        if (plist[0] != "0.0.0.0")
                                            {
                                            if (GPRSStatus == "connected")
                                                cf.ReadStatusResultList[8] = "IP Address: \t" + plist[0]; 
                                            else
                                                cf.ReadStatusResultList[8] = "IP Address: \t";

                                            // A port part advances the step one extra time, so the
                                            // OK that follows skips the next command, as with the
                                            // version line at step 0.
                                            if (plist.Length == 2)
                                                {
                                                sequenceStep++;
                                                cf.ReadStatusResultList[1] = "IP Port:    \t" + plist[1];
                                                }
                                            }
                                            else
                                                {
                                                cf.ReadStatusResultList[8] = "IP Address: \t";
                                                if (plist.Length == 2)
                                                    {
                                                    sequenceStep++;
                                                    cf.ReadStatusResultList[1] = "IP Port:    \t";
                                                    }
                                                }

                                            
                                        }
                                    catch (System.Exception)
                                        {
                                        cf.ReadStatusResultList[8] = "IP Address: \tnot available";
                                        }
                                    }
                                else if (myEquals("#TCPPORT=", line))
                                    {
                                    try
                                        {
                                        string pstr;
                                        // Skips four characters so the split on '=' leaves the
                                        // value as part 1; for example, "#TCPPORT=1234" gives
                                        // "PORT=1234" and then "1234", and anything after a second
                                        // '=' is cut off.
                                        pstr = line.Substring(4);
                                        string[] plist = pstr.Split(new char[] { '=' });
                                        cf.ReadStatusResultList[1] = "IP Port:    \t" + plist[1];
                                        }
                                    catch (System.Exception)
                                        {
                                        // ignore
                                        }
                                    }
                                else if (myEquals("+CGDCONT: 1,\"IP\",", line))
                                    {
                                    string apn;

                                    // 17 is the length of the prefix +CGDCONT: 1,"IP", so the rest
                                    // starts with the APN; quotes are removed, and any later
                                    // fields stay with their commas.
                                    apn=line.Substring(17);
                                    apn = apn.Replace("\"", "");
                                    cf.ReadStatusResultList[0] = "APN name:     \t" + apn;
                                    }
                                else if (sequenceStep == 9)
                                    {
                                    // At step 9 any other non-empty line is taken as the IMEI and
                                    // always logged, but the label gets it only when it is exactly
                                    // 15 digits, and otherwise shows "-".
                                    cf.LogAdd("IMEI:    \t" + line, Color.Black, true);
                                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("^[0-9]+$"); 
                                    if (r.IsMatch(line) && line.Length == 15)
                                        cf.SetLabel ("IMEIL",line);
                                    else
                                        cf.SetLabel("IMEIL", "-");
                                    }
                                else
                                    {
                                    // if this is a device response to a command executed, just ignore it and do not print to log
                                    // all other data is considered extra and gets printed
                                    if (sequenceStep < cmdList.Length && line.Length > 0)
                                        {
                                        // A line ending with the current command text, ignoring
                                        // case, is its echo and is dropped; lines starting with
                                        // "AT" or "/" are dropped as well. Anything else is logged
                                        // with the step, for example "[4]text".
                                        if (string.Equals (cmdList[sequenceStep], Unescaper.Right(line, cmdList[sequenceStep].Length), StringComparison.OrdinalIgnoreCase))
                                            {
                                            }
                                        else
                                            {
                                            if (myEquals("AT", line) == false && line[0] != '/')
                                                cf.LogAdd("[" + sequenceStep + "]" + line, Color.Black, true);
                                            }
                                        }
                                    }


                            // cut off top of string
                            if (reslist0.Length == 2)
                                lastResponseReceived = reslist0[1];
                            else
                                lastResponseReceived = "";
                            // The line is removed only above, so an exception escaping a handler
                            // leaves it at the front of the buffer when the outer catch discards
                            // the exception.
                            if (cmdDebug) cf.LogAdd("SP: OUT: "+lastResponseReceived.Length, Color.Black, false);
                            }
                        }
                    }
                }
            catch (System.Exception)
                {
                // ignore
                }
            }

        /// <summary>
        /// Connection state handler, run on the UI thread. Going Online starts a run only when the
        /// connection timeout was enabled and the state is connecting; any other state stops an
        /// active run, or resets an inactive one to loaded or idle depending on whether a list
        /// exists.
        /// </summary>
        public void sf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
            {
            if (cf.InvokeRequired)
                {
                sf_ConnectionStateChangedEventThreadSafe d = new sf_ConnectionStateChangedEventThreadSafe(sf_ConnectionStateChangedEvent);
                cf.Invoke(d, new object[] { sender, e });
                }
            else
                {
                if (e.State == TerminalForm.ConnectionState.Online)
                    {
                    if (connectionTimeout.Enabled == true)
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
                        // Stopping here does not set LogOut, so results are written only if that
                        // flag was already set.
                        stopSequence();
                        cf.StatusUpdate("");
                        }
                    else
                        {
                        if (cmdList != null)
                            {
                            sequenceState=(int)TerminalForm.CmdState.loaded;
                            }
                        else
                            {
                            sequenceState=(int)TerminalForm.CmdState.idle;
                            }
                        }
                    }
                // The event's message reaches the status bar for every state.
                SetStatusText(e.Message);
                }
            }

        /// <summary>
        /// Sets the status bar text from any thread by calling itself again on the UI thread.
        /// </summary>
        private void SetStatusText(string message)
            {
            if (cf.InvokeRequired)
                {
                SetStatusTextThreadSafe d = new SetStatusTextThreadSafe(SetStatusText);
                cf.Invoke(d, new object[] { message });
                }
            else
                {
                cf.toolStripStatusLabel1.Text = message;
                }
            }

        /// <summary>
        /// Hides the progress bar and re-enables user actions, on the UI thread.
        /// </summary>
        private void ReadStatusEnd(string message)
            {
            if (cf.InvokeRequired)
                {
                ReadStatusEndThreadSafe d = new ReadStatusEndThreadSafe(ReadStatusEnd);
                cf.Invoke(d, new object[] { message });
                }
            else
                {
                cf.progressBarReadStatus.Visible = false;
                cf.enableUserActions();
                }
            }

        /// <summary>
        /// Fires ten seconds after the timer is enabled without an Online event: it reports the
        /// timeout and stops with LogOut set, so whatever was read gets logged.
        /// </summary>
        private void connectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
            {
            connectionTimeout.Enabled = false;
            cf.StatusUpdate("Connection timeout");
            cf.LogOut = true;
            stopSequence();
            }

        /// <summary>
        /// No accepted reply came within the step timeout. The state becomes timed_out before
        /// stopSequence, so it stays timed_out rather than terminating, and later replies are
        /// dropped. The status shows the step and the buffered text with CR and LF made visible.
        /// </summary>
        private void sequenceTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            sequenceTimer.Enabled = false;
            sequenceState = (int)TerminalForm.CmdState.timed_out;
            cf.StatusUpdate("timeout " + sequenceStep + " reading: " + lastResponseReceived.Replace("\r", "<CR>").Replace("\n", "<LF>"));
            cf.LogOut = true;
            stopSequence();
            }
        }
    }
