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
        File.Delete(ini);
        Settings.Port.PortName = "/dev/ttyUSB8";
        Settings.Port.BaudRate = 4800;
        Settings.ModemPort.CallNumber = "0612345678";
        Settings.TCPIP.IPAddress = "127.0.0.1";
        Settings.TCPIP.PortNumber = "65001";
        Settings.Write();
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
    }
}
