/*
 * Builds a shown main form with a connection kind and its fields typed in, connects and
 * disconnects it with the same button, and reads its log. The tests pair kind 0 with the direct
 * serial line, kind 1 with the modem line and a number, and kind 2 with an address and TCP port.
 * They cover a typed ATI answered over each kind, a dial to an unknown number, and addresses or
 * numbers refused before any connection is tried.
 */
using System.Windows.Forms;
using UniTerm;
using Xunit;

public class TerminalConnectionTests
{
    /// <summary>
    /// A shown main window with the connection kind and its settings typed in.
    /// </summary>
    internal static TerminalForm Terminal(int kind, string port = "", string number = "", string address = "", string ipPort = "")
    {
        TerminalForm form = new TerminalForm();
        form.Show();
        Ui.Find<ComboBox>(form, "comboBoxConnType").SelectedIndex = kind;
        // Both port boxes get the same text, so whichever kind is selected finds its port.
        Ui.Find<ComboBox>(form, "comboBoxComPort").Text = port;
        Ui.Find<ComboBox>(form, "comboBoxModemPort").Text = port;
        Ui.Find<TextBox>(form, "textBoxCallNumber").Text = number;
        Ui.Find<TextBox>(form, "textBoxIPAddress").Text = address;
        Ui.Find<TextBox>(form, "textBoxTCPPort").Text = ipPort;
        return form;
    }

    internal static string Log(TerminalForm form)
    {
        return Ui.Find<RichTextBox>(form, "richTextBoxLog").Text;
    }

    internal static void Connect(TerminalForm form)
    {
        Ui.Click(form, "connectButton");
        // The wait is on the status text, since that is how the form reports an open connection.
        Ui.WaitFor(() => form.toolStripStatusLabel1.Text == "Connection opened", 20000, "Online");
    }

    static void TypeAtiAndDisconnect(TerminalForm form)
    {
        Connect(form);
        Ui.Find<TextBox>(form, "textBoxCommand").Text = "ATI";
        Ui.Click(form, "sendButton");
        Ui.WaitFor(() => Log(form).Contains("WM-E1 4.12"), 10000, "the version line");
        // connectButton toggles, so a second click closes the connection the first click opened.
        Ui.Click(form, "connectButton");
        Ui.WaitFor(() => form.GetConnectionState() == TerminalForm.ConnectionState.Offline, 10000, "Offline");
        Assert.Equal("Connection closed", form.toolStripStatusLabel1.Text);
    }

    [Fact]
    public void TcpConnectionAnswersTypedCommand()
    {
        using (new StandIn(65101))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65101"))
            TypeAtiAndDisconnect(form);
    }

    [Fact]
    public void DirectSerialLineAnswersTypedCommand()
    {
        using (StandIn.WithLines(65102))
        using (TerminalForm form = Terminal(0, port: StandIn.DirectLine))
            TypeAtiAndDisconnect(form);
    }

    [Fact]
    public void DialedModemAnswersTypedCommandAndHangsUp()
    {
        using (StandIn.WithLines(65103))
        using (TerminalForm form = Terminal(1, port: StandIn.ModemLine, number: StandIn.Number))
            TypeAtiAndDisconnect(form);
    }

    [Fact]
    public void UnknownNumberEndsOfflineWithNoCarrier()
    {
        // Only Number is answered by the modem line, so this other number gets NO CARRIER and the
        // form goes back offline.
        using (StandIn.WithLines(65104))
        using (TerminalForm form = Terminal(1, port: StandIn.ModemLine, number: "0698765432"))
        {
            Ui.Click(form, "connectButton");
            Ui.WaitFor(() => Log(form).Contains("NO CARRIER"), 10000, "NO CARRIER");
            Ui.WaitFor(() => form.GetConnectionState() == TerminalForm.ConnectionState.Offline, 10000, "Offline");
        }
    }

    [Fact]
    public void InvalidAddressOrNumberIsRefused()
    {
        // "127.0.0" has only three parts and is refused; no StandIn runs, so nothing could answer
        // anyway.
        using (TerminalForm form = Terminal(2, address: "127.0.0", ipPort: "65000"))
        {
            Ui.Click(form, "connectButton");
            // The status is checked right after the click, without waiting, so the refusal has to
            // happen inside the click.
            Assert.StartsWith("Invalid IP address", form.toolStripStatusLabel1.Text);
            Ui.Find<ComboBox>(form, "comboBoxConnType").SelectedIndex = 1;
            // "12ab" contains letters and is refused as a phone number.
            Ui.Find<TextBox>(form, "textBoxCallNumber").Text = "12ab";
            Ui.Click(form, "connectButton");
            Assert.StartsWith("Invalid phone number", form.toolStripStatusLabel1.Text);
            // After both refusals the form never left Offline.
            Assert.Equal(TerminalForm.ConnectionState.Offline, form.GetConnectionState());
        }
    }
}
