/*
 * Drives the batch window of the main form against local device processes: helpers make uniquely
 * named temp files, open the window, find its grid and log, and start a batch. Each test loads a
 * semicolon list through a file dialog that Dialogs answers with its queued paths in the order the
 * dialogs open. It then edits the grid, runs the batch until its log says "Finished ", and checks
 * the colResult cells and the saved state of each StandIn. Load must come before Start, since
 * Start works on the grid rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UniTerm;
using Xunit;
using static TerminalConnectionTests;

public class BatchConfigTests
{
    /// <summary>
    /// The header has 13 semicolons, and every list row in these tests has 13 too, so each row
    /// fills exactly the named columns, the last one empty.
    /// </summary>
    internal const string ListHeader = "DeviceName;Phone;IP;IP port;GPRS On;APN;user;password;new IP port;baud;format;RS485;Result;";

    internal static string TempFile(string name, params string[] lines)
    {
        // A GUID prefix keeps repeated or parallel tests from sharing a file, and keeping the name
        // as a suffix keeps its extension.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
        // With no lines no file is created, and only a free path comes back, as for "saved.csv",
        // which the window's Save writes later.
        if (lines.Length > 0)
            File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// A batch window opened from the main window's menu item. Its batch runs on a thread of its
    /// own, so a control of the window touched from there fails, as it does on Windows under a
    /// debugger.
    /// </summary>
    internal static BatchConfigForm Batch(TerminalForm form, string menuItem)
    {
        // With this check on, any access to a control from the batch thread throws, so a test
        // fails instead of passing by luck.
        Control.CheckForIllegalCrossThreadCalls = true;
        Ui.Menu(form, menuItem);
        // Single throws if no batch window opened, or if one left over from another test is still
        // open.
        return Application.OpenForms.OfType<BatchConfigForm>().Single();
    }

    internal static DataGridView Grid(BatchConfigForm batch)
    {
        return Ui.Find<DataGridView>(batch, "dataGridView1");
    }

    internal static string BatchLog(BatchConfigForm batch)
    {
        return Ui.Find<RichTextBox>(batch, "richTextBox1").Text;
    }

    internal static void RunBatch(BatchConfigForm batch, int timeoutMs)
    {
        Ui.Click(batch, "startBatchConfigButton");
        // The wait only ends on "Finished ", so a batch that stops writing to its log fails by
        // timeout rather than hanging.
        Ui.WaitFor(() => BatchLog(batch).Contains("Finished "), timeoutMs, "the end of the batch");
    }

    internal static object Cell(BatchConfigForm batch, int row, string column)
    {
        // Rows count from the first device, so with three listed devices rows 0 to 2 are those
        // devices and RowCount is 4.
        return Grid(batch).Rows[row].Cells[column].Value;
    }

    [Fact]
    public void TcpBatchWithConfigurationFileConfiguresEachSelectedDevice()
    {
        // No device listens on 65143, so dev3 can only pass because it is deselected below.
        string list = TempFile("devices.csv", ListHeader,
            "dev1;;127.0.0.1;65141;;;;;;;;;;", "dev2;;127.0.0.1;65142;;;;;;;;;;", "dev3;;127.0.0.1;65143;;;;;;;;;;");
        // The dialog paths are used in order: the list for Load, the config for browse, and saved
        // twice, for Save and then for the second Load.
        string config = TempFile("batch.cfg", "AT+G1", "AT+CGDCONT=1,IP,batch.apn", "AT#USERID=bu", "AT#PASSW=bp",
            "AT#TCPPORT=65440", "AT+2", "AT#RS485=4");
        string saved = TempFile("saved.csv");
        using (StandIn dev1 = new StandIn(65141))
        using (StandIn dev2 = new StandIn(65142))
        using (Dialogs dialogs = new Dialogs(list, config, saved, saved))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchConfigurationToolStripMenuItem"))
        {
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 4, 10000, "the list");
            // Row 2 is dev3, and clearing its box keeps the batch from trying its unused port.
            Grid(batch).Rows[2].Cells["colSelect"].Value = false;
            Ui.Click(batch, "BCFBrowseFWButton");
            Ui.WaitFor(() => BatchLog(batch).Contains("loaded configuration processed"), 10000, "the configuration file");
            Ui.Click(batch, "startBatchConfigButton");
            // The first result appearing proves the batch is underway, so Start is checked while
            // the batch is still running.
            Ui.WaitFor(() => (string)Cell(batch, 0, "colResult") != "", 60000, "the first device");
            Assert.False(Ui.Find<Button>(batch, "startBatchConfigButton").Enabled);
            Ui.WaitFor(() => BatchLog(batch).Contains("Finished "), 60000, "the end of the batch");

            Assert.Equal("configuration OK (IP)", Cell(batch, 0, "colResult"));
            Assert.Equal("configuration OK (IP)", Cell(batch, 1, "colResult"));
            Assert.Equal("", Cell(batch, 2, "colResult"));
            // Each config line shows up as a key in both devices' state, for example
            // AT#TCPPORT=65440 as tcpport=65440 and AT+2 as serialcode=2.
            foreach (StandIn device in new[] { dev1, dev2 })
                foreach (string value in new[] { "gprs=1", "apn=batch.apn", "user=bu", "password=bp", "tcpport=65440", "serialcode=2", "rs485=4" })
                    Assert.Contains(value, device.State);
            // The count is 3 of 3 although only two rows were selected, and it is read from the
            // log file the window names, not from its text box.
            Assert.Contains("Finished 3 of 3", File.ReadAllText(Ui.Find<TextBox>(batch, "tbLogFileName").Text));

            Ui.Click(batch, "SaveButton");
            Ui.WaitFor(() => dialogs.Texts.Contains("list saved."), 10000, "the saved list");
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 4, 10000, "the saved list reloaded");
            // After the save and reload, the two configured rows come back deselected and the
            // skipped dev3 stays selected, so a rerun would only take dev3.
            Assert.Equal(new object[] { false, false, true }, Enumerable.Range(0, 3).Select(r => Cell(batch, r, "colSelect")).ToArray());
            Assert.Equal("configuration OK (IP)", Cell(batch, 0, "colResult"));
        }
    }

    [Fact]
    public void TcpFallingBackToCsdReachesDeviceWithClosedTcpPort()
    {
        // GPRS On is False in the file and nothing listens on 65149, while the StandIn listens on
        // 65144, so the TCP try fails.
        string list = TempFile("devices.csv", ListHeader, "csd1;" + StandIn.Number + ";127.0.0.1;65149;False;csd.apn;;;;2400;8,N,1;2-Wire;;");
        using (StandIn device = StandIn.WithLines(65144))
        using (Dialogs dialogs = new Dialogs(list))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchConfigurationToolStripMenuItem"))
        {
            // The modem line and update mode index 2 let the batch dial Number over ModemLine
            // after the TCP failure, which gives the "(CSD)" result.
            Ui.Find<ComboBox>(batch, "ModemPortComboBox").SelectedItem = StandIn.ModemLine;
            Ui.Find<ComboBox>(batch, "UpdateModeCB").SelectedIndex = 2;
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 2, 10000, "the list");
            // Setting the cell after loading overrides the file's False, which the state then
            // shows as gprs=1.
            Grid(batch).Rows[0].Cells["GPRSON"].Value = true;
            RunBatch(batch, 120000);
            Assert.Equal("configuration OK (CSD)", Cell(batch, 0, "colResult"));
            // 2400 with 8,N,1 is written as serialcode=4 and "2-Wire" as rs485=2.
            foreach (string value in new[] { "gprs=1", "apn=csd.apn", "serialcode=4", "rs485=2" })
                Assert.Contains(value, device.State);
        }
    }

    /// <summary>
    /// The third row sets an RS485 mode alone: it gets that mode and not the serial code of the
    /// row before.
    /// </summary>
    [Fact]
    public void TypedRowAndRs485DisableAreConfiguredPerDevice()
    {
        string list = TempFile("devices.csv", ListHeader, "dev1;;127.0.0.1;65161;;;;;;9600;8,N,1;Disable;;");
        using (StandIn dev1 = new StandIn(65161))
        using (StandIn dev2 = new StandIn(65162))
        using (StandIn dev3 = new StandIn(65164))
        using (Dialogs dialogs = new Dialogs(list))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchConfigurationToolStripMenuItem"))
        {
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 2, 10000, "the list");
            foreach (string[] cells in new[] { new[] { "dev2", "65162", "NewBaudrate", "4800", "NewFormat", "8,N,1" },
                new[] { "dev3", "65164", "NewRS485Mode", "4-Wire" } })
            {
                // Rows.Add returns the index of the new row, which goes in after the loaded dev1,
                // so dev2 is row 1 and dev3 is row 2.
                DataGridViewRow typed = Grid(batch).Rows[Grid(batch).Rows.Add()];
                typed.Cells["colSelect"].Value = true;
                typed.Cells["colDeviceName"].Value = cells[0];
                typed.Cells["colIpAddress"].Value = "127.0.0.1";
                typed.Cells["colIpPort"].Value = cells[1];
                // The cells after name and port come as column and value pairs, so dev2 fills two
                // columns and dev3 fills one.
                for (int i = 2; i < cells.Length; i += 2)
                    typed.Cells[cells[i]].Value = cells[i + 1];
            }
            RunBatch(batch, 180000);
            for (int row = 0; row < 3; row++)
                Assert.Equal("configuration OK (IP)", Cell(batch, row, "colResult"));
            // The list's "Disable" is written as rs485=0.
            Assert.Contains("rs485=0", dev1.State);
            foreach (string value in new[] { "serialcode=2", "rs485=65535", "tcpport=65162" })
                Assert.Contains(value, dev2.State);
            // serialcode=0 shows that dev2's 4800,8N1 code, which is 2, did not carry over to the
            // next row.
            foreach (string value in new[] { "serialcode=0", "rs485=4" })
                Assert.Contains(value, dev3.State);
        }
    }

    internal static int Count(string text, string line)
    {
        // Split gives one more part than there are non-overlapping matches, so "a X b X" split on
        // "X" gives 3 parts and a count of 2, and text without a match gives 0.
        return text.Split(new[] { line }, StringSplitOptions.None).Length - 1;
    }

    /// <summary>
    /// After a first batch, Stop pressed while the second waits before its read ends that read
    /// and the configuration after it by their own timeouts.
    /// </summary>
    [Fact]
    public void StopDuringTheFirstDeviceOfASecondBatchEndsIt()
    {
        string list = TempFile("devices.csv", ListHeader, "dev1;;127.0.0.1;65163;;;;;;;;;;");
        // Both batches reach this one device on 65163.
        using (new StandIn(65163))
        using (Dialogs dialogs = new Dialogs(list))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchConfigurationToolStripMenuItem"))
        {
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 2, 10000, "the list");
            // The first batch runs to its end so that its log lines are already present and the
            // later counts must reach 2.
            RunBatch(batch, 60000);
            // The ended batch thread enables Start once more a second later.
            Ui.Pump(1500);
            // The first batch leaves its configured row deselected, so it is selected again for
            // the second batch.
            Grid(batch).Rows[0].Cells["colSelect"].Value = true;
            Ui.Click(batch, "startBatchConfigButton");
            // The log keeps the first batch's lines, so the second "Connected to device" marks the
            // second batch reaching the device.
            Ui.WaitFor(() => Count(BatchLog(batch), "Connected to device") == 2, 20000, "the second connection");
            Ui.Click(batch, "stopBatchButton");
            // The second "op finished : 2" line marks the stopped device's operation ending by its
            // timeouts.
            Ui.WaitFor(() => Count(BatchLog(batch), "op finished : 2") == 2, 60000, "the end of the stopped device");
            Ui.WaitFor(() => Ui.Find<Button>(batch, "startBatchConfigButton").Enabled, 5000, "Start enabled again");
        }
    }
}
