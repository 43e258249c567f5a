/*
 * Runs one device link from a single window. OpenConnection opens a serial port, dials through a
 * modem or starts a TCP connect, and every received chunk then goes through DataReceived, whether
 * it comes from the serial read thread or the TCP callback. DataReceived gives raw bytes to an
 * active firmware update window; otherwise it logs the text, scans it for the modem's CONNECT and
 * NO CARRIER, and raises MessageReceivedEvent, to which both command sequences subscribe in the
 * constructor. Every state change passes through ConnectionStateChanedEventCallback, which moves
 * to the UI thread, records LastConnectionState, refreshes the buttons and raises
 * ConnectionStateChangedEvent. ConnType, set here only when a link opens, picks the branch in the
 * open, close, state and send methods.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace UniTerm
{
    /// <summary>
    /// Main window: connects to one device over a serial port, a dial-up modem (CSD) or TCP/IP,
    /// shows the traffic in the log, reads the device status, writes its configuration and opens
    /// the other windows.
    /// </summary>
    public class TerminalForm : Form
    {
        /// <summary>
        /// Only the modem link ever reaches Dialing or Disconnecting; the serial and TCP links go
        /// straight between Offline and Online.
        /// </summary>
        public enum ConnectionState { Offline, Dialing, Online, Disconnecting }

        public enum CmdState { idle = 0, loaded = 1, started = 2, finished = 4, terminating = 6, timed_out = 8, connecting = 10 }

        /// <summary>
        /// 0 is the direct serial port, 1 the serial modem that dials the device (CSD), 2 TCP/IP.
        /// </summary>
        public enum CONN_TYPE { CONN_USB = 0, CONN_SER_BOOT = 1, CONN_GPRS = 2 }

        public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionStateChangedEventArgs e);
        public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

        /// <summary>
        /// These private delegates give Invoke a typed target, so each matching method can call
        /// itself again on the UI thread.
        /// </summary>
        private delegate void LogAddThreadSafe(string LogMessage, Color color, bool addNL, bool toFile);
        private delegate void ConnectionStateChanedEventCallbackThreadSafe(ConnectionState State);
        private delegate void StatusUpdateThreadSafe(string text);
        private delegate void SetLabelThreadSafe(string name, string text);
        private delegate void signalStrengthUpdateThreadSafe(int cSQ);
        private delegate void CloseConnectionThreadSafe();

        /// <summary>
        /// FeedConnectionStatus matches these one character at a time across received chunks, as
        /// the batch form does.
        /// </summary>
        static string ConnectStr = "CONNECT";
        /// <summary>
        /// Counts how many characters of ConnectStr have been matched so far. It is static, so
        /// every TerminalForm instance shares it, and it is reset before each dial.
        /// </summary>
        static int ConnectParseIndex = 0;
        static string DisConnectStr = "NO CARRIER";
        static int DisConnectParseIndex = 0;

        /// <summary>
        /// Index into CONN_TYPE, read from the connection combo box on each open; the combo's items
        /// are listed in the same order as the enum.
        /// </summary>
        public int ConnType = (int)CONN_TYPE.CONN_USB;
        /// <summary>
        /// Set only for the direct serial link, and GetConnectionName returns it for that link.
        /// </summary>
        public string ComPort = "";
        public SerialPort SerialConn = null;
        public TcpClient TcpConn = null;
        /// <summary>
        /// When true, only the log shows parity-stripped text; FeedConnectionStatus and the event
        /// subscribers get the text as it was received.
        /// </summary>
        public bool maskParityRx = true;

        /// <summary>
        /// 0 APN, 1 IP port, 2 port speed/mode, 3 RS485, 4 voltage, 5 GSM module, 6 GSM network,
        /// 7 GPRS status, 8 IP address, 9 signal. Cleared before each read.
        /// </summary>
        public string[] ReadStatusResultList = new string[10];
        public bool LogOut = false;
        public bool NewReadout = false;

        /// <summary>
        /// Hands "OK" to the running sequence where the device gives none (SIM check, restart).
        /// </summary>
        public System.Timers.Timer falseOKTimer = new System.Timers.Timer(1000);
        /// <summary>
        /// One-shot like falseOKTimer. It elapses on a timer thread, and CloseConnection moves the
        /// close to the UI thread.
        /// </summary>
        public System.Timers.Timer closeConnTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// Both events go to the two sequences. MessageReceivedEvent is raised on the serial read
        /// thread or the TCP callback thread, not on the UI thread.
        /// </summary>
        public event ConnectionStateChangedEventHandler ConnectionStateChangedEvent;
        public event MessageReceivedEventHandler MessageReceivedEvent;

        /// <summary>
        /// The index in this list is the step number in CmdSequence: 0 version, 1 SIM, 2 status
        /// line, 3 voltage, 5 port (with the AT+W escape), 9 IMEI.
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
                                        "AT+CSQ",
                                        "AT+CGSN",
                                        "AT^SCID"
                                     };

        /// <summary>
        /// Written by ConnectionStateChanedEventCallback and, directly, by the NO CARRIER path. For
        /// the modem it is the only record of whether the link is Dialing or Online.
        /// </summary>
        private ConnectionState LastConnectionState = ConnectionState.Offline;
        /// <summary>
        /// ISO-8859-1 maps each byte to one character, so RemoveParity sees bit 7.
        /// </summary>
        private Encoding LineEncoding = Encoding.GetEncoding(28591);
        private CmdSequence ReadStatusSeq;
        private ConfigureCmdSequence ConfigureSeq;
        /// <summary>
        /// Created on first use and then only hidden and shown again.
        /// </summary>
        private SequenceEditorForm SequenceEditor = null;
        /// <summary>
        /// Replaced on each firmware update menu click. DataReceived reads it from a receive
        /// thread.
        /// </summary>
        private BootloaderForm Bootloader = null;
        /// <summary>
        /// The name is fixed when the form is built, so every file line of one run goes to one file
        /// in the current working directory.
        /// </summary>
        private string LogFileName = "Terminal_log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log";
        /// <summary>
        /// Text painted into signalL; an empty string leaves the indicator blank.
        /// </summary>
        private string SignalText = "";

        /// <summary>
        /// Both sequences are attached to this window's events before it is shown, so they see
        /// every state change and received chunk from the first connection on.
        /// </summary>
        public TerminalForm()
        {
            InitializeComponent();

            // With AutoReset off, each Start gives a single Elapsed.
            falseOKTimer.AutoReset = false;
            falseOKTimer.Elapsed += new ElapsedEventHandler(falseOKTimer_Elapsed);
            closeConnTimer.AutoReset = false;
            closeConnTimer.Elapsed += new ElapsedEventHandler(closeConnTimer_Elapsed);

            ReadStatusSeq = new CmdSequence(this);
            ReadStatusSeq.setCmdList(ReadStatusCmdList);
            ConnectionStateChangedEvent += new ConnectionStateChangedEventHandler(ReadStatusSeq.sf_ConnectionStateChangedEvent);
            MessageReceivedEvent += new MessageReceivedEventHandler(ReadStatusSeq.cs_MessageReceivedEvent);

            ConfigureSeq = new ConfigureCmdSequence(this);
            ConnectionStateChangedEvent += new ConnectionStateChangedEventHandler(ConfigureSeq.sf_ConnectionStateChangedEvent);
            MessageReceivedEvent += new MessageReceivedEventHandler(ConfigureSeq.cs_MessageReceivedEvent);
        }

        private void TerminalForm_Load(object sender, EventArgs e)
        {
            // The port lists hold the ports present now. The saved names are set as text, so a
            // port that is currently missing still shows and is tried on connect.
            Settings.Read();
            string[] ports = SerialPort.GetPortNames();
            comboBoxComPort.Items.AddRange(ports);
            comboBoxModemPort.Items.AddRange(ports);
            comboBoxComPort.Text = Settings.Port.PortName;
            SpeedComboBox.Text = Settings.Port.BaudRate.ToString();
            comboBoxModemPort.Text = Settings.ModemPort.PortName;
            textBoxCallNumber.Text = Settings.ModemPort.CallNumber;
            textBoxIPAddress.Text = Settings.TCPIP.IPAddress;
            textBoxTCPPort.Text = Settings.TCPIP.PortNumber;
            // ConnType starts at CONN_USB, so the serial option is preselected whatever was used
            // in the last run.
            comboBoxConnType.SelectedIndex = ConnType;
            listBoxBaud.SelectedIndex = 0;
            listBoxFraming.SelectedIndex = 0;
            // Nothing is open yet, so this call disables the sequence buttons and the firmware
            // menu.
            enableUserActions();
        }

        private void TerminalForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings are saved before closing. Closing an online modem link then blocks the UI
            // thread for about 2.5 seconds of sleeps.
            StoreSettings();
            Settings.Write();
            if (GetConnectionState() != ConnectionState.Offline)
                CloseConnection();
        }

        /// <summary>
        /// Copies the connection settings shown in the window into Settings.
        /// </summary>
        private void StoreSettings()
        {
            int speed;
            Settings.Port.PortName = comboBoxComPort.Text.Trim();
            // A speed that is not a number leaves the saved baud rate unchanged.
            if (int.TryParse(SpeedComboBox.Text, out speed))
                Settings.Port.BaudRate = speed;
            Settings.ModemPort.PortName = comboBoxModemPort.Text.Trim();
            Settings.ModemPort.CallNumber = textBoxCallNumber.Text.Trim();
            Settings.TCPIP.IPAddress = textBoxIPAddress.Text.Trim();
            Settings.TCPIP.PortNumber = textBoxTCPPort.Text.Trim();
        }

        /// <summary>
        /// Connects with the current settings. Online is raised later, after this call returns.
        /// </summary>
        public void OpenConnection()
        {
            // The boxes are stored first, so the branches below read the values just typed.
            StoreSettings();
            ConnType = comboBoxConnType.SelectedIndex;
            try
            {
                switch (ConnType)
                {
                    case (int)CONN_TYPE.CONN_USB:
                        ComPort = Settings.Port.PortName;
                        SerialConn = OpenSerialPort(ComPort, Settings.Port.BaudRate, Settings.Port.DataBits,
                            Settings.Port.Parity, Settings.Port.StopBits, Settings.Port.Handshake);
                        // BeginInvoke only queues the state event. GetConnectionState already
                        // reports Online, because the port is open.
                        BeginInvoke(new ConnectionStateChanedEventCallbackThreadSafe(ConnectionStateChanedEventCallback), new object[] { ConnectionState.Online });
                        break;
                    case (int)CONN_TYPE.CONN_SER_BOOT:
                        // Nothing has been opened yet, so returning leaves the window offline.
                        if (!Utils.IsPhoneNumber(Settings.ModemPort.CallNumber))
                        {
                            StatusUpdate("Invalid phone number: " + Settings.ModemPort.CallNumber);
                            return;
                        }
                        SerialConn = OpenSerialPort(Settings.ModemPort.PortName, Settings.ModemPort.BaudRate, Settings.ModemPort.DataBits,
                            Settings.ModemPort.Parity, Settings.ModemPort.StopBits, Settings.ModemPort.Handshake);
                        // Both match counters restart, so leftovers from an earlier call cannot
                        // complete a match early.
                        ConnectParseIndex = 0;
                        DisConnectParseIndex = 0;
                        // Dialing must be recorded before ATD is written: FeedConnectionStatus
                        // matches CONNECT only while the state is Dialing, and the reply can
                        // arrive on the read thread at once.
                        ConnectionStateChanedEventCallback(ConnectionState.Dialing);
                        // With call number 0123, the modem receives ATD0123 followed by a carriage
                        // return.
                        SerialConn.Write("ATD" + Settings.ModemPort.CallNumber + "\r");
                        break;
                    case (int)CONN_TYPE.CONN_GPRS:
                        if (!Utils.ValidateIPv4(Settings.TCPIP.IPAddress))
                        {
                            StatusUpdate("Invalid IP address: " + Settings.TCPIP.IPAddress);
                            return;
                        }
                        // UInt16.Parse throws on text that is not a number or lies outside 0 to
                        // 65535, and the catch below shows that error in the status bar.
                        int port = UInt16.Parse(Settings.TCPIP.PortNumber);
                        TcpConn = new TcpClient(AddressFamily.InterNetwork);
                        // Returns at once; TcpConn_Connect later raises Online or Offline on a
                        // pool thread.
                        TcpConn.BeginConnect(Settings.TCPIP.IPAddress, port, new AsyncCallback(TcpConn_Connect), TcpConn);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error only reaches the status bar; no state event is raised here.
                StatusUpdate(ex.Message);
            }
        }

        /// <summary>
        /// Mono never raises SerialPort.DataReceived, so the port is read by BeginSerialRead.
        /// </summary>
        private SerialPort OpenSerialPort(string name, int baudRate, int dataBits, Parity parity, StopBits stopBits, Handshake handshake)
        {
            SerialPort port = new SerialPort(name, baudRate, parity, dataBits, stopBits);
            port.Handshake = handshake;
            // The encoding is set before Open, so written strings go out one byte per character.
            port.Encoding = LineEncoding;
            port.Open();
            // The read thread starts only after Open succeeds, so a port that fails to open leaves
            // no thread running.
            BeginSerialRead(port, DataReceived);
            return port;
        }

        /// <summary>
        /// Reads the port on a background thread until it is closed, taking only what BytesToRead
        /// says has arrived, so that no read is left pending: under Mono a read pending on a closed
        /// port takes the first bytes of the next opening of the same line, which the firmware
        /// uploads open again.
        /// </summary>
        public static void BeginSerialRead(SerialPort port, Action<byte[], int> received)
        {
            // One thread runs per opened port. It ends when IsOpen turns false or when a read
            // throws after Close.
            new Thread(() =>
            {
                byte[] receiveBuffer = new byte[4096];
                try
                {
                    while (port.IsOpen)
                    {
                        // With 6000 bytes waiting, count is 4096 and the rest is read on the next
                        // pass. With nothing waiting, the thread sleeps 20 ms before polling
                        // again.
                        int count = Math.Min(port.BytesToRead, receiveBuffer.Length);
                        if (count > 0)
                            received(receiveBuffer, port.Read(receiveBuffer, 0, count));
                        else
                            Thread.Sleep(20);
                    }
                }
                catch (Exception)
                {
                    // The port was closed: the read loop ends here.
                }
            }) { IsBackground = true }.Start();
        }

        private void TcpConn_Connect(IAsyncResult result)
        {
            TcpClient client = (TcpClient)result.AsyncState;
            try
            {
                // EndConnect throws if the connect failed, which leads to the catch that reports
                // Offline.
                client.EndConnect(result);
                // Online is raised before the first read is posted and before the greeting is
                // sent.
                ConnectionStateChanedEventCallback(ConnectionState.Online);
                NetworkStream ns = client.GetStream();
                // The buffer is sized to the socket's receive buffer and passed as AsyncState, so
                // every callback reads into this same array.
                byte[] receiveBuffer = new byte[client.ReceiveBufferSize];
                ns.BeginRead(receiveBuffer, 0, receiveBuffer.Length, new AsyncCallback(TcpConn_DataReceived), receiveBuffer);
                // ConnSendMessage sends this now because TcpClient.Connected is already true.
                ConnSendMessage("***");
            }
            catch (Exception err)
            {
                ConnectionStateChanedEventCallback(ConnectionState.Offline);
                LogAdd("ERROR connecting TCP: " + err.Message, Color.Red, true);
            }
        }

        /// <summary>
        /// A zero-byte read means the device closed the link (it does so when it restarts).
        /// </summary>
        private void TcpConn_DataReceived(IAsyncResult result)
        {
            try
            {
                // Uses the TcpConn field. After Close the stream call throws, and the empty catch
                // ends the read chain.
                NetworkStream ns = TcpConn.GetStream();
                int iRx = ns.EndRead(result);
                byte[] receiveBuffer = (byte[])result.AsyncState;
                if (iRx > 0)
                {
                    DataReceived(receiveBuffer, iRx);
                    // The next read is posted only after this chunk has been handled, so chunks
                    // are delivered one at a time and in order.
                    ns.BeginRead(receiveBuffer, 0, receiveBuffer.Length, new AsyncCallback(TcpConn_DataReceived), receiveBuffer);
                }
                else
                {
                    // CloseConnection moves to the UI thread before closing the socket.
                    CloseConnection();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// While the firmware update window transfers (FWUpdateStatus above 0), the raw bytes are
        /// its own; otherwise the text goes to the log and to MessageReceivedEvent.
        /// </summary>
        private void DataReceived(byte[] receiveBuffer, int count)
        {
            // Copied to a local because the UI thread can replace the field while this runs on a
            // receive thread.
            BootloaderForm bootloader = Bootloader;
            if (bootloader != null && !bootloader.IsDisposed && bootloader.FWUpdateStatus > 0)
            {
                bootloader.TCPDataReceived(receiveBuffer, count);
                return;
            }
            // ISO-8859-1 turns each byte into one character. A reply line can still arrive split
            // across several chunks, which is why FeedConnectionStatus matches one character at a
            // time.
            string message = LineEncoding.GetString(receiveBuffer, 0, count);
            // Received text goes to the log box only, not to the log file.
            LogAdd(maskParityRx ? RemoveParity(message) : message, Color.Red, false, false);
            FeedConnectionStatus(message);
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEventArgs args = new MessageReceivedEventArgs();
                args.Message = message;
                try
                {
                    MessageReceivedEvent(this, args);
                }
                catch (Exception ex)
                {
                    // A failing handler must not end the read loop.
                    LogAdd(ex.Message, Color.Red, true);
                }
            }
        }

        /// <summary>
        /// Modem only: CONNECT ends the dialing, NO CARRIER closes the port.
        /// </summary>
        private void FeedConnectionStatus(string s)
        {
            if (ConnType != (int)CONN_TYPE.CONN_SER_BOOT)
                return;
            foreach (char c in s)
            {
                if (GetConnectionState() == ConnectionState.Dialing)
                {
                    // Example: the chunks CONN and ECT leave the index at 4 after the first, and
                    // the T of the second brings it to 7, which raises Online.
                    ConnectParseIndex = (c == ConnectStr[ConnectParseIndex]) ? ConnectParseIndex + 1 : 0;
                    if (ConnectParseIndex == ConnectStr.Length)
                    {
                        ConnectParseIndex = 0;
                        ConnectionStateChanedEventCallback(ConnectionState.Online);
                        LogAdd("Connected to " + Settings.ModemPort.CallNumber, Color.Black, true);
                    }
                }
                // NO CARRIER is matched in every state, so a failed dial and a dropped call both
                // close the port.
                DisConnectParseIndex = (c == DisConnectStr[DisConnectParseIndex]) ? DisConnectParseIndex + 1 : 0;
                if (DisConnectParseIndex == DisConnectStr.Length)
                {
                    DisConnectParseIndex = 0;
                    LogAdd(DisConnectStr, Color.Black, true);
                    // The modem has already hung up, so no escape is sent.
                    LastConnectionState = ConnectionState.Offline;
                    CloseConnection();
                    LogAdd("Can't connect to " + Settings.ModemPort.CallNumber, Color.Black, true);
                    // Stops scanning the rest of the chunk once the link has been closed.
                    break;
                }
            }
        }

        /// <summary>
        /// Closes whichever link is open. An online modem is first escaped with "+++" and hung up
        /// with ATH, as the batch form does.
        /// </summary>
        public void CloseConnection()
        {
            if (InvokeRequired)
            {
                // Callers on the read thread, the TCP callback or a timer wait here until the UI
                // thread has finished closing.
                Invoke(new CloseConnectionThreadSafe(CloseConnection));
                return;
            }
            try
            {
                switch (ConnType)
                {
                    case (int)CONN_TYPE.CONN_SER_BOOT:
                        // The escape applies only to a call that reached CONNECT; a port that is
                        // still dialing is simply closed.
                        if (SerialConn != null && SerialConn.IsOpen && LastConnectionState == ConnectionState.Online)
                        {
                            ConnectionStateChanedEventCallback(ConnectionState.Disconnecting);
                            // The one-second silences before and after +++ are the guard times a
                            // Hayes-style modem needs to treat it as an escape rather than data.
                            // Together with the last pause, these sleeps block the UI thread for
                            // 2.5 seconds.
                            Thread.Sleep(1000);
                            SerialConn.Write("+++");
                            Thread.Sleep(1000);
                            SerialConn.Write("ATH\r");
                            Thread.Sleep(500);
                        }
                        if (SerialConn != null)
                            SerialConn.Close();
                        break;
                    case (int)CONN_TYPE.CONN_USB:
                        if (SerialConn != null)
                            SerialConn.Close();
                        break;
                    case (int)CONN_TYPE.CONN_GPRS:
                        if (TcpConn != null)
                            TcpConn.Close();
                        break;
                }
            }
            catch (Exception e)
            {
                LogAdd("CloseConn:" + e.Message, Color.Red, true);
            }
            // Offline is raised even when closing threw, so the buttons and subscribers end in the
            // offline state.
            ConnectionStateChanedEventCallback(ConnectionState.Offline);
        }

        /// <summary>
        /// Raises ConnectionStateChangedEvent on the UI thread with a message for the status bar.
        /// </summary>
        public void ConnectionStateChanedEventCallback(ConnectionState State)
        {
            if (InvokeRequired)
            {
                Invoke(new ConnectionStateChanedEventCallbackThreadSafe(ConnectionStateChanedEventCallback), new object[] { State });
                return;
            }
            // Stored before the buttons are refreshed, because enableUserActions reads the state
            // through GetConnectionState, which returns this value for the modem.
            LastConnectionState = State;
            connectButton.Text = (State == ConnectionState.Offline) ? "Connect" : "Disconnect";
            enableUserActions();
            if (ConnectionStateChangedEvent != null)
            {
                ConnectionStateChangedEventArgs args = new ConnectionStateChangedEventArgs();
                args.State = State;
                // Disconnecting sets no message.
                switch (State)
                {
                    case ConnectionState.Online:
                        args.Message = "Connection opened";
                        break;
                    case ConnectionState.Offline:
                        args.Message = "Connection closed";
                        break;
                    case ConnectionState.Dialing:
                        args.Message = "Dialing number";
                        break;
                }
                ConnectionStateChangedEvent(this, args);
            }
        }

        /// <summary>
        /// An open serial port is Online; the modem port reports the last state (dialing or
        /// online); TCP is Online while the socket is connected.
        /// </summary>
        public ConnectionState GetConnectionState()
        {
            // A closed port, a null link or an unknown ConnType all leave this at Offline.
            ConnectionState state = ConnectionState.Offline;
            switch (ConnType)
            {
                case (int)CONN_TYPE.CONN_USB:
                    if (SerialConn != null && SerialConn.IsOpen)
                        state = ConnectionState.Online;
                    break;
                case (int)CONN_TYPE.CONN_SER_BOOT:
                    if (SerialConn != null && SerialConn.IsOpen)
                        state = LastConnectionState;
                    break;
                case (int)CONN_TYPE.CONN_GPRS:
                    // TcpClient.Connected reflects the last socket operation, so a link the peer
                    // dropped can read Online until a read or write notices.
                    if (TcpConn != null && TcpConn.Connected)
                        state = ConnectionState.Online;
                    break;
            }
            return state;
        }

        public string GetConnectionName()
        {
            // For the modem and TCP the name is built from the saved settings, not from the open
            // link.
            switch (ConnType)
            {
                case (int)CONN_TYPE.CONN_USB:
                    return ComPort;
                case (int)CONN_TYPE.CONN_SER_BOOT:
                    return Settings.ModemPort.PortName + " " + Settings.ModemPort.CallNumber;
                default:
                    return Settings.TCPIP.IPAddress + ":" + Settings.TCPIP.PortNumber;
            }
        }

        public void ShowConnectionSettings()
        {
            Activate();
            comboBoxConnType.Select();
        }

        /// <summary>
        /// Writes the text exactly as given; dropped while offline.
        /// </summary>
        public void ConnSendMessage(string Message)
        {
            // Only Offline is refused, so while the modem is dialing the text goes to the modem
            // itself.
            if (GetConnectionState() == ConnectionState.Offline) return;
            try
            {
                switch (ConnType)
                {
                    case (int)CONN_TYPE.CONN_USB:
                    case (int)CONN_TYPE.CONN_SER_BOOT:
                        SerialConn.Write(Message);
                        break;
                    case (int)CONN_TYPE.CONN_GPRS:
                        // Uses the same single-byte encoding as the serial ports, so both kinds of
                        // link carry the same bytes for the same text.
                        byte[] message = LineEncoding.GetBytes(Message);
                        TcpConn.GetStream().Write(message, 0, message.Length);
                        break;
                }
            }
            catch (Exception)
            {
                // A failed write marks the link Offline but does not close the port or socket.
                ConnectionStateChanedEventCallback(ConnectionState.Offline);
            }
        }

        /// <summary>
        /// Public overload: every line added through it also goes to the log file.
        /// </summary>
        public void LogAdd(string LogMessage, Color color, bool addNL)
        {
            LogAdd(LogMessage, color, addNL, true);
        }

        /// <summary>
        /// Appends to the log box; with toFile the line also goes to the log file.
        /// </summary>
        private void LogAdd(string LogMessage, Color color, bool addNL, bool toFile)
        {
            if (richTextBoxLog.InvokeRequired)
            {
                // Invoke, not BeginInvoke, so callers on receive threads wait and lines keep their
                // arrival order.
                Invoke(new LogAddThreadSafe(LogAdd), new object[] { LogMessage, color, addNL, toFile });
                return;
            }
            try
            {
                // Moving the selection to the end makes SelectionColor apply only to the appended
                // text.
                richTextBoxLog.SelectionStart = richTextBoxLog.TextLength;
                richTextBoxLog.SelectionLength = 0;
                richTextBoxLog.SelectionColor = color;
                richTextBoxLog.AppendText(LogMessage);
                if (addNL)
                    richTextBoxLog.AppendText(Environment.NewLine);
                // Restoring the default color keeps later text from inheriting this line's color.
                richTextBoxLog.SelectionColor = richTextBoxLog.ForeColor;
                richTextBoxLog.ScrollToCaret();
                if (toFile)
                    File.AppendAllText(LogFileName, LogMessage + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        public void StatusUpdate(string text)
        {
            if (InvokeRequired)
            {
                Invoke(new StatusUpdateThreadSafe(StatusUpdate), new object[] { text });
                return;
            }
            toolStripStatusLabel1.Text = text;
        }

        public void SetLabel(string name, string text)
        {
            if (InvokeRequired)
            {
                Invoke(new SetLabelThreadSafe(SetLabel), new object[] { name, text });
                return;
            }
            // Controls.Find searches nested group boxes too, so a label such as FWVersionL is
            // found by its Name; an unknown name does nothing.
            Control[] found = Controls.Find(name, true);
            if (found.Length > 0)
                found[0].Text = text;
        }

        /// <summary>
        /// Shows a +CSQ reading as dBm (-113 + 2n); 0 and 99 clear the indicator.
        /// </summary>
        public void signalStrengthUpdate(int cSQ)
        {
            if (InvokeRequired)
            {
                Invoke(new signalStrengthUpdateThreadSafe(signalStrengthUpdate), new object[] { cSQ });
                return;
            }
            // Example: 15 gives -113 + 30 = -83 dBm and 31 gives -51 dBm. A value of 0, or of 32
            // or more, gives empty text.
            SignalText = (cSQ > 0 && cSQ < 32) ? (-113 + cSQ * 2) + " dBm" : "";
            // Invalidate makes signalL_Paint draw the new text.
            signalL.Invalidate();
        }

        private void signalL_Paint(object sender, PaintEventArgs e)
        {
            FontWizard.OnPaint(sender, e, SignalText);
        }

        public string RemoveParity(string s)
        {
            // Uses the batch form's static helper, so both windows strip parity the same way.
            return BatchConfigForm.RemoveParity(s);
        }

        /// <summary>
        /// Re-enables what a sequence start disabled: the sequence buttons work while online.
        /// </summary>
        public void enableUserActions()
        {
            // Also hides both progress bars, so it serves as the end-of-sequence reset.
            bool online = GetConnectionState() == ConnectionState.Online;
            readStatusButton.Enabled = online;
            writeConfigButton.Enabled = online;
            firmwareUpdateToolStripMenuItem.Enabled = online;
            progressBarReadStatus.Visible = false;
            progressBarWriteConfig.Visible = false;
        }

        private void disableUserActions()
        {
            // Only the two sequence buttons are locked; the firmware menu keeps its state while a
            // sequence runs.
            readStatusButton.Enabled = false;
            writeConfigButton.Enabled = false;
        }

        private void falseOKTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread. The fake OK goes straight to one running sequence, checking
            // the status read first, and bypasses both the log and MessageReceivedEvent.
            falseOKTimer.Stop();
            MessageReceivedEventArgs args = new MessageReceivedEventArgs();
            args.Message = "OK\r\n";
            if (ReadStatusSeq.isRunning())
                ReadStatusSeq.cs_MessageReceivedEvent(sender, args);
            else if (ConfigureSeq.isRunning())
                ConfigureSeq.cs_MessageReceivedEvent(sender, args);
        }

        private void closeConnTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            closeConnTimer.Stop();
            CloseConnection();
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            // Dialing and Disconnecting count as connected, so a click while dialing closes the
            // port without the hang-up commands.
            if (GetConnectionState() == ConnectionState.Offline)
                OpenConnection();
            else
                CloseConnection();
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            // The typed text is logged in blue but not written to the file, and a carriage return
            // is added for the device.
            LogAdd(textBoxCommand.Text, Color.Blue, true, false);
            ConnSendMessage(textBoxCommand.Text + "\r");
            textBoxCommand.Clear();
        }

        private void textBoxCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Keeps the Enter key from being passed on to the single-line text box.
                e.SuppressKeyPress = true;
                sendButton_Click(sender, e);
            }
        }

        private void readStatusButton_Click(object sender, EventArgs e)
        {
            // Clearing first keeps results from an earlier read out of this one.
            Array.Clear(ReadStatusResultList, 0, ReadStatusResultList.Length);
            NewReadout = true;
            disableUserActions();
            progressBarReadStatus.Value = 0;
            // The bar's Maximum of 11 equals the number of commands in ReadStatusCmdList.
            progressBarReadStatus.Visible = true;
            ReadStatusSeq.startSequence();
        }

        private void writeConfigButton_Click(object sender, EventArgs e)
        {
            disableUserActions();
            progressBarWriteConfig.Value = 0;
            progressBarWriteConfig.Visible = true;
            // Same button and progress pattern as the status read, but ReadStatusResultList is
            // left untouched.
            ConfigureSeq.startSequence();
        }

        private void firmwareUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each click creates a new window and replaces the reference that DataReceived checks,
            // so only the newest window gets raw bytes.
            Bootloader = new BootloaderForm(this);
            Bootloader.Show();
        }

        /// <summary>
        /// The editor subscribes to this window's events, so one instance is kept and hidden when
        /// the user closes it.
        /// </summary>
        private void sequenceEditorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (SequenceEditor == null)
            {
                SequenceEditor = new SequenceEditorForm(this);
                SequenceEditor.FormClosing += new FormClosingEventHandler(SequenceEditor_FormClosing);
            }
            SequenceEditor.Show();
            SequenceEditor.Activate();
        }

        private void SequenceEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is cancelled. Other close reasons, such as the application
            // exiting, go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                SequenceEditor.Hide();
            }
        }

        private void batchConfigurationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each click opens an independent batch window, and no reference to it is kept.
            BatchConfigForm batchForm = new BatchConfigForm();
            batchForm.setCFGMode();
            batchForm.Show();
        }

        private void batchFirmwareUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            BatchConfigForm batchForm = new BatchConfigForm();
            batchForm.setFWUPMode();
            batchForm.Show();
        }

        private void deviceSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new ConfigForm().Show();
        }

        private IContainer components = null;

        private MenuStrip menuStrip1;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem firmwareUpdateToolStripMenuItem;
        private ToolStripMenuItem sequenceEditorToolStripMenuItem;
        private ToolStripMenuItem batchConfigurationToolStripMenuItem;
        private ToolStripMenuItem batchFirmwareUpdateToolStripMenuItem;
        private ToolStripMenuItem deviceSettingsToolStripMenuItem;
        private GroupBox groupBoxConnection;
        private Label labelConnType;
        private ComboBox comboBoxConnType;
        private Label labelComPort;
        private ComboBox comboBoxComPort;
        private Label labelSpeed;
        public ComboBox SpeedComboBox;
        private Label labelModemPort;
        private ComboBox comboBoxModemPort;
        private Label labelCallNumber;
        private TextBox textBoxCallNumber;
        private Label labelIPAddress;
        private TextBox textBoxIPAddress;
        private Label labelTCPPort;
        private TextBox textBoxTCPPort;
        private Button connectButton;
        private GroupBox groupBoxDevice;
        private Label labelFWVersion;
        private Label FWVersionL;
        private Label SIMStatusL;
        private Label labelICCID;
        private Label ICCIDL;
        private Label labelIMEI;
        private Label IMEIL;
        private Label signalL;
        private Button readStatusButton;
        public ProgressBar progressBarReadStatus;
        private GroupBox groupBoxConfig;
        public CheckBox checkBoxGPRS;
        private Label labelAPNName;
        public TextBox textBoxAPNName;
        public CheckBox checkBoxAPNAuthReq;
        private Label labelAPNUser;
        public TextBox textBoxAPNUser;
        private Label labelAPNPass;
        public TextBox textBoxAPNPass;
        public CheckBox checkBoxChangePort;
        public TextBox textBoxIPPortNumber;
        public CheckBox checkBoxModBaud;
        private Label labelBaud;
        public ListBox listBoxBaud;
        private Label labelFraming;
        public ListBox listBoxFraming;
        private Label labelRS485;
        public ListBox listBoxRS485;
        private Button writeConfigButton;
        public ProgressBar progressBarWriteConfig;
        private RichTextBox richTextBoxLog;
        private TextBox textBoxCommand;
        private Button sendButton;
        private StatusStrip statusStrip1;
        public ToolStripStatusLabel toolStripStatusLabel1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The control Names matter, because SetLabel finds labels by Name. The connection type
        /// items must stay in CONN_TYPE order, because their index becomes ConnType.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.firmwareUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sequenceEditorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.batchConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.batchFirmwareUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deviceSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxConnection = new System.Windows.Forms.GroupBox();
            this.labelConnType = new System.Windows.Forms.Label();
            this.comboBoxConnType = new System.Windows.Forms.ComboBox();
            this.labelComPort = new System.Windows.Forms.Label();
            this.comboBoxComPort = new System.Windows.Forms.ComboBox();
            this.labelSpeed = new System.Windows.Forms.Label();
            this.SpeedComboBox = new System.Windows.Forms.ComboBox();
            this.labelModemPort = new System.Windows.Forms.Label();
            this.comboBoxModemPort = new System.Windows.Forms.ComboBox();
            this.labelCallNumber = new System.Windows.Forms.Label();
            this.textBoxCallNumber = new System.Windows.Forms.TextBox();
            this.labelIPAddress = new System.Windows.Forms.Label();
            this.textBoxIPAddress = new System.Windows.Forms.TextBox();
            this.labelTCPPort = new System.Windows.Forms.Label();
            this.textBoxTCPPort = new System.Windows.Forms.TextBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.groupBoxDevice = new System.Windows.Forms.GroupBox();
            this.labelFWVersion = new System.Windows.Forms.Label();
            this.FWVersionL = new System.Windows.Forms.Label();
            this.SIMStatusL = new System.Windows.Forms.Label();
            this.labelICCID = new System.Windows.Forms.Label();
            this.ICCIDL = new System.Windows.Forms.Label();
            this.labelIMEI = new System.Windows.Forms.Label();
            this.IMEIL = new System.Windows.Forms.Label();
            this.signalL = new System.Windows.Forms.Label();
            this.readStatusButton = new System.Windows.Forms.Button();
            this.progressBarReadStatus = new System.Windows.Forms.ProgressBar();
            this.groupBoxConfig = new System.Windows.Forms.GroupBox();
            this.checkBoxGPRS = new System.Windows.Forms.CheckBox();
            this.labelAPNName = new System.Windows.Forms.Label();
            this.textBoxAPNName = new System.Windows.Forms.TextBox();
            this.checkBoxAPNAuthReq = new System.Windows.Forms.CheckBox();
            this.labelAPNUser = new System.Windows.Forms.Label();
            this.textBoxAPNUser = new System.Windows.Forms.TextBox();
            this.labelAPNPass = new System.Windows.Forms.Label();
            this.textBoxAPNPass = new System.Windows.Forms.TextBox();
            this.checkBoxChangePort = new System.Windows.Forms.CheckBox();
            this.textBoxIPPortNumber = new System.Windows.Forms.TextBox();
            this.checkBoxModBaud = new System.Windows.Forms.CheckBox();
            this.labelBaud = new System.Windows.Forms.Label();
            this.listBoxBaud = new System.Windows.Forms.ListBox();
            this.labelFraming = new System.Windows.Forms.Label();
            this.listBoxFraming = new System.Windows.Forms.ListBox();
            this.labelRS485 = new System.Windows.Forms.Label();
            this.listBoxRS485 = new System.Windows.Forms.ListBox();
            this.writeConfigButton = new System.Windows.Forms.Button();
            this.progressBarWriteConfig = new System.Windows.Forms.ProgressBar();
            this.richTextBoxLog = new System.Windows.Forms.RichTextBox();
            this.textBoxCommand = new System.Windows.Forms.TextBox();
            this.sendButton = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1.SuspendLayout();
            this.groupBoxConnection.SuspendLayout();
            this.groupBoxDevice.SuspendLayout();
            this.groupBoxConfig.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolsToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1000, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.firmwareUpdateToolStripMenuItem,
            this.sequenceEditorToolStripMenuItem,
            this.batchConfigurationToolStripMenuItem,
            this.batchFirmwareUpdateToolStripMenuItem,
            this.deviceSettingsToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // firmwareUpdateToolStripMenuItem
            // 
            this.firmwareUpdateToolStripMenuItem.Name = "firmwareUpdateToolStripMenuItem";
            this.firmwareUpdateToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.firmwareUpdateToolStripMenuItem.Text = "Firmware update";
            this.firmwareUpdateToolStripMenuItem.Click += new System.EventHandler(this.firmwareUpdateToolStripMenuItem_Click);
            // 
            // sequenceEditorToolStripMenuItem
            // 
            this.sequenceEditorToolStripMenuItem.Name = "sequenceEditorToolStripMenuItem";
            this.sequenceEditorToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.sequenceEditorToolStripMenuItem.Text = "Sequence editor";
            this.sequenceEditorToolStripMenuItem.Click += new System.EventHandler(this.sequenceEditorToolStripMenuItem_Click);
            // 
            // batchConfigurationToolStripMenuItem
            // 
            this.batchConfigurationToolStripMenuItem.Name = "batchConfigurationToolStripMenuItem";
            this.batchConfigurationToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.batchConfigurationToolStripMenuItem.Text = "Batch configuration";
            this.batchConfigurationToolStripMenuItem.Click += new System.EventHandler(this.batchConfigurationToolStripMenuItem_Click);
            // 
            // batchFirmwareUpdateToolStripMenuItem
            // 
            this.batchFirmwareUpdateToolStripMenuItem.Name = "batchFirmwareUpdateToolStripMenuItem";
            this.batchFirmwareUpdateToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.batchFirmwareUpdateToolStripMenuItem.Text = "Batch firmware update";
            this.batchFirmwareUpdateToolStripMenuItem.Click += new System.EventHandler(this.batchFirmwareUpdateToolStripMenuItem_Click);
            // 
            // deviceSettingsToolStripMenuItem
            // 
            this.deviceSettingsToolStripMenuItem.Name = "deviceSettingsToolStripMenuItem";
            this.deviceSettingsToolStripMenuItem.Size = new System.Drawing.Size(200, 22);
            this.deviceSettingsToolStripMenuItem.Text = "Device settings";
            this.deviceSettingsToolStripMenuItem.Click += new System.EventHandler(this.deviceSettingsToolStripMenuItem_Click);
            // 
            // groupBoxConnection
            // 
            this.groupBoxConnection.Controls.Add(this.labelConnType);
            this.groupBoxConnection.Controls.Add(this.comboBoxConnType);
            this.groupBoxConnection.Controls.Add(this.labelComPort);
            this.groupBoxConnection.Controls.Add(this.comboBoxComPort);
            this.groupBoxConnection.Controls.Add(this.labelSpeed);
            this.groupBoxConnection.Controls.Add(this.SpeedComboBox);
            this.groupBoxConnection.Controls.Add(this.labelModemPort);
            this.groupBoxConnection.Controls.Add(this.comboBoxModemPort);
            this.groupBoxConnection.Controls.Add(this.labelCallNumber);
            this.groupBoxConnection.Controls.Add(this.textBoxCallNumber);
            this.groupBoxConnection.Controls.Add(this.labelIPAddress);
            this.groupBoxConnection.Controls.Add(this.textBoxIPAddress);
            this.groupBoxConnection.Controls.Add(this.labelTCPPort);
            this.groupBoxConnection.Controls.Add(this.textBoxTCPPort);
            this.groupBoxConnection.Controls.Add(this.connectButton);
            this.groupBoxConnection.Location = new System.Drawing.Point(12, 30);
            this.groupBoxConnection.Name = "groupBoxConnection";
            this.groupBoxConnection.Size = new System.Drawing.Size(290, 235);
            this.groupBoxConnection.TabIndex = 1;
            this.groupBoxConnection.TabStop = false;
            this.groupBoxConnection.Text = "Connection";
            // 
            // labelConnType
            // 
            this.labelConnType.AutoSize = true;
            this.labelConnType.Location = new System.Drawing.Point(10, 25);
            this.labelConnType.Name = "labelConnType";
            this.labelConnType.Text = "Connection:";
            // 
            // comboBoxConnType
            // 
            this.comboBoxConnType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxConnType.Items.AddRange(new object[] {
            "Serial port",
            "Modem (CSD)",
            "TCP/IP"});
            this.comboBoxConnType.Location = new System.Drawing.Point(100, 22);
            this.comboBoxConnType.Name = "comboBoxConnType";
            this.comboBoxConnType.Size = new System.Drawing.Size(175, 21);
            this.comboBoxConnType.TabIndex = 0;
            // 
            // labelComPort
            // 
            this.labelComPort.AutoSize = true;
            this.labelComPort.Location = new System.Drawing.Point(10, 52);
            this.labelComPort.Name = "labelComPort";
            this.labelComPort.Text = "Serial port:";
            // 
            // comboBoxComPort
            // 
            this.comboBoxComPort.Location = new System.Drawing.Point(100, 49);
            this.comboBoxComPort.Name = "comboBoxComPort";
            this.comboBoxComPort.Size = new System.Drawing.Size(175, 21);
            this.comboBoxComPort.TabIndex = 1;
            // 
            // labelSpeed
            // 
            this.labelSpeed.AutoSize = true;
            this.labelSpeed.Location = new System.Drawing.Point(10, 79);
            this.labelSpeed.Name = "labelSpeed";
            this.labelSpeed.Text = "Speed:";
            // 
            // SpeedComboBox
            // 
            this.SpeedComboBox.Items.AddRange(new object[] {
            "1200",
            "2400",
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.SpeedComboBox.Location = new System.Drawing.Point(100, 76);
            this.SpeedComboBox.Name = "SpeedComboBox";
            this.SpeedComboBox.Size = new System.Drawing.Size(175, 21);
            this.SpeedComboBox.TabIndex = 2;
            // 
            // labelModemPort
            // 
            this.labelModemPort.AutoSize = true;
            this.labelModemPort.Location = new System.Drawing.Point(10, 106);
            this.labelModemPort.Name = "labelModemPort";
            this.labelModemPort.Text = "Modem port:";
            // 
            // comboBoxModemPort
            // 
            this.comboBoxModemPort.Location = new System.Drawing.Point(100, 103);
            this.comboBoxModemPort.Name = "comboBoxModemPort";
            this.comboBoxModemPort.Size = new System.Drawing.Size(175, 21);
            this.comboBoxModemPort.TabIndex = 3;
            // 
            // labelCallNumber
            // 
            this.labelCallNumber.AutoSize = true;
            this.labelCallNumber.Location = new System.Drawing.Point(10, 133);
            this.labelCallNumber.Name = "labelCallNumber";
            this.labelCallNumber.Text = "Phone number:";
            // 
            // textBoxCallNumber
            // 
            this.textBoxCallNumber.Location = new System.Drawing.Point(100, 130);
            this.textBoxCallNumber.Name = "textBoxCallNumber";
            this.textBoxCallNumber.Size = new System.Drawing.Size(175, 20);
            this.textBoxCallNumber.TabIndex = 4;
            // 
            // labelIPAddress
            // 
            this.labelIPAddress.AutoSize = true;
            this.labelIPAddress.Location = new System.Drawing.Point(10, 160);
            this.labelIPAddress.Name = "labelIPAddress";
            this.labelIPAddress.Text = "IP address:";
            // 
            // textBoxIPAddress
            // 
            this.textBoxIPAddress.Location = new System.Drawing.Point(100, 157);
            this.textBoxIPAddress.Name = "textBoxIPAddress";
            this.textBoxIPAddress.Size = new System.Drawing.Size(175, 20);
            this.textBoxIPAddress.TabIndex = 5;
            // 
            // labelTCPPort
            // 
            this.labelTCPPort.AutoSize = true;
            this.labelTCPPort.Location = new System.Drawing.Point(10, 187);
            this.labelTCPPort.Name = "labelTCPPort";
            this.labelTCPPort.Text = "IP port:";
            // 
            // textBoxTCPPort
            // 
            this.textBoxTCPPort.Location = new System.Drawing.Point(100, 184);
            this.textBoxTCPPort.Name = "textBoxTCPPort";
            this.textBoxTCPPort.Size = new System.Drawing.Size(175, 20);
            this.textBoxTCPPort.TabIndex = 6;
            // 
            // connectButton
            // 
            this.connectButton.Location = new System.Drawing.Point(100, 206);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(175, 23);
            this.connectButton.TabIndex = 7;
            this.connectButton.Text = "Connect";
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
            // 
            // groupBoxDevice
            // 
            this.groupBoxDevice.Controls.Add(this.labelFWVersion);
            this.groupBoxDevice.Controls.Add(this.FWVersionL);
            this.groupBoxDevice.Controls.Add(this.SIMStatusL);
            this.groupBoxDevice.Controls.Add(this.labelICCID);
            this.groupBoxDevice.Controls.Add(this.ICCIDL);
            this.groupBoxDevice.Controls.Add(this.labelIMEI);
            this.groupBoxDevice.Controls.Add(this.IMEIL);
            this.groupBoxDevice.Controls.Add(this.signalL);
            this.groupBoxDevice.Controls.Add(this.readStatusButton);
            this.groupBoxDevice.Controls.Add(this.progressBarReadStatus);
            this.groupBoxDevice.Location = new System.Drawing.Point(12, 271);
            this.groupBoxDevice.Name = "groupBoxDevice";
            this.groupBoxDevice.Size = new System.Drawing.Size(290, 170);
            this.groupBoxDevice.TabIndex = 2;
            this.groupBoxDevice.TabStop = false;
            this.groupBoxDevice.Text = "Device status";
            // 
            // labelFWVersion
            // 
            this.labelFWVersion.AutoSize = true;
            this.labelFWVersion.Location = new System.Drawing.Point(10, 20);
            this.labelFWVersion.Name = "labelFWVersion";
            this.labelFWVersion.Text = "Firmware:";
            // 
            // FWVersionL
            // 
            this.FWVersionL.Location = new System.Drawing.Point(80, 20);
            this.FWVersionL.Name = "FWVersionL";
            this.FWVersionL.Size = new System.Drawing.Size(200, 13);
            this.FWVersionL.Text = "-";
            // 
            // SIMStatusL
            // 
            this.SIMStatusL.Location = new System.Drawing.Point(10, 42);
            this.SIMStatusL.Name = "SIMStatusL";
            this.SIMStatusL.Size = new System.Drawing.Size(270, 13);
            this.SIMStatusL.Text = "SIM_STATUS: -";
            // 
            // labelICCID
            // 
            this.labelICCID.AutoSize = true;
            this.labelICCID.Location = new System.Drawing.Point(10, 64);
            this.labelICCID.Name = "labelICCID";
            this.labelICCID.Text = "ICCID:";
            // 
            // ICCIDL
            // 
            this.ICCIDL.Location = new System.Drawing.Point(80, 64);
            this.ICCIDL.Name = "ICCIDL";
            this.ICCIDL.Size = new System.Drawing.Size(200, 13);
            this.ICCIDL.Text = "-";
            // 
            // labelIMEI
            // 
            this.labelIMEI.AutoSize = true;
            this.labelIMEI.Location = new System.Drawing.Point(10, 86);
            this.labelIMEI.Name = "labelIMEI";
            this.labelIMEI.Text = "IMEI:";
            // 
            // IMEIL
            // 
            this.IMEIL.Location = new System.Drawing.Point(80, 86);
            this.IMEIL.Name = "IMEIL";
            this.IMEIL.Size = new System.Drawing.Size(200, 13);
            this.IMEIL.Text = "-";
            // 
            // signalL
            // 
            this.signalL.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.signalL.Location = new System.Drawing.Point(10, 106);
            this.signalL.Name = "signalL";
            this.signalL.Size = new System.Drawing.Size(125, 30);
            this.signalL.Paint += new System.Windows.Forms.PaintEventHandler(this.signalL_Paint);
            // 
            // readStatusButton
            // 
            this.readStatusButton.Location = new System.Drawing.Point(150, 110);
            this.readStatusButton.Name = "readStatusButton";
            this.readStatusButton.Size = new System.Drawing.Size(130, 23);
            this.readStatusButton.TabIndex = 0;
            this.readStatusButton.Text = "Read status";
            this.readStatusButton.UseVisualStyleBackColor = true;
            this.readStatusButton.Click += new System.EventHandler(this.readStatusButton_Click);
            // 
            // progressBarReadStatus
            // 
            this.progressBarReadStatus.Location = new System.Drawing.Point(10, 145);
            this.progressBarReadStatus.Maximum = 11;
            this.progressBarReadStatus.Name = "progressBarReadStatus";
            this.progressBarReadStatus.Size = new System.Drawing.Size(270, 15);
            this.progressBarReadStatus.Visible = false;
            // 
            // groupBoxConfig
            // 
            this.groupBoxConfig.Controls.Add(this.checkBoxGPRS);
            this.groupBoxConfig.Controls.Add(this.labelAPNName);
            this.groupBoxConfig.Controls.Add(this.textBoxAPNName);
            this.groupBoxConfig.Controls.Add(this.checkBoxAPNAuthReq);
            this.groupBoxConfig.Controls.Add(this.labelAPNUser);
            this.groupBoxConfig.Controls.Add(this.textBoxAPNUser);
            this.groupBoxConfig.Controls.Add(this.labelAPNPass);
            this.groupBoxConfig.Controls.Add(this.textBoxAPNPass);
            this.groupBoxConfig.Controls.Add(this.checkBoxChangePort);
            this.groupBoxConfig.Controls.Add(this.textBoxIPPortNumber);
            this.groupBoxConfig.Controls.Add(this.checkBoxModBaud);
            this.groupBoxConfig.Controls.Add(this.labelBaud);
            this.groupBoxConfig.Controls.Add(this.listBoxBaud);
            this.groupBoxConfig.Controls.Add(this.labelFraming);
            this.groupBoxConfig.Controls.Add(this.listBoxFraming);
            this.groupBoxConfig.Controls.Add(this.labelRS485);
            this.groupBoxConfig.Controls.Add(this.listBoxRS485);
            this.groupBoxConfig.Controls.Add(this.writeConfigButton);
            this.groupBoxConfig.Controls.Add(this.progressBarWriteConfig);
            this.groupBoxConfig.Location = new System.Drawing.Point(310, 30);
            this.groupBoxConfig.Name = "groupBoxConfig";
            this.groupBoxConfig.Size = new System.Drawing.Size(300, 345);
            this.groupBoxConfig.TabIndex = 3;
            this.groupBoxConfig.TabStop = false;
            this.groupBoxConfig.Text = "Configuration";
            // 
            // checkBoxGPRS
            // 
            this.checkBoxGPRS.AutoSize = true;
            this.checkBoxGPRS.Location = new System.Drawing.Point(10, 20);
            this.checkBoxGPRS.Name = "checkBoxGPRS";
            this.checkBoxGPRS.TabIndex = 0;
            this.checkBoxGPRS.Text = "GPRS enabled";
            // 
            // labelAPNName
            // 
            this.labelAPNName.AutoSize = true;
            this.labelAPNName.Location = new System.Drawing.Point(10, 47);
            this.labelAPNName.Name = "labelAPNName";
            this.labelAPNName.Text = "APN:";
            // 
            // textBoxAPNName
            // 
            this.textBoxAPNName.Location = new System.Drawing.Point(100, 44);
            this.textBoxAPNName.Name = "textBoxAPNName";
            this.textBoxAPNName.Size = new System.Drawing.Size(185, 20);
            this.textBoxAPNName.TabIndex = 1;
            // 
            // checkBoxAPNAuthReq
            // 
            this.checkBoxAPNAuthReq.AutoSize = true;
            this.checkBoxAPNAuthReq.Location = new System.Drawing.Point(10, 72);
            this.checkBoxAPNAuthReq.Name = "checkBoxAPNAuthReq";
            this.checkBoxAPNAuthReq.TabIndex = 2;
            this.checkBoxAPNAuthReq.Text = "APN authentication required";
            // 
            // labelAPNUser
            // 
            this.labelAPNUser.AutoSize = true;
            this.labelAPNUser.Location = new System.Drawing.Point(10, 99);
            this.labelAPNUser.Name = "labelAPNUser";
            this.labelAPNUser.Text = "User:";
            // 
            // textBoxAPNUser
            // 
            this.textBoxAPNUser.Location = new System.Drawing.Point(100, 96);
            this.textBoxAPNUser.Name = "textBoxAPNUser";
            this.textBoxAPNUser.Size = new System.Drawing.Size(185, 20);
            this.textBoxAPNUser.TabIndex = 3;
            // 
            // labelAPNPass
            // 
            this.labelAPNPass.AutoSize = true;
            this.labelAPNPass.Location = new System.Drawing.Point(10, 126);
            this.labelAPNPass.Name = "labelAPNPass";
            this.labelAPNPass.Text = "Password:";
            // 
            // textBoxAPNPass
            // 
            this.textBoxAPNPass.Location = new System.Drawing.Point(100, 123);
            this.textBoxAPNPass.Name = "textBoxAPNPass";
            this.textBoxAPNPass.Size = new System.Drawing.Size(185, 20);
            this.textBoxAPNPass.TabIndex = 4;
            // 
            // checkBoxChangePort
            // 
            this.checkBoxChangePort.AutoSize = true;
            this.checkBoxChangePort.Location = new System.Drawing.Point(10, 152);
            this.checkBoxChangePort.Name = "checkBoxChangePort";
            this.checkBoxChangePort.TabIndex = 5;
            this.checkBoxChangePort.Text = "Change IP port";
            // 
            // textBoxIPPortNumber
            // 
            this.textBoxIPPortNumber.Location = new System.Drawing.Point(150, 150);
            this.textBoxIPPortNumber.Name = "textBoxIPPortNumber";
            this.textBoxIPPortNumber.Size = new System.Drawing.Size(135, 20);
            this.textBoxIPPortNumber.TabIndex = 6;
            // 
            // checkBoxModBaud
            // 
            this.checkBoxModBaud.AutoSize = true;
            this.checkBoxModBaud.Location = new System.Drawing.Point(10, 178);
            this.checkBoxModBaud.Name = "checkBoxModBaud";
            this.checkBoxModBaud.TabIndex = 7;
            this.checkBoxModBaud.Text = "Modify baud";
            // 
            // labelBaud
            // 
            this.labelBaud.AutoSize = true;
            this.labelBaud.Location = new System.Drawing.Point(10, 204);
            this.labelBaud.Name = "labelBaud";
            this.labelBaud.Text = "Baud:";
            // 
            // listBoxBaud
            // 
            this.listBoxBaud.Items.AddRange(new object[] {
            "9600",
            "4800",
            "2400",
            "1200"});
            this.listBoxBaud.Location = new System.Drawing.Point(10, 220);
            this.listBoxBaud.Name = "listBoxBaud";
            this.listBoxBaud.Size = new System.Drawing.Size(85, 56);
            this.listBoxBaud.TabIndex = 8;
            // 
            // labelFraming
            // 
            this.labelFraming.AutoSize = true;
            this.labelFraming.Location = new System.Drawing.Point(105, 204);
            this.labelFraming.Name = "labelFraming";
            this.labelFraming.Text = "Format:";
            // 
            // listBoxFraming
            // 
            this.listBoxFraming.Items.AddRange(new object[] {
            "8,N,1",
            "7,E,1"});
            this.listBoxFraming.Location = new System.Drawing.Point(105, 220);
            this.listBoxFraming.Name = "listBoxFraming";
            this.listBoxFraming.Size = new System.Drawing.Size(85, 56);
            this.listBoxFraming.TabIndex = 9;
            // 
            // labelRS485
            // 
            this.labelRS485.AutoSize = true;
            this.labelRS485.Location = new System.Drawing.Point(200, 204);
            this.labelRS485.Name = "labelRS485";
            this.labelRS485.Text = "RS485:";
            // 
            // listBoxRS485
            // 
            this.listBoxRS485.Items.AddRange(new object[] {
            "Disable",
            "2-wire",
            "4-wire"});
            this.listBoxRS485.Location = new System.Drawing.Point(200, 220);
            this.listBoxRS485.Name = "listBoxRS485";
            this.listBoxRS485.Size = new System.Drawing.Size(85, 56);
            this.listBoxRS485.TabIndex = 10;
            // 
            // writeConfigButton
            // 
            this.writeConfigButton.Location = new System.Drawing.Point(10, 290);
            this.writeConfigButton.Name = "writeConfigButton";
            this.writeConfigButton.Size = new System.Drawing.Size(275, 23);
            this.writeConfigButton.TabIndex = 11;
            this.writeConfigButton.Text = "Write configuration";
            this.writeConfigButton.UseVisualStyleBackColor = true;
            this.writeConfigButton.Click += new System.EventHandler(this.writeConfigButton_Click);
            // 
            // progressBarWriteConfig
            // 
            this.progressBarWriteConfig.Location = new System.Drawing.Point(10, 320);
            this.progressBarWriteConfig.Maximum = 11;
            this.progressBarWriteConfig.Name = "progressBarWriteConfig";
            this.progressBarWriteConfig.Size = new System.Drawing.Size(275, 15);
            this.progressBarWriteConfig.Visible = false;
            // 
            // richTextBoxLog
            // 
            this.richTextBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBoxLog.Location = new System.Drawing.Point(620, 36);
            this.richTextBoxLog.Name = "richTextBoxLog";
            this.richTextBoxLog.ReadOnly = true;
            this.richTextBoxLog.Size = new System.Drawing.Size(368, 515);
            this.richTextBoxLog.TabIndex = 4;
            this.richTextBoxLog.Text = "";
            // 
            // textBoxCommand
            // 
            this.textBoxCommand.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxCommand.Location = new System.Drawing.Point(620, 559);
            this.textBoxCommand.Name = "textBoxCommand";
            this.textBoxCommand.Size = new System.Drawing.Size(290, 20);
            this.textBoxCommand.TabIndex = 5;
            this.textBoxCommand.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxCommand_KeyDown);
            // 
            // sendButton
            // 
            this.sendButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sendButton.Location = new System.Drawing.Point(915, 557);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size(73, 23);
            this.sendButton.TabIndex = 6;
            this.sendButton.Text = "Send";
            this.sendButton.UseVisualStyleBackColor = true;
            this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 590);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1000, 22);
            this.statusStrip1.TabIndex = 7;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(36, 17);
            this.toolStripStatusLabel1.Text = "ready";
            // 
            // TerminalForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 612);
            this.Controls.Add(this.groupBoxConnection);
            this.Controls.Add(this.groupBoxDevice);
            this.Controls.Add(this.groupBoxConfig);
            this.Controls.Add(this.richTextBoxLog);
            this.Controls.Add(this.textBoxCommand);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "TerminalForm";
            this.Text = "Device terminal";
            this.Load += new System.EventHandler(this.TerminalForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TerminalForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBoxConnection.ResumeLayout(false);
            this.groupBoxConnection.PerformLayout();
            this.groupBoxDevice.ResumeLayout(false);
            this.groupBoxDevice.PerformLayout();
            this.groupBoxConfig.ResumeLayout(false);
            this.groupBoxConfig.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
