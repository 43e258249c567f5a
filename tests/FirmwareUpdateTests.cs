using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UniTerm;
using Xunit;
using static TerminalConnectionTests;

public class FirmwareUpdateTests
{
    /// <summary>
    /// A firmware image whose length is not a multiple of the 128-byte block.
    /// </summary>
    internal static string FirmwareFile(out byte[] image)
    {
        image = new byte[3000];
        new Random(7).NextBytes(image);
        image[image.Length - 1] = 0x55;
        string path = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(path, image);
        return path;
    }

    /// <summary>
    /// The received file is the image followed by the 0x1A padding of the last block.
    /// </summary>
    internal static void AssertReceived(byte[] image, string receivedFile)
    {
        byte[] received = File.ReadAllBytes(receivedFile);
        Assert.Equal((image.Length + 127) / 128 * 128, received.Length);
        Assert.Equal(image, received.Take(image.Length).ToArray());
        Assert.All(received.Skip(image.Length), b => Assert.Equal(0x1A, b));
    }

    /// <summary>
    /// Connects the main window and starts the upload of the file in the firmware update window.
    /// </summary>
    static Form StartUpload(TerminalForm form, string path)
    {
        Connect(form);
        Ui.Menu(form, "firmwareUpdateToolStripMenuItem");
        Form bootloader = Application.OpenForms.OfType<BootloaderForm>().Single();
        Ui.Find<TextBox>(bootloader, "textBox1").Text = path;
        Ui.Click(bootloader, "button2");
        return bootloader;
    }

    /// <summary>
    /// Uploads the file and waits for the given end line in the main window's log, then for the
    /// window's Upload button.
    /// </summary>
    static void Upload(TerminalForm form, string path, string end, int timeoutMs = 60000)
    {
        Form bootloader = StartUpload(form, path);
        Ui.WaitFor(() => Log(form).Contains(end), timeoutMs, "the end of the upload");
        Ui.WaitFor(() => Ui.Find<Button>(bootloader, "button2").Text == "Upload", 10000, "the end of the task");
        bootloader.Close();
    }

    [Fact]
    public void UploadOverTcpDeliversTheFileAndRestartsTheDevice()
    {
        byte[] image;
        string path = FirmwareFile(out image);
        using (StandIn device = new StandIn(65121))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65121"))
        {
            Upload(form, path, "Firmware update successful");
            Ui.WaitFor(() => form.GetConnectionState() == TerminalForm.ConnectionState.Offline, 10000, "Offline");
            AssertReceived(image, Path.Combine(device.Folder, "firmware.bin"));
        }
    }

    /// <summary>
    /// Block 3 is answered with a stray byte each time, or not at all: the upload gives up after
    /// the retries, sends no end of file and restarts nothing.
    /// </summary>
    [Theory]
    [InlineData("--fail-block", 65123)]
    [InlineData("--mute-block", 65124)]
    public void UploadWhoseBlockIsNeverAcknowledgedEndsWithoutRestart(string option, int port)
    {
        byte[] image;
        string path = FirmwareFile(out image);
        using (StandIn device = new StandIn(port, option, "3"))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: port.ToString()))
        {
            Upload(form, path, "TooManyRetries in XM", 240000);
            Assert.DoesNotContain("Firmware update successful", Log(form));
            Assert.False(File.Exists(Path.Combine(device.Folder, "firmware.bin")));
        }
    }

    /// <summary>
    /// Closing the window during the transfer asks first; Cancel (what closing the box gives)
    /// lets the transfer go on.
    /// </summary>
    [Fact]
    public void UploadOverDirectLineDeliversTheFile()
    {
        byte[] image;
        string path = FirmwareFile(out image);
        using (StandIn device = StandIn.WithLines(65122))
        using (Dialogs boxes = new Dialogs())
        using (TerminalForm form = Terminal(0, port: StandIn.DirectLine))
        {
            Form bootloader = StartUpload(form, path);
            Ui.WaitFor(() => Log(form).Contains("Sending file"), 20000, "the transfer");
            bootloader.Close();
            Assert.Contains("Do you really want to abort running process?", boxes.Texts);
            Ui.WaitFor(() => Log(form).Contains("Update Finished"), 60000, "the end of the upload");
            AssertReceived(image, Path.Combine(device.Folder, "firmware.bin"));
            bootloader.Close();
        }
    }
}
