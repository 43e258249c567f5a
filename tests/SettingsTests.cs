/*
 * Checks that the static Settings values survive a Write and a Read through the ini file beside
 * the executable, after the values in memory have been changed in between. It also checks how a
 * frame string like "2400,7E1" sets the serial frame that every Settings.Port shares, and the
 * frame text and code derived from it.
 */
using System.IO;
using System.Windows.Forms;
using UniTerm;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsPersistThroughTheIniFile()
    {
        string ini = Settings.ReplaceLastOccurrence(Application.ExecutablePath, "exe", "ini");
        // Deleting the file first means Read can only see what this Write produced.
        File.Delete(ini);
        Settings.Port.PortName = "/dev/ttyUSB8";
        Settings.Port.BaudRate = 4800;
        Settings.ModemPort.CallNumber = "0612345678";
        Settings.TCPIP.IPAddress = "127.0.0.1";
        Settings.TCPIP.PortNumber = "65001";
        Settings.Write();
        // Every value is changed away from what was written, so each assertion after Read proves
        // that value was restored from the file.
        Settings.Port.PortName = "COM1";
        Settings.Port.BaudRate = 9600;
        Settings.ModemPort.CallNumber = "";
        Settings.TCPIP.IPAddress = "";
        Settings.TCPIP.PortNumber = "65000";
        Settings.Read();
        Assert.Equal("/dev/ttyUSB8", Settings.Port.PortName);
        Assert.Equal(4800, Settings.Port.BaudRate);
        Assert.Equal("0612345678", Settings.ModemPort.CallNumber);
        Assert.Equal("127.0.0.1", Settings.TCPIP.IPAddress);
        Assert.Equal("65001", Settings.TCPIP.PortNumber);

        // A value emptied by hand keeps the setting as it was.
        File.WriteAllText(ini, "[Port]\nPortName=/dev/ttyUSB9\nBaudRate=\n");
        Settings.Read();
        Assert.Equal("/dev/ttyUSB9", Settings.Port.PortName);
        Assert.Equal(4800, Settings.Port.BaudRate);
    }

    /// <summary>
    /// A frame written to the device becomes the shared serial frame, 8N1 after 7E1 too.
    /// </summary>
    [Fact]
    public void FrameTextSetsTheSharedFrameAndItsText()
    {
        Assert.Equal("2400,7E1", new Settings.Port("2400,7E1").getBaudFrameStr());
        // DataBits is static, so the second constructor below must change it from 7 to 8.
        Assert.Equal(7, Settings.Port.DataBits);
        Settings.Port port = new Settings.Port("4800,8N1");
        Assert.Equal("4800,8N1", port.getBaudFrameStr());
        // 4800 with 8N1 gives code 2, the same code the batch writes as serialcode=2.
        Assert.Equal(2, port.getWMECmd());
        Assert.Equal(8, Settings.Port.DataBits);
        Assert.Equal(System.IO.Ports.Parity.None, Settings.Port.Parity);
    }
}
