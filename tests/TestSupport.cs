using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs the device stand-in (stubs/DeviceStandIn) as its own process in a fresh folder.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string DirectLine = "/dev/ttyUSB28";
    public const string ModemLine = "/dev/ttyUSB29";
    public const string Number = "0612345678";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
    public readonly int Port;
    private readonly Process process;

    public StandIn(int port, params string[] extra)
    {
        Port = port;
        Directory.CreateDirectory(Folder);
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe");
        string args = "\"" + exe + "\" --port " + port + " --state state.txt --firmware-out firmware.bin " + string.Join(" ", extra);
        process = Process.Start(new ProcessStartInfo("mono", args) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true });
        while (process.StandardOutput.ReadLine() != "ready") { }
    }

    /// <summary>
    /// A stand-in with both serial lines: the direct line and the modem answering Number.
    /// </summary>
    public static StandIn WithLines(int port, params string[] extra)
    {
        return new StandIn(port, new[] { "--direct", DirectLine, "--modem", ModemLine, "--number", Number }.Concat(extra).ToArray());
    }

    /// <summary>
    /// The saved state (written by AT&amp;W) as key=value text.
    /// </summary>
    public string State
    {
        get { string f = Path.Combine(Folder, "state.txt"); return File.Exists(f) ? File.ReadAllText(f) : ""; }
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (Exception) { }
        process.WaitForExit(5000);
    }
}

public static class Ui
{
    /// <summary>
    /// Pumps this thread's messages until the condition holds; fails after the timeout.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 20000, string what = "condition")
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Pump(int ms)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Find<T>(Control root, string name) where T : Control
    {
        return (T)root.Controls.Find(name, true).Single();
    }

    public static void Click(Control root, string buttonName)
    {
        Find<Button>(root, buttonName).PerformClick();
    }

    /// <summary>
    /// Clicks the named item of one of the form's menus.
    /// </summary>
    public static void Menu(Form form, string itemName)
    {
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Select(menu => menu.DropDownItems[itemName]).Single(item => item != null).PerformClick();
    }
}

/// <summary>
/// Answers the modal dialogs shown while it is in use, as a user would: a message box is closed
/// (OK) and its text recorded; a file dialog gets the next of the given paths typed into its file
/// name box, then Open or Save.
/// </summary>
public sealed class Dialogs : IDisposable
{
    public readonly List<string> Texts = new List<string>();
    private readonly Queue<string> paths;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

    public Dialogs(params string[] filePaths)
    {
        paths = new Queue<string>(filePaths);
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                if (box.GetType().Name == "MessageBoxForm")
                {
                    Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
                else if (box.GetType().Name == "DialogForm" && paths.Count > 0)
                {
                    box.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = paths.Dequeue();
                    box.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                }
            }
        };
        timer.Start();
    }

    public void Dispose()
    {
        timer.Dispose();
    }
}
