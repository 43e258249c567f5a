/*
 * Opens the main form's sequence editor, whose grid rows each hold a command, the expected answer
 * and a timeout in milliseconds, and runs them against a StandIn over TCP. It reads the outcome
 * from the first item of the editor's status strip, and for the first test also from the main
 * form's log. One test lets Start connect a form that is still offline, runs to the end, and then
 * sends a single row again by raising a cell click. The other connects first and lets a row whose
 * answer never arrives end the run.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UniTerm;
using Xunit;
using static TerminalConnectionTests;

public class SequenceEditorTests
{
    /// <summary>
    /// The main window's one sequence editor, with the rows typed into its grid.
    /// </summary>
    static SequenceEditorForm Editor(TerminalForm form, params string[][] rows)
    {
        Ui.Menu(form, "sequenceEditorToolStripMenuItem");
        // Single fails if the menu opened a second editor or none at all.
        SequenceEditorForm editor = Application.OpenForms.OfType<SequenceEditorForm>().Single();
        DataGridView grid = Ui.Find<DataGridView>(editor, "SequenceDataGridView");
        foreach (string[] row in rows)
            grid.Rows.Add(row);
        return editor;
    }

    static string Status(SequenceEditorForm editor)
    {
        return Ui.Find<StatusStrip>(editor, "statusStrip1").Items[0].Text;
    }

    [Fact]
    public void StartWhileOfflineConnectsAndRunsTheRowsToTheEnd()
    {
        using (new StandIn(65131))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65131"))
        using (SequenceEditorForm editor = Editor(form,
            new[] { @"ATI\r", "OK", "3000" },
            new[] { @"AT+CGDCONT=1,IP,seq.apn\r", "OK", "3000" },
            new[] { @"AT+CGDCONT?\r", "OK", "3000" }))
        {
            // The form was never connected, so this click has to open the connection before the
            // first row is sent.
            Ui.Click(editor, "StartButton");
            Ui.WaitFor(() => Status(editor) == "Sequence finished successfully", 20000, "the end of the sequence");
            // The query in the third row returns the APN that the second row set, so the rows ran
            // in order on the same connection.
            Assert.Contains("+CGDCONT: 1,\"IP\",\"seq.apn\"", Log(form));

            // A click on a command cell after the run, with a row removed, sends that one row.
            DataGridView grid = Ui.Find<DataGridView>(editor, "SequenceDataGridView");
            grid.Rows.RemoveAt(2);
            // OnCellContentClick is protected, so reflection raises it the way a click would;
            // column 0, row 0 is the ATI command cell.
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) });
            // The version line now appears twice, once from the run and once from the clicked row.
            Ui.WaitFor(() => BatchConfigTests.Count(Log(form), "WM-E1 4.12") == 2, 10000, "the answer to the clicked row");
        }
    }

    /// <summary>
    /// The empty timeout, which a file saved from a blank cell holds, is the shortest wait.
    /// </summary>
    [Fact]
    public void RowWhoseResponseNeverComesEndsInTimeout()
    {
        using (new StandIn(65132))
        using (TerminalForm form = Terminal(2, address: "127.0.0.1", ipPort: "65132"))
        using (SequenceEditorForm editor = Editor(form,
            new[] { @"ATI\r", "OK", "3000" },
            new[] { @"AT+CSQ\r", "+CSQ: 31,99", "" }))
        {
            Connect(form);
            Ui.Click(editor, "StartButton");
            Ui.WaitFor(() => Status(editor).StartsWith("Timeout, sequence failed"), 20000, "the timeout");
            // The button label returns to Start once the failed run has stopped.
            Assert.Equal("Start", Ui.Find<Button>(editor, "StartButton").Text);
        }
    }
}
