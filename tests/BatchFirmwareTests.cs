using System.IO;
using UniTerm;
using Xunit;
using static BatchConfigTests;
using static TerminalConnectionTests;

public class BatchFirmwareTests
{
    [Fact]
    public void TcpBatchFirmwareUpdateDeliversTheFile()
    {
        byte[] image;
        string firmware = FirmwareUpdateTests.FirmwareFile(out image);
        string list = TempFile("devices.csv", ListHeader, "dev1;;127.0.0.1;65151;;;;;;;;;;");
        using (StandIn device = new StandIn(65151))
        using (Dialogs dialogs = new Dialogs(list, firmware))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchFirmwareUpdateToolStripMenuItem"))
        {
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 2, 10000, "the list");
            Ui.Click(batch, "BCFBrowseFWButton");
            Ui.WaitFor(() => batch.FWUPFileName == firmware, 10000, "the firmware file");
            RunBatch(batch, 120000);
            Assert.Equal("firmware update OK (IP)", Cell(batch, 0, "colResult"));
            FirmwareUpdateTests.AssertReceived(image, Path.Combine(device.Folder, "firmware.bin"));
        }
    }
}
