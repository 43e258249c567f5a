using System.IO;
using UniTerm;
using Xunit;
using static BatchConfigTests;
using static TerminalConnectionTests;

public class BatchFirmwareTests
{
    /// <summary>
    /// Runs a one-device TCP batch firmware update of the given file to its end; the file can
    /// be removed after it was chosen. Returns the batch log.
    /// </summary>
    static string UpdateBatch(StandIn device, string firmware, bool removeFile, out object result)
    {
        string list = TempFile("devices.csv", ListHeader, "dev1;;127.0.0.1;" + device.Port + ";;;;;;;;;;");
        using (Dialogs dialogs = new Dialogs(list, firmware))
        using (TerminalForm form = Terminal(2))
        using (BatchConfigForm batch = Batch(form, "batchFirmwareUpdateToolStripMenuItem"))
        {
            Ui.Click(batch, "loadButton");
            Ui.WaitFor(() => Grid(batch).RowCount == 2, 10000, "the list");
            Ui.Click(batch, "BCFBrowseFWButton");
            Ui.WaitFor(() => batch.FWUPFileName == firmware, 10000, "the firmware file");
            if (removeFile)
                File.Delete(firmware);
            RunBatch(batch, 120000);
            result = Cell(batch, 0, "colResult");
            return BatchLog(batch);
        }
    }

    [Fact]
    public void TcpBatchFirmwareUpdateDeliversTheFile()
    {
        byte[] image;
        string firmware = FirmwareUpdateTests.FirmwareFile(out image);
        object result;
        using (StandIn device = new StandIn(65151))
        {
            UpdateBatch(device, firmware, false, out result);
            Assert.Equal("firmware update OK (IP)", result);
            FirmwareUpdateTests.AssertReceived(image, Path.Combine(device.Folder, "firmware.bin"));
        }
    }

    /// <summary>
    /// Block 3 answered with a stray byte each time, or a firmware file gone before Start: the
    /// update fails (status 6) without restarting the device, and the batch goes on to its end.
    /// </summary>
    [Theory]
    [InlineData(65152, "--fail-block")]
    [InlineData(65153, null)]
    public void FailedTcpBatchFirmwareUpdateEndsTheBatch(int port, string option)
    {
        byte[] image;
        string firmware = FirmwareUpdateTests.FirmwareFile(out image);
        object result;
        using (StandIn device = option == null ? new StandIn(port) : new StandIn(port, option, "3"))
        {
            string log = UpdateBatch(device, firmware, option == null, out result);
            Assert.Contains("FW update finished: 6", log);
            Assert.Contains("TCP firmware update failed", log);
            Assert.Equal("", result);
            Assert.False(File.Exists(Path.Combine(device.Folder, "firmware.bin")));
        }
    }
}
