/*
 * Window that checks an activation code against a device number. Check parses the number as an
 * unsigned integer and asks SicologBase32.GetDataBytes for the data carried by the trimmed code.
 * It shows that data as space-separated hex bytes, or a not-valid message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DalneBex.Dialog.CustomControls;
using Zendatia.Sicolog;

namespace obbetia
{
    public class Form1 : Form
    {
        private Label deviceNumberLabel;
        private TextBox deviceNumberTextBox;
        private Label codeLabel;
        private TextBox codeTextBox;
        private CustomButton checkButton;
        private Label resultLabel;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.deviceNumberLabel = new Label();
            this.deviceNumberTextBox = new TextBox();
            this.codeLabel = new Label();
            this.codeTextBox = new TextBox();
            this.checkButton = new CustomButton();
            this.resultLabel = new Label();

            this.deviceNumberLabel.Text = "Device number:";
            this.deviceNumberLabel.SetBounds(16, 19, 110, 20);

            this.deviceNumberTextBox.Name = "deviceNumberTextBox";
            this.deviceNumberTextBox.SetBounds(130, 16, 120, 22);

            this.codeLabel.Text = "Activation code:";
            this.codeLabel.SetBounds(16, 51, 110, 20);

            this.codeTextBox.Name = "codeTextBox";
            this.codeTextBox.SetBounds(130, 48, 420, 22);

            this.checkButton.Name = "checkButton";
            this.checkButton.Text = "Check";
            this.checkButton.SetBounds(470, 82, 80, 26);
            this.checkButton.Click += new EventHandler(this.checkButton_Click);

            this.resultLabel.Name = "resultLabel";
            this.resultLabel.SetBounds(16, 120, 534, 40);

            this.Text = "obbetia";
            this.BackColor = Color.White;
            this.ClientSize = new Size(566, 170);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.AcceptButton = this.checkButton;
            this.Controls.AddRange(new Control[] { this.deviceNumberLabel, this.deviceNumberTextBox, this.codeLabel, this.codeTextBox, this.checkButton, this.resultLabel });
        }

        private void checkButton_Click(object sender, EventArgs e)
        {
            uint deviceNumber;
            byte[] data = null;
            // Text that is not a uint, such as a word or a negative number, leaves data null, so
            // it gets the same message as a code that fails.
            if (uint.TryParse(this.deviceNumberTextBox.Text.Trim(), out deviceNumber))
            {
                data = SicologBase32.GetDataBytes(deviceNumber, this.codeTextBox.Text.Trim());
            }
            if (data == null)
            {
                this.resultLabel.Text = "The code is not valid for this device.";
            }
            else
            {
                this.resultLabel.Text = "Data: " + BitConverter.ToString(data).Replace("-", " ");
            }
        }
    }
}
