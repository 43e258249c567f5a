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
    /// Connects the main window, uploads the file in the firmware update window and waits for
    /// the given end line in the main window's log.
    /// </summary>
    static void Upload(TerminalForm form, string path, string end)
    {
        Connect(form);
        Ui.Menu(form, "firmwareUpdateToolStripMenuItem");
        Form bootloader = Application.OpenForms.OfType<BootloaderForm>().Single();
        Ui.Find<TextBox>(bootloader, "textBox1").Text = path;
        Ui.Click(bootloader, "button2");
        Ui.WaitFor(() => Log(form).Contains(end), 60000, "the end of the upload");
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

    [Fact]
    public void UploadOverDirectLineDeliversTheFile()
    {
        byte[] image;
        string path = FirmwareFile(out image);
        using (StandIn device = StandIn.WithLines(65122))
        using (TerminalForm form = Terminal(0, port: StandIn.DirectLine))
        {
            Upload(form, path, "Update Finished");
            AssertReceived(image, Path.Combine(device.Folder, "firmware.bin"));
        }
    }
}
