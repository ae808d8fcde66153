/*
 * Message box scaled for DPI and built from the custom controls. The private constructor lays out
 * the text label, an optional system icon and one button per result, sizing everything from the
 * measured text. Show sets the topmost and close-button options, runs the form modally and
 * disposes it afterwards. Each button is named after its result plus "Button", such as YesButton,
 * so callers can find it by name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DalneBex.Dialog.CustomControls;

namespace DalneBex.Dialog
{
    public class MessageBoxForm : Form
    {
        public enum CloseButtonVisibility
        {
            Show, Hide
        }

        private MessageBoxForm(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.Text = caption;
            this.BackColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;

            Label label = new Label();
            label.Name = "textLabel";
            label.Text = text;
            label.ForeColor = Styles.DefaultFontColor;
            // The wrap width scales with DPI and the height is unbounded, so long text makes the
            // label taller rather than wider.
            label.Size = TextRenderer.MeasureText(text, label.Font, new Size(DPIUtils.GetSizeFromDpiInt(360), 0), TextFormatFlags.WordBreak);
            label.Location = new Point(DPIUtils.GetSizeFromDpiInt(60), DPIUtils.GetSizeFromDpiInt(16));
            this.Controls.Add(label);

            Icon image = getIcon(icon);
            if (image != null)
            {
                PictureBox picture = new PictureBox();
                picture.Image = image.ToBitmap();
                picture.SetBounds(DPIUtils.GetSizeFromDpiInt(16), DPIUtils.GetSizeFromDpiInt(16), 32, 32);
                this.Controls.Add(picture);
            }

            DialogResult[] results = getResults(buttons);
            int buttonWidth = DPIUtils.GetSizeFromDpiInt(80);
            int buttonHeight = DPIUtils.GetSizeFromDpiInt(26);
            // Buttons sit 16 scaled pixels below the lower of the label's bottom and a scaled 48,
            // which clears the icon placed at y 16 with height 32.
            int top = Math.Max(label.Bottom, DPIUtils.GetSizeFromDpiInt(48)) + DPIUtils.GetSizeFromDpiInt(16);
            // Each button slot is the scaled width plus an unscaled 8. At 96 DPI, YesNo with a
            // short label gives max(label.Right, 176) + 16 = 192.
            int width = Math.Max(label.Right, (buttonWidth + 8) * results.Length) + DPIUtils.GetSizeFromDpiInt(16);
            for (int i = 0; i < results.Length; i++)
            {
                CustomButton button = new CustomButton();
                button.Name = results[i] + "Button";
                button.Text = results[i].ToString();
                button.DialogResult = results[i];
                // Buttons are right-aligned in order. With width 192 and YesNo, Yes lands at 192 -
                // 88*2 = 16 and No at 192 - 88 = 104.
                button.SetBounds(width - (buttonWidth + 8) * (results.Length - i), top, buttonWidth, buttonHeight);
                this.Controls.Add(button);
                if (i == 0)
                {
                    // The first result, such as OK or Yes, becomes the button the Enter key
                    // presses.
                    this.AcceptButton = button;
                }
            }
            this.ClientSize = new Size(width, top + buttonHeight + DPIUtils.GetSizeFromDpiInt(12));
        }

        /// <summary>
        /// Shows a modal message box and returns the result of the button clicked.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, bool topMost, CloseButtonVisibility closeButtonVisibility)
        {
            using (MessageBoxForm form = new MessageBoxForm(text, caption, buttons, icon))
            {
                form.TopMost = topMost;
                // Hide turns off the whole title-bar control box, so the close button disappears.
                form.ControlBox = closeButtonVisibility != CloseButtonVisibility.Hide;
                // Returns the DialogResult of the clicked button; closing the form through its
                // title bar gives Cancel.
                return form.ShowDialog(owner);
            }
        }

        private static Icon getIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Hand: return SystemIcons.Hand;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                case MessageBoxIcon.Exclamation: return SystemIcons.Exclamation;
                case MessageBoxIcon.Asterisk: return SystemIcons.Asterisk;
                default: return null;
            }
        }

        /// <summary>
        /// Same mapping as the error dialog: OK and any unlisted value give a single OK button.
        /// </summary>
        private static DialogResult[] getResults(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
                default: return new DialogResult[] { DialogResult.OK };
            }
        }
    }
}
