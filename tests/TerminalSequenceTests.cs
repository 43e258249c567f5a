/*
 * Reads the device status and writes a configuration through the main form, then checks the log
 * lines and labels it fills and the state each StandIn saves. ReadStatus connects, asks for the
 * report and waits for its signal strength line, and the tests then check the other report lines
 * in the same log. A configuration write ends with a message box that Dialogs closes and records,
 * so tests wait on that recorded text. With a device started with "--locked-port", both reading
 * and writing go through the AT#W menu.
 */
using System.Windows.Forms;
using UniTerm;
using Xunit;
using static TerminalConnectionTests;

public class TerminalSequenceTests
{
    const string Finished = "Configuration finished. Device is restarting.";

    /// <summary>
    /// The checks that follow use the whole log as it stands once the signal strength line has
    /// appeared, so they count on the other report lines being there by then.
    /// </summary>
    static string ReadStatus(TerminalForm form)
    {
        Connect(form);
        Ui.Click(form, "readStatusButton");
        Ui.WaitFor(() => Log(form).Contains("Signal strength:"), 30000, "the status report");
        return Log(form);
    }

    [Fact]
    public void ReadStatusReportsTheDeviceState()
    {
        using (new StandIn(65111))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65111"))
        {
            string log = ReadStatus(form);
            Assert.Contains("APN name:     \tinternet", log);
            // The reported IP port is the port the StandIn was started on.
            Assert.Contains("IP Port:    \t65111", log);
            Assert.Contains("port speed/mode: \t9600,8N1", log);
            Assert.Contains("RS485 mode: \tFW default", log);
            Assert.Contains("Input voltage: \t12.15 V", log);
            Assert.Contains("GSM module: \tBGS2", log);
            Assert.Contains("GSM network: \tregistered", log);
            Assert.Contains("GPRS status: \tconnected", log);
            Assert.Contains("IP Address: \t127.0.0.1", log);
            Assert.Contains("Signal strength: \t-77 dBm", log);
            Assert.Equal("4.12 R02A07", Ui.Find<Label>(form, "FWVersionL").Text);
            Assert.Equal("SIM_STATUS: \tREADY", Ui.Find<Label>(form, "SIMStatusL").Text);
            Assert.Equal("89361234567890123456", Ui.Find<Label>(form, "ICCIDL").Text);
            Assert.Equal("356938035643809", Ui.Find<Label>(form, "IMEIL").Text);
        }
    }

    [Fact]
    public void ReadStatusOfLockedPortGoesThroughTheAtWMenu()
    {
        // With "--locked-port" the report still holds the port and APN, which it obtains through
        // the menu.
        using (new StandIn(65112, "--locked-port"))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65112"))
        {
            string log = ReadStatus(form);
            Assert.Contains("IP Port:    \t65112", log);
            Assert.Contains("APN name:     \tinternet", log);
            Assert.Equal("356938035643809", Ui.Find<Label>(form, "IMEIL").Text);
        }
    }

    [Fact]
    public void WriteConfigurationOverSerialChangesTheDeviceAndThePortSpeed()
    {
        using (StandIn device = StandIn.WithLines(65113))
        using (Dialogs boxes = new Dialogs())
        using (TerminalForm form = Terminal(0, port: StandIn.DirectLine))
        {
            Connect(form);
            form.checkBoxGPRS.Checked = true;
            form.textBoxAPNName.Text = "test.apn";
            form.checkBoxAPNAuthReq.Checked = true;
            form.textBoxAPNUser.Text = "user1";
            form.textBoxAPNPass.Text = "secret";
            form.checkBoxChangePort.Checked = true;
            form.textBoxIPPortNumber.Text = "65432";
            form.checkBoxModBaud.Checked = true;
            // Baud index 2 is 2400 and framing index 0 is 8N1, and the assertions below show them
            // as 2400,8N1 and serialcode=4.
            form.listBoxBaud.SelectedIndex = 2;
            form.listBoxFraming.SelectedIndex = 0;
            // RS485 index 1 is written as rs485=2 and reported as 2-wire.
            form.listBoxRS485.SelectedIndex = 1;
            Ui.Click(form, "writeConfigButton");
            Ui.WaitFor(() => boxes.Texts.Contains(Finished), 60000, "the end of the configuration");
            // The form's own serial port switches to 2400 to match the device before it goes
            // offline.
            Assert.Equal(2400, form.SerialConn.BaudRate);
            Ui.WaitFor(() => form.GetConnectionState() == TerminalForm.ConnectionState.Offline, 10000, "closeConnTimer");
            // The speed box keeps 2400, so the ReadStatus below reconnects at the new speed.
            Assert.Equal("2400", form.SpeedComboBox.Text);
            foreach (string value in new[] { "apn=test.apn", "user=user1", "password=secret", "tcpport=65432", "serialcode=4", "rs485=2", "gprs=1" })
                Assert.Contains(value, device.State);
            // Reading the status again confirms the device itself answers with the written values,
            // not just that the state file holds them.
            string log = ReadStatus(form);
            Assert.Contains("port speed/mode: \t2400,8N1", log);
            Assert.Contains("APN name:     \ttest.apn", log);
            Assert.Contains("RS485 mode: \t2-wire", log);
        }
    }

    [Fact]
    public void WriteConfigurationSetsALockedPortThroughTheAtWMenu()
    {
        using (StandIn device = new StandIn(65114, "--locked-port"))
        using (Dialogs boxes = new Dialogs())
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65114"))
        {
            Connect(form);
            // Clearing GPRS is also written, as gprs=0.
            form.checkBoxGPRS.Checked = false;
            form.checkBoxChangePort.Checked = true;
            form.textBoxIPPortNumber.Text = "65433";
            // RS485 is written without a baud change too.
            form.listBoxRS485.SelectedIndex = 2;
            Ui.Click(form, "writeConfigButton");
            Ui.WaitFor(() => boxes.Texts.Contains(Finished), 60000, "the end of the configuration");
            // The log shows the menu entry by which the locked port was set to 65433.
            Assert.Contains("[5]LPort=65433", Log(form));
            Assert.Contains("tcpport=65433", device.State);
            Assert.Contains("gprs=0", device.State);
            // RS485 index 2 is written as rs485=4.
            Assert.Contains("rs485=4", device.State);
        }
    }
}
