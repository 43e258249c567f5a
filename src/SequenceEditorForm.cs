/*
 * Edits and runs a list of rows, each holding a command to send, the reply it expects and a reply
 * timeout in milliseconds, over the connection owned by a TerminalForm. Start either runs the list
 * at once or opens the connection and begins when the Online state change arrives, giving up after
 * 10 seconds. A run sends one row, arms a reply timer, and advances only when an incoming message
 * matches that row's expected reply; the last match finishes the run, while a timer expiry or
 * leaving the Online state stops it. Timer and connection events can arrive off the UI thread, so
 * the handlers that touch the form re-enter themselves through Invoke. Rows can also be loaded and
 * saved as semicolon-separated text, reordered, removed, given a CR LF escape, and the APN, user
 * ID, password and TCP port commands rewritten through a prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Timers;

namespace UniTerm
{
    /// <summary>
    /// Grid columns are used by index throughout: 0 is the command, 1 the expected reply, 2 the
    /// timeout in milliseconds.
    /// </summary>
    public class SequenceEditorForm : Form
    {
        /// <summary>
        /// True from a successful first send until SequenceStop; the reply handler ignores messages
        /// while it is false.
        /// </summary>
        public bool sequenceRunning = false;
        /// <summary>
        /// Holds the unescaped expected reply of the row most recently sent.
        /// </summary>
        public string validResponse = "";
        /// <summary>
        /// Static, so it is shared by every instance of this form; it feeds the timeout status
        /// message.
        /// </summary>
        private static string lastResponseReceived = "";
        /// <summary>
        /// Terminal whose connection carries the commands and whose events drive the run.
        /// </summary>
        private TerminalForm cf;
        /// <summary>
        /// Per-row reply timer; SequenceSend sets its interval from the row before each send, and
        /// any expiry ends the whole run.
        /// </summary>
        private System.Timers.Timer sequenceTimer;
        /// <summary>
        /// Its Enabled flag doubles as the mark that Start asked for a connection; the Online
        /// handler starts a run only while it is set.
        /// </summary>
        private System.Timers.Timer connectionTimeout;
        /// <summary>
        /// Static step flag shared by all instances: 1 means a reply is awaited, 2 means a reply
        /// matched and the next row is being sent; only 1 is tested.
        /// </summary>
        private static int configCmdState = 0;
        /// <summary>
        /// Index of the row currently awaiting its reply.
        /// </summary>
        private int sequenceIndex = 0;
        /// <summary>
        /// Number of real rows, not counting the grid's empty new row at the end.
        /// </summary>
        private int sequenceCount = 0;
        private DateTime SequenceStartTimestamp;
        private TimeSpan SequenceStartTimeout = new TimeSpan(0, 0, 15);
        /// <summary>
        /// When 1, the file dialog opens as soon as the form is first shown.
        /// </summary>
        public int openMode = 0;
        /// <summary>
        /// Public so the prompt dialog given this form as owner can reach it; the change menu
        /// handlers prefill it and write back its trimmed value on OK.
        /// </summary>
        public string newValue;

        /// <summary>
        /// The reply timer gets no interval here; SequenceSend sets one before each start.
        /// </summary>
        public SequenceEditorForm(TerminalForm ConnForm)
        {
            this.InitializeComponent();
            this.sequenceTimer = new System.Timers.Timer();
            this.sequenceTimer.Elapsed += new ElapsedEventHandler(this.sequenceTimer_Elapsed);
            this.connectionTimeout = new System.Timers.Timer(10000);
            this.connectionTimeout.Enabled = false;
            this.connectionTimeout.Elapsed += new ElapsedEventHandler(this.connectionTimeout_Elapsed);
            this.cf = ConnForm;
            this.cf.ConnectionStateChangedEvent += new TerminalForm.ConnectionStateChangedEventHandler(this.cf_ConnectionStateChangedEvent);
            this.cf.MessageReceivedEvent += new TerminalForm.MessageReceivedEventHandler(this.cf_MessageReceivedEvent);
        }

        public SequenceEditorForm getInstance()
        {
            return this;
        }

        /// <summary>
        /// Runs on a timer thread; disabling the flag also stops a later Online event from starting
        /// a run.
        /// </summary>
        void connectionTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.connectionTimeout.Enabled = false;
            this.SetStatusText("Connection timeout");
        }

        private void EditingControl_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Column 2 is the timeout; only digits and control keys such as Backspace get through,
            // but rows loaded from a file are not filtered this way.
            if (this.SequenceDataGridView.CurrentCell.ColumnIndex == 2)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Raised on a timer thread; SequenceStop and SetStatusText marshal themselves to the UI
        /// thread, and the message shows whatever text last reached the reply check, possibly from
        /// an earlier row.
        /// </summary>
        void sequenceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.SequenceStop();
            this.SetStatusText("Timeout, sequence failed: " + lastResponseReceived);
        }

        void cf_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the caller until the UI thread has handled the message, so replies
                // are processed one at a time and never overlap a send.
                this.Invoke(new cf_MessageReceivedEventThreadSafe(this.cf_MessageReceivedEvent), new object[] { sender, e });
            }
            else
            {
                // Messages outside a run are dropped; a message that does not match is also
                // dropped, leaving the reply timer to end the row.
                if (this.sequenceRunning && configCmdState == 1)
                {
                    string expectedResponse = Unescaper.Unescape((string)this.SequenceDataGridView[1, this.sequenceIndex].Value);
                    // Trimming removes surrounding whitespace such as a trailing CR LF before the
                    // comparison.
                    lastResponseReceived = e.Message.Trim();

                    // The check ignores case and uses the expected reply's length to pick part of
                    // the trimmed message through Unescaper.Right.
                    if (string.Equals(expectedResponse, Unescaper.Right(lastResponseReceived, expectedResponse.Length), StringComparison.OrdinalIgnoreCase))
                    {
                        this.sequenceIndex++;
                        configCmdState = 2;
                        // Pauses the UI thread before the next row is sent.
                        System.Threading.Thread.Sleep(100);

                        // With 3 rows the bar's maximum is 2: matches raise the index to 1 and
                        // then 2, setting the bar, and the third match makes the index 3, which
                        // equals the count and ends the run.
                        if (this.sequenceIndex < this.sequenceCount)
                        {
                            this.SequenceProgressBar.Value = this.sequenceIndex;
                            // SequenceSend re-arms the reply timer for the new row; a failed send
                            // stops the run with the error already shown.
                            if (!SequenceSend(this.sequenceIndex))
                            {
                                this.SequenceStop();
                            }
                        }
                        else
                        {
                            this.SequenceStop();
                            this.SetStatusText("Sequence finished successfully");
                        }
                    }
                }
            }
        }

        void cf_ConnectionStateChangedEvent(object sender, ConnectionStateChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new cf_ConnectionStateChangedEventThreadSafe(this.cf_ConnectionStateChangedEvent), new object[] { sender, e });
            }
            else
            {
                // Starts a run only when Start asked for this connection and the 10 second limit
                // has not passed; other Online events only update the status.
                if (e.State == TerminalForm.ConnectionState.Online)
                {
                    if (this.connectionTimeout.Enabled)
                    {
                        this.connectionTimeout.Enabled = false;
                        if (!this.sequenceRunning)
                            this.SequenceStart();
                    }
                }
                else
                {
                    // Any state other than Online ends a run in progress.
                    if (this.sequenceRunning)
                    {
                        this.SequenceStop();
                    }
                }
                // The connection's own message is shown in each case, after any stop.
                this.SetStatusText(e.Message);
            }
        }

        /// <summary>
        /// Timer threads call this, so it re-enters through Invoke before touching the label.
        /// </summary>
        private void SetStatusText(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetStatusTextThreadSafe(this.SetStatusText), new object[] { message });
            }
            else
            {
                this.toolStripStatusLabel1.Text = message;
            }
        }

        private bool IsSequenceEmpty()
        {
            // The grid keeps an empty new row at the end, so a count of 1 means no real rows.
            if (this.SequenceDataGridView.Rows.Count > 1)
                return false;
            return true;
        }

        /// <summary>
        /// Called on the UI thread, from the Start button or from the Online handler.
        /// </summary>
        private void SequenceStart()
        {
            if (this.IsSequenceEmpty())
            {
                this.SetStatusText("Sequence is empty!");
            }
            else
            {
                this.sequenceIndex = 0;
                this.StartButton.Text = "Stop";
                this.SequenceDataGridView.Enabled = false;
                this.UpButton.Enabled = false;
                this.DownButton.Enabled = false;
                this.RemoveButton.Enabled = false;
                // E.g. 4 grid rows including the new row give 3 rows to send and a bar maximum of
                // 2; one row gives a maximum of 0.
                this.sequenceCount = this.SequenceDataGridView.Rows.Count - 1;
                this.SequenceProgressBar.Maximum = this.sequenceCount-1;
                this.SequenceProgressBar.Value = 0;
                // A first send that fails ends the sequence at once, as a later one does.
                if (SequenceSend(this.sequenceIndex))
                    this.sequenceRunning = true;
                else
                    this.SequenceStop();
            }
        }

        /// <summary>
        /// Returns true once row sn has been sent; returns false without sending when sn is past
        /// the last real row, such as the new row's index, or when reading the row or sending
        /// throws.
        /// </summary>
        private bool SequenceSend(int sn)
        {
            int timeoutMs = 0;
            bool returnStatus;
            // Recounted here because a single-row send from a cell click can happen without
            // SequenceStart.
            this.sequenceCount = this.SequenceDataGridView.Rows.Count - 1;
            if (sn < this.sequenceCount)
            {
                try
                {
                    string msgPayloadStr = Unescaper.Unescape((string)this.SequenceDataGridView[0, sn].Value);
                    string timeout = Convert.ToString(this.SequenceDataGridView[2, sn].Value);
                    // An empty timeout cell or one below 200 becomes 200, e.g. "50" gives 200 and
                    // "1500" gives 1500; text that is not a number makes Convert throw and lands
                    // in the catch.
                    timeoutMs = timeout.Length == 0 ? 0 : Convert.ToInt32(timeout);
                    if (timeoutMs < 200)
                        timeoutMs = 200;
                    this.sequenceTimer.Interval = timeoutMs;
                    // The timer is armed before the send, so a send that throws leaves it running
                    // until the caller stops it.
                    this.sequenceTimer.Start();
                    this.validResponse = Unescaper.Unescape((string)this.SequenceDataGridView[1, sn].Value);
                    cf.ConnSendMessage(msgPayloadStr);
                    // Set after the send, yet a reply cannot be checked earlier because the reply
                    // handler runs on this same UI thread.
                    configCmdState = 1;
                    // Pauses the UI thread after each send.
                    System.Threading.Thread.Sleep(50);
                    returnStatus = true;
                }
                catch (System.Exception exc)
                {
                    this.SetStatusText(exc.Message);
                    returnStatus = false;
                }
            }
            else
            {
                returnStatus = false;
            }
            return returnStatus;
        }

        /// <summary>
        /// Also reached from timer threads, so it marshals itself; it undoes the locks
        /// SequenceStart put on the grid and buttons.
        /// </summary>
        private void SequenceStop()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SequenceStopThreadSafe(this.SequenceStop));
            }
            else
            {
                sequenceTimer.Stop();
                this.sequenceRunning = false;
                this.StartButton.Text = "Start";
                this.SequenceDataGridView.Enabled = true;
                this.UpButton.Enabled = true;
                this.DownButton.Enabled = true;
                this.RemoveButton.Enabled = true;
            }
        }

        private void browseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog fdlg = new OpenFileDialog();
            fdlg.Filter = "Configuration (*.cfg)|*.cfg|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            fdlg.CheckFileExists = true;

            DialogResult outp = fdlg.ShowDialog();

            if (outp == DialogResult.OK)
            {
                // Clearing keeps the grid's empty new row, so loaded rows are added above it.
                SequenceDataGridView.Rows.Clear();
                SequenceDataGridView.Refresh();

                StreamReader file = new System.IO.StreamReader(fdlg.FileName);
                while (!file.EndOfStream)
                {
                    try
                    {
                        string line = file.ReadLine();
                        // Each line becomes one row, its semicolon-separated parts filling the
                        // columns in order: command, reply, timeout.
                        string[] row = line.Split(';');
                        SequenceDataGridView.Rows.Add(row);
                    }
                    catch
                    {
                        // A line the grid rejects is reported and reading carries on with the next
                        // line.
                        SetStatusText("Error when opening file!");
                    }
                }
                file.Close();
                // This status replaces any per-line error shown during the read.
                this.SetStatusText("File opened: " + fdlg.FileName);
            }
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = "wme.cfg";
            sfd.Filter = "Configuration (*.cfg)|*.cfg|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            sfd.OverwritePrompt = true;

            DialogResult outp = sfd.ShowDialog();

            if (outp == DialogResult.OK)
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter(sfd.FileName);

                // Writes command, reply and timeout joined by semicolons, the same layout the Open
                // handler splits; empty cells become empty text.
                foreach (DataGridViewRow row in SequenceDataGridView.Rows)
                {
                    // The new row is last, so nothing after it is skipped.
                    if (row.IsNewRow)
                        break;
                    string rowout = row.Cells[0].Value + ";" + row.Cells[1].Value + ";" + row.Cells[2].Value;
                    file.WriteLine(rowout);
                }
                file.Close();
                this.SetStatusText("File saved as: " + sfd.FileName);
            }
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            DataGridView MyDataGridView = this.SequenceDataGridView;

            if (MyDataGridView.SelectedRows.Count == 0)
            {
                SetStatusText("No row selected");
                return;
            }
            // Each selected row is removed in turn.
            foreach (DataGridViewRow rowSeleted in MyDataGridView.SelectedRows)
            {
                try
                {
                    this.SequenceDataGridView.Rows.RemoveAt(rowSeleted.Index);
                }
                catch
                {
                    ;
                }
            }
        }

        /// <summary>
        /// Sorts rows top to bottom for moving up.
        /// </summary>
        private int CompareRowIncreasing(DataGridViewRow x, DataGridViewRow y)
        {
            return x.Index.CompareTo(y.Index);
        }

        /// <summary>
        /// Sorts rows bottom to top for moving down.
        /// </summary>
        private int CompareRowDecreasing(DataGridViewRow x, DataGridViewRow y)
        {
            return y.Index.CompareTo(x.Index);
        }

        private void UpButton_Click(object sender, EventArgs e)
        {
            DataGridView MyDataGridView = this.SequenceDataGridView;
            List<DataGridViewRow> sortedRows = new List<DataGridViewRow>();
            int itemsMove = 0;
            // A selected row above index 1, i.e. row 0, aborts the move.
            int liminf = 1;

            if (MyDataGridView.SelectedRows.Count == 0)
            {
                SetStatusText("No row selected");
                return;
            }
            foreach (DataGridViewRow rowSeleted in MyDataGridView.SelectedRows)
            {
                // The new row never moves; it is deselected and skipped.
                if (rowSeleted.IsNewRow)
                {
                    rowSeleted.Selected = false;
                    continue;
                }
                if (rowSeleted.Index < liminf)
                    return;
                sortedRows.Add(rowSeleted);
            }
            // Moving from the top down keeps a selected block in order: rows 2 and 3 go to 1 and
            // 2; taken in reverse order, the first move would push row 2 back down.
            sortedRows.Sort(new Comparison<DataGridViewRow>(CompareRowIncreasing));
            // Iterates the sorted copy, since removing and inserting rows changes the grid's
            // selection while the loop runs.
            foreach (DataGridViewRow rowSeleted in sortedRows)
            {
                try
                {
                    int ci = rowSeleted.Index;
                    MyDataGridView.Rows.RemoveAt(ci);
                    MyDataGridView.Rows.Insert(ci - 1, rowSeleted);
                    // Removing the row cleared its selection, so it is selected again to allow
                    // repeated moves.
                    rowSeleted.Selected = true;
                    itemsMove++;
                }
                catch
                {
                    SetStatusText("Exception!");
                }
            }
            MyDataGridView.Refresh();
            // E.g. 1 moved row reads "1 row moved up", 2 read "2 rows moved up".
            string plural = "s";
            if (itemsMove == 1)
                plural = "";
            SetStatusText(itemsMove + " row" + plural + " moved up");
        }

        private void DownButton_Click(object sender, EventArgs e)
        {
            DataGridView MyDataGridView = this.SequenceDataGridView;
            List<DataGridViewRow> sortedRows = new List<DataGridViewRow>();
            int itemsMove = 0;
            // Rows.Count includes the new row, so this is the index just above the last real row:
            // with 4 real rows the count is 5, rows 0 to 2 may move and selecting row 3 aborts.
            int liminf = MyDataGridView.Rows.Count - 3;

            if (MyDataGridView.SelectedRows.Count == 0)
            {
                SetStatusText("No row selected");
                return;
            }
            foreach (DataGridViewRow rowSeleted in MyDataGridView.SelectedRows)
            {
                if (rowSeleted.IsNewRow)
                {
                    rowSeleted.Selected = false;
                    continue;
                }
                if (rowSeleted.Index > liminf)
                    return;
                sortedRows.Add(rowSeleted);
            }
            // Bottom first, for the same reason the Up handler moves top first.
            sortedRows.Sort(new Comparison<DataGridViewRow>(CompareRowDecreasing));
            foreach (DataGridViewRow rowSeleted in sortedRows)
            {
                try
                {
                    int ci = rowSeleted.Index;
                    MyDataGridView.Rows.RemoveAt(ci);
                    MyDataGridView.Rows.Insert(ci + 1, rowSeleted);
                    rowSeleted.Selected = true;
                    itemsMove++;
                }
                catch
                {
                    SetStatusText("Exception!");
                }
            }
            MyDataGridView.Refresh();
            string plural = "s";
            if (itemsMove == 1)
                plural = "";
            SetStatusText(itemsMove + " row" + plural + " moved down");
        }

        private void clearListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The new row survives Clear, so the grid is left with that row only.
            this.SequenceDataGridView.Rows.Clear();
            this.SequenceDataGridView.Refresh();
        }

        /// <summary>
        /// Acts as Stop while a run is going.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            if (this.sequenceRunning)
            {
                this.SequenceStop();
                return;
            }
            if (cf.GetConnectionState() == TerminalForm.ConnectionState.Offline)
            {
                // The run starts from the Online handler once connected; if 10 seconds pass first,
                // only a timeout status appears.
                cf.OpenConnection();
                connectionTimeout.Start();
                connectionTimeout.Enabled = true;
                this.SetStatusText("Connecting...");
            }
            else
            {
                this.SequenceStartTimestamp = DateTime.Now;
                this.SequenceStart();
            }
        }

        private void connectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            cf.ShowConnectionSettings();
        }

        private void SequenceDataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (this.SequenceDataGridView.CurrentCell.ColumnIndex == 2)
            {
                // The grid reuses its editing control, so the filter is attached only once.
                e.Control.KeyPress -= new KeyPressEventHandler(EditingControl_KeyPress);
                e.Control.KeyPress += new KeyPressEventHandler(EditingControl_KeyPress);
            }
        }

        /// <summary>
        /// Clicking a command cell sends only that row, and stops any running sequence first. The
        /// reply check does not take part, because sequenceRunning stays false, so no reply timer
        /// runs either.
        /// </summary>
        private void SequenceDataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only clicks in the command column send anything.
            int columnIndex = e.ColumnIndex;
            if (columnIndex != 0)
                return;
            int RowIndex = e.RowIndex;
            if (this.sequenceRunning)
            {
                this.SequenceStop();
            }
            // Clicking the new row's command sends nothing, because its index equals the row count
            // and SequenceSend returns false.
            SequenceSend(RowIndex);
            // Stops the reply timer SequenceSend has just armed.
            this.sequenceTimer.Stop();
        }

        /// <summary>
        /// The text appended is a literal backslash escape, which Unescaper.Unescape turns into CR
        /// LF when the row is sent. When no whole rows are selected, each row with a selected cell
        /// gets the suffix once.
        /// </summary>
        private void AddCRLFButton_Click(object sender, EventArgs e)
        {
            int rowNumber = this.SequenceDataGridView.SelectedRows.Count;
            int rowIndex;
            DataGridViewCell cmdCell;

            for (int ir = 0; ir < rowNumber; ir++)
            {
                // Uses each whole selected row's index to reach its command cell.
                rowIndex = this.SequenceDataGridView.SelectedRows[ir].Index;
                cmdCell = this.SequenceDataGridView[0, rowIndex];
                // An empty command cell ends up holding the escape alone.
                cmdCell.Value = cmdCell.Value + "\\r\\n";
            }
            if(rowNumber==0)
            {
                rowNumber = this.SequenceDataGridView.SelectedCells.Count;
                for (int ic = 0; ic < rowNumber; ic++)
                {
                    rowIndex = this.SequenceDataGridView.SelectedCells[ic].RowIndex;
                    // Skips a cell whose row already appeared among the earlier selected cells,
                    // e.g. cells in columns 0 and 1 of row 2 add the suffix to row 2 once.
                    if (Enumerable.Range(0, ic).Any(j => this.SequenceDataGridView.SelectedCells[j].RowIndex == rowIndex))
                        continue;
                    cmdCell = this.SequenceDataGridView[0, rowIndex];
                    cmdCell.Value = cmdCell.Value + "\\r\\n";
                }
            }
        }

        private void SequenceEditorForm_Shown(object sender, EventArgs e)
        {
            if(this.openMode == 1)
            {
                // Reuses the Open menu handler, so the dialog and loading behave the same.
                this.browseToolStripMenuItem_Click(sender, e);
            }
        }


        /// <summary>
        /// Returns the index of the last row whose command contains the text, matched
        /// case-sensitively, or -1 when none does.
        /// </summary>
        private int getRowIndex(string command)
        {
            int selIndex = -1;
            foreach (DataGridViewRow row in SequenceDataGridView.Rows)
            {
                try
                {
                    int rowIndex = row.Index;
                    // Appending an empty string turns an empty cell's null into empty text.
                    string cmdText = SequenceDataGridView.Rows[rowIndex].Cells[0].Value + "";
                    if (cmdText.Contains(command))
                        selIndex = rowIndex;
                }
                catch
                {
                    SetStatusText("Exception!");
                }
            }
            return selIndex;
        }

        private void changeAPNToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.newValue = "";
            int rowIndex = getRowIndex("CGDCONT");
            if (rowIndex < 0)
            {
                // With real rows present the command is missing; otherwise nothing has been
                // loaded.
                if(SequenceDataGridView.Rows.Count>1)
                    this.SetStatusText("No command found!");
                else
                    this.SetStatusText("No config file loaded!");
                return;
            }
            string cmdText = SequenceDataGridView.Rows[rowIndex].Cells[0].Value + "";
            try
            {
                // Removes the two-character escape text, not an actual carriage return, before
                // splitting.
                cmdText = cmdText.Replace(@"\r", "");
                // The third comma-separated field becomes the prefill, e.g. AT+CGDCONT=1,"IP","x"
                // gives "x" with its quotes; with fewer fields the catch leaves the prefill empty.
                this.newValue = cmdText.Split(',')[2];
            }
            catch (Exception) { ; }
            // The prompt gets this form as owner, through which newValue can be reached.
            Form myinputForm = new myInputForm("APN", (Form)this);
            if (myinputForm.ShowDialog(this) == DialogResult.OK)
            {
                // The command is rebuilt with fixed fields before the value and ends with the
                // escaped CR that Unescaper.Unescape converts on send.
                this.SequenceDataGridView.Rows[rowIndex].Cells[0].Value = "AT+CGDCONT=1,IP," + this.newValue.Trim() + @"\r";
            }
            else
            {
                ;
            }
            myinputForm.Dispose();
        }

        private void changeUSERNAMEToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.newValue = "";
            // Same pattern as the APN item, taking the text after the first '=' as prefill, e.g.
            // AT#USERID=abc gives abc.
            int rowIndex = getRowIndex("AT#USERID");
            if (rowIndex < 0)
            {
                if (SequenceDataGridView.Rows.Count > 1)
                    this.SetStatusText("No command found!");
                else
                    this.SetStatusText("No config file loaded!");
                return;
            }
            string cmdText = SequenceDataGridView.Rows[rowIndex].Cells[0].Value + "";
            try
            {
                cmdText = cmdText.Replace(@"\r", "");
                this.newValue = cmdText.Split('=')[1];
            }
            catch (Exception) { ; }
            Form myinputForm = new myInputForm("USERNAME", (Form)this);
            if (myinputForm.ShowDialog(this) == DialogResult.OK)
            {
                // The rebuilt command keeps the escaped CR ending so sending it still ends the
                // line.
                this.SequenceDataGridView.Rows[rowIndex].Cells[0].Value = "AT#USERID=" + this.newValue.Trim() + @"\r";
            }
            else
            {
                ;
            }
            myinputForm.Dispose();
        }

        private void changePASSWORDToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.newValue = "";
            // Same pattern as the user ID item, applied to the password command.
            int rowIndex = getRowIndex("AT#PASSW");
            if (rowIndex < 0)
            {
                if (SequenceDataGridView.Rows.Count > 1)
                    this.SetStatusText("No command found!");
                else
                    this.SetStatusText("No config file loaded!");
                return;
            }
            string cmdText = SequenceDataGridView.Rows[rowIndex].Cells[0].Value + "";
            try
            {
                cmdText = cmdText.Replace(@"\r", "");
                this.newValue = cmdText.Split('=')[1];
            }
            catch (Exception) { ; }
            Form myinputForm = new myInputForm("PASSWORD", (Form)this);
            if (myinputForm.ShowDialog(this) == DialogResult.OK)
            {
                this.SequenceDataGridView.Rows[rowIndex].Cells[0].Value = "AT#PASSW=" + this.newValue.Trim() + @"\r";
            }
            else
            {
                ;
            }
            myinputForm.Dispose();
        }

        private void changePORTNumberToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.newValue = "";
            // Same pattern as the user ID item, applied to the TCP port command; the digit filter
            // of the timeout column does not apply to this prompt.
            int rowIndex = getRowIndex("AT#TCPPORT");
            if (rowIndex < 0)
            {
                if (SequenceDataGridView.Rows.Count > 1)
                    this.SetStatusText("No command found!");
                else
                    this.SetStatusText("No config file loaded!");
                return;
            }
            string cmdText = SequenceDataGridView.Rows[rowIndex].Cells[0].Value + "";
            try
            {
                cmdText = cmdText.Replace(@"\r", "");
                this.newValue = cmdText.Split('=')[1];
            }
            catch (Exception) { ; }
            Form myinputForm = new myInputForm("PORT", (Form)this);
            if (myinputForm.ShowDialog(this) == DialogResult.OK)
            {
                this.SequenceDataGridView.Rows[rowIndex].Cells[0].Value = "AT#TCPPORT=" + this.newValue.Trim() + @"\r";
            }
            else
            {
                ;
            }
            myinputForm.Dispose();
        }




        #region Component Designer generated code
        /// <summary>
        /// Container for designer components, released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem browseToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.ProgressBar SequenceProgressBar;
        private System.Windows.Forms.Button StartButton;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button UpButton;
        private System.Windows.Forms.Button DownButton;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.DataGridView SequenceDataGridView;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearListToolStripMenuItem;
        private System.Windows.Forms.DataGridViewTextBoxColumn Command;
        private System.Windows.Forms.DataGridViewTextBoxColumn Response;
        private System.Windows.Forms.DataGridViewTextBoxColumn Timeout;
        private System.Windows.Forms.Button AddCRLFButton;
        private System.Windows.Forms.ToolStripMenuItem changeAPNToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem changeUSERNAMEToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem changePASSWORDToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem changePORTNumberToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem connectionToolStripMenuItem;

        /// <summary>
        /// Disposes designer components along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Columns.AddRange order here fixes the column indexes 0, 1 and 2 that the rest of the
        /// form relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.browseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.SequenceProgressBar = new System.Windows.Forms.ProgressBar();
            this.StartButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.AddCRLFButton = new System.Windows.Forms.Button();
            this.UpButton = new System.Windows.Forms.Button();
            this.DownButton = new System.Windows.Forms.Button();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.SequenceDataGridView = new System.Windows.Forms.DataGridView();
            this.Command = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Response = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Timeout = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.changeAPNToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changeUSERNAMEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changePASSWORDToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changePORTNumberToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SequenceDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.connectionToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(672, 24);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.browseToolStripMenuItem,
            this.saveAsToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // browseToolStripMenuItem
            // 
            this.browseToolStripMenuItem.Name = "browseToolStripMenuItem";
            this.browseToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.browseToolStripMenuItem.Text = "Open";
            this.browseToolStripMenuItem.Click += new System.EventHandler(this.browseToolStripMenuItem_Click);
            // 
            // saveAsToolStripMenuItem
            // 
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.saveAsToolStripMenuItem.Text = "Save as...";
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearListToolStripMenuItem,
            this.changeAPNToolStripMenuItem,
            this.changeUSERNAMEToolStripMenuItem,
            this.changePASSWORDToolStripMenuItem,
            this.changePORTNumberToolStripMenuItem});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.editToolStripMenuItem.Text = "Edit";
            // 
            // clearListToolStripMenuItem
            // 
            this.clearListToolStripMenuItem.Name = "clearListToolStripMenuItem";
            this.clearListToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.clearListToolStripMenuItem.Text = "Clear list";
            this.clearListToolStripMenuItem.Click += new System.EventHandler(this.clearListToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 451);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(672, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(124, 17);
            this.toolStripStatusLabel1.Text = "Sequence editor ready";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 127F));
            this.tableLayoutPanel1.Controls.Add(this.SequenceProgressBar, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.StartButton, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.SequenceDataGridView, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 24);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 33F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(672, 427);
            this.tableLayoutPanel1.TabIndex = 3;
            // 
            // SequenceProgressBar
            // 
            this.SequenceProgressBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SequenceProgressBar.Location = new System.Drawing.Point(3, 397);
            this.SequenceProgressBar.Name = "SequenceProgressBar";
            this.SequenceProgressBar.Size = new System.Drawing.Size(539, 27);
            this.SequenceProgressBar.TabIndex = 0;
            // 
            // StartButton
            // 
            this.StartButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StartButton.Location = new System.Drawing.Point(548, 397);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(121, 27);
            this.StartButton.TabIndex = 1;
            this.StartButton.Text = "Start configuration";
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.AddCRLFButton, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.UpButton, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.DownButton, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.RemoveButton, 0, 2);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(548, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 4;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(121, 388);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // AddCRLFButton
            // 
            this.AddCRLFButton.Location = new System.Drawing.Point(3, 93);
            this.AddCRLFButton.Name = "AddCRLFButton";
            this.AddCRLFButton.Size = new System.Drawing.Size(59, 23);
            this.AddCRLFButton.TabIndex = 3;
            this.AddCRLFButton.Text = "+CRLF";
            this.AddCRLFButton.UseVisualStyleBackColor = true;
            this.AddCRLFButton.Click += new System.EventHandler(this.AddCRLFButton_Click);
            // 
            // UpButton
            // 
            this.UpButton.Location = new System.Drawing.Point(3, 3);
            this.UpButton.Name = "UpButton";
            this.UpButton.Size = new System.Drawing.Size(59, 23);
            this.UpButton.TabIndex = 0;
            this.UpButton.Text = "Up";
            this.UpButton.UseVisualStyleBackColor = true;
            this.UpButton.Click += new System.EventHandler(this.UpButton_Click);
            // 
            // DownButton
            // 
            this.DownButton.Location = new System.Drawing.Point(3, 33);
            this.DownButton.Name = "DownButton";
            this.DownButton.Size = new System.Drawing.Size(59, 23);
            this.DownButton.TabIndex = 1;
            this.DownButton.Text = "Down";
            this.DownButton.UseVisualStyleBackColor = true;
            this.DownButton.Click += new System.EventHandler(this.DownButton_Click);
            // 
            // RemoveButton
            // 
            this.RemoveButton.Location = new System.Drawing.Point(3, 63);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(59, 23);
            this.RemoveButton.TabIndex = 2;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // SequenceDataGridView
            // 
            this.SequenceDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.SequenceDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Command,
            this.Response,
            this.Timeout});
            this.SequenceDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SequenceDataGridView.Location = new System.Drawing.Point(3, 3);
            this.SequenceDataGridView.Name = "SequenceDataGridView";
            this.SequenceDataGridView.Size = new System.Drawing.Size(539, 388);
            this.SequenceDataGridView.TabIndex = 3;
            this.SequenceDataGridView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.SequenceDataGridView_CellContentClick);
            this.SequenceDataGridView.EditingControlShowing += new System.Windows.Forms.DataGridViewEditingControlShowingEventHandler(this.SequenceDataGridView_EditingControlShowing);
            // 
            // Command
            // 
            this.Command.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.Command.HeaderText = "Command";
            this.Command.MinimumWidth = 200;
            this.Command.Name = "Command";
            this.Command.Width = 200;
            // 
            // Response
            // 
            this.Response.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.Response.HeaderText = "Response";
            this.Response.MinimumWidth = 200;
            this.Response.Name = "Response";
            this.Response.Width = 200;
            // 
            // Timeout
            // 
            this.Timeout.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.Timeout.HeaderText = "Timeout (ms)";
            this.Timeout.Name = "Timeout";
            this.Timeout.Width = 92;
            // 
            // changeAPNToolStripMenuItem
            // 
            this.changeAPNToolStripMenuItem.Name = "changeAPNToolStripMenuItem";
            this.changeAPNToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.changeAPNToolStripMenuItem.Text = "Change APN";
            this.changeAPNToolStripMenuItem.Click += new System.EventHandler(this.changeAPNToolStripMenuItem_Click);
            // 
            // changeUSERNAMEToolStripMenuItem
            // 
            this.changeUSERNAMEToolStripMenuItem.Name = "changeUSERNAMEToolStripMenuItem";
            this.changeUSERNAMEToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.changeUSERNAMEToolStripMenuItem.Text = "Change USERNAME";
            this.changeUSERNAMEToolStripMenuItem.Click += new System.EventHandler(this.changeUSERNAMEToolStripMenuItem_Click);
            // 
            // changePASSWORDToolStripMenuItem
            // 
            this.changePASSWORDToolStripMenuItem.Name = "changePASSWORDToolStripMenuItem";
            this.changePASSWORDToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.changePASSWORDToolStripMenuItem.Text = "Change PASSWORD";
            this.changePASSWORDToolStripMenuItem.Click += new System.EventHandler(this.changePASSWORDToolStripMenuItem_Click);
            // 
            // changePORTNumberToolStripMenuItem
            // 
            this.changePORTNumberToolStripMenuItem.Name = "changePORTNumberToolStripMenuItem";
            this.changePORTNumberToolStripMenuItem.Size = new System.Drawing.Size(193, 22);
            this.changePORTNumberToolStripMenuItem.Text = "Change PORT number";
            this.changePORTNumberToolStripMenuItem.Click += new System.EventHandler(this.changePORTNumberToolStripMenuItem_Click);
            // 
            // connectionToolStripMenuItem
            // 
            this.connectionToolStripMenuItem.Name = "connectionToolStripMenuItem";
            this.connectionToolStripMenuItem.Size = new System.Drawing.Size(81, 20);
            this.connectionToolStripMenuItem.Text = "Connection";
            this.connectionToolStripMenuItem.Click += new System.EventHandler(this.connectionToolStripMenuItem_Click);
            // 
            // SequenceEditorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(672, 473);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(400, 225);
            this.Name = "SequenceEditorForm";
            this.Text = "Sequence Editor";
            this.Shown += new System.EventHandler(this.SequenceEditorForm_Shown);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SequenceDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Delegates let handlers called on other threads re-enter themselves on the UI thread
        /// through Invoke.
        /// </summary>
        private delegate void SequenceStopThreadSafe();
        private delegate void SetStatusTextThreadSafe(string message);
        private delegate void cf_ConnectionStateChangedEventThreadSafe(object sender, ConnectionStateChangedEventArgs e);
        private delegate void cf_MessageReceivedEventThreadSafe(object sender, MessageReceivedEventArgs e);
    }

}
