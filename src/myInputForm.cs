/*
 * Modal prompt seeded from the owner's newValue at construction; the OK handler copies the text
 * back, then the button's DialogResult closes the dialog.
 */
using System;
using System.Windows.Forms;

namespace UniTerm
{
    /// <summary>
    /// Small modal dialog titled with the caption. It edits the owner's newValue: OK writes the
    /// text back, Cancel leaves it.
    /// </summary>
    public class myInputForm : Form
    {
        private SequenceEditorForm owner;
        private TextBox textBoxValue;
        private Button okButton;
        private Button cancelButton;

        public myInputForm(string caption, Form owner)
        {
            // The cast throws InvalidCastException unless the owner is a SequenceEditorForm.
            this.owner = (SequenceEditorForm)owner;
            InitializeComponent();
            this.Text = caption;
            this.textBoxValue.Text = this.owner.newValue;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Pressing Enter also reaches here, because AcceptButton is okButton.
            owner.newValue = textBoxValue.Text;
        }

        private void InitializeComponent()
        {
            this.textBoxValue = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxValue
            // 
            this.textBoxValue.Location = new System.Drawing.Point(12, 12);
            this.textBoxValue.Name = "textBoxValue";
            this.textBoxValue.Size = new System.Drawing.Size(260, 20);
            this.textBoxValue.TabIndex = 0;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(116, 42);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(197, 42);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            // 
            // myInputForm
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(284, 77);
            this.Controls.Add(this.textBoxValue);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "myInputForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
