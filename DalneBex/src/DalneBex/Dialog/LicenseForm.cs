/*
 * Licence dialog that shows terms read from an embedded resource in a read-only box. Agree stays
 * disabled until the accept box is ticked. Agree closes the dialog with DialogResult.Yes and
 * Cancel closes it with DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DalneBex.Dialog.CustomControls;

namespace DalneBex.Dialog
{
    public class LicenseForm : Form
    {
        private TextBox termsTextBox;
        private CustomCheckBox acceptCheckBox;
        private CustomStrokeLine strokeLine;
        private CustomButton agreeButton;
        private CustomButton cancelButton;

        public LicenseForm()
        {
            InitializeComponent();
            using (Stream stream = typeof(LicenseForm).Assembly.GetManifestResourceStream("DalneBex.Dialog.License.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Folding CRLF to LF first keeps existing CRLF pairs from being doubled when every
                // LF is expanded to Environment.NewLine.
                this.termsTextBox.Text = reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }
        }

        private void InitializeComponent()
        {
            this.termsTextBox = new TextBox();
            this.acceptCheckBox = new CustomCheckBox();
            this.strokeLine = new CustomStrokeLine();
            this.agreeButton = new CustomButton();
            this.cancelButton = new CustomButton();

            this.termsTextBox.Name = "termsTextBox";
            this.termsTextBox.Multiline = true;
            this.termsTextBox.ReadOnly = true;
            this.termsTextBox.TabStop = false;
            this.termsTextBox.ScrollBars = ScrollBars.Vertical;
            this.termsTextBox.BackColor = Color.White;
            this.termsTextBox.SetBounds(16, 16, 448, 200);

            this.acceptCheckBox.Name = "acceptCheckBox";
            this.acceptCheckBox.Text = "I accept the terms of the licence agreement";
            this.acceptCheckBox.SetBounds(16, 226, 448, 24);
            this.acceptCheckBox.CheckedChanged += new EventHandler(this.acceptCheckBox_CheckedChanged);

            this.strokeLine.Name = "strokeLine";
            this.strokeLine.SetBounds(16, 260, 448, 2);

            this.agreeButton.Name = "agreeButton";
            this.agreeButton.Text = "Agree";
            this.agreeButton.Enabled = false;
            this.agreeButton.DialogResult = DialogResult.Yes;
            this.agreeButton.SetBounds(296, 274, 80, 26);

            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.SetBounds(384, 274, 80, 26);

            this.Text = "Licence Agreement";
            this.BackColor = Color.White;
            this.ClientSize = new Size(480, 314);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.AcceptButton = this.agreeButton;
            this.CancelButton = this.cancelButton;
            this.Controls.AddRange(new Control[] { this.termsTextBox, this.acceptCheckBox, this.strokeLine, this.agreeButton, this.cancelButton });
        }

        private void acceptCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.agreeButton.Enabled = this.acceptCheckBox.Checked;
        }
    }
}
