/*
 * xUnit tests for the dialog code. They check Form1 with a code built from known bytes, and paint
 * the custom button and checkbox into bitmaps to compare with Styles colours. They also cover a
 * repaint limited to part of the button, an image button at doubled DPI, and MessageBoxForm's
 * result, hidden close button and label height.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DalneBex;
using DalneBex.Dialog;
using DalneBex.Dialog.CustomControls;
using obbetia;
using Xunit;
using Zendatia.Sicolog;

namespace Tests
{
    public class FormTests
    {
        [Fact]
        public void Form1ChecksAnActivationCodeForTheDevice()
        {
            // Each byte is i*13+1, giving 20 known values (1, 14, 27, and so on). The code is
            // built from them with the SicologBase32 helpers and a checksum for device 4711.
            byte[] data = new byte[20];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i * 13 + 1);
            string code = SicologBase32.InsertDashes(SicologBase32.ConvertToBase32(data) + SicologBase32.GetChecksum(4711, data, 8));

            using (Form1 form = new Form1())
            {
                form.Show();
                Func<string, string, string> check = (device, text) =>
                {
                    Dialogs.Find<TextBox>(form, "deviceNumberTextBox").Text = device;
                    Dialogs.Find<TextBox>(form, "codeTextBox").Text = text;
                    Dialogs.Find<CustomButton>(form, "checkButton").PerformClick();
                    return Dialogs.Find<Label>(form, "resultLabel").Text;
                };

                // Only device 4711 yields the data; device 4712, an empty code and a non-numeric
                // device all give the not-valid text.
                Assert.Equal("Data: " + BitConverter.ToString(data).Replace("-", " "), check("4711", code));
                Assert.Equal("The code is not valid for this device.", check("4712", code));
                Assert.Equal("The code is not valid for this device.", check("4711", ""));
                Assert.Equal("The code is not valid for this device.", check("device", code));
            }
        }

        /// <summary>
        /// Renders the control at its own size into a new bitmap, which the caller disposes.
        /// </summary>
        static Bitmap Paint(Control control)
        {
            Bitmap bitmap = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
            return bitmap;
        }

        /// <summary>
        /// ARGB integers are compared because Color equality also compares how the colour was
        /// named, so Color.White would not equal an ARGB-built white.
        /// </summary>
        static bool HasPixel(Bitmap bitmap, Color color)
        {
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                        return true;
            return false;
        }

        [Fact]
        public void ControlsPaintInTheirStyleColours()
        {
            using (Form form = new Form())
            {
                CustomButton button = new CustomButton();
                button.Style = ButtonStyles.Red;
                button.SetBounds(0, 0, 80, 26);
                CustomCheckBox checkBox = new CustomCheckBox();
                checkBox.Text = "I accept";
                // A large bold font makes the disabled text cover enough pixels to be found, and
                // the default text colour must not appear anywhere.
                checkBox.Font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold);
                checkBox.Enabled = false;
                checkBox.SetBounds(0, 40, 200, 40);
                form.Controls.AddRange(new Control[] { button, checkBox });
                form.Show();

                using (Bitmap bitmap = Paint(button))
                    Assert.Equal(Styles.ButtonBackgroundColorRed.ToArgb(), bitmap.GetPixel(4, 4).ToArgb());
                using (Bitmap bitmap = Paint(checkBox))
                {
                    Assert.True(HasPixel(bitmap, Styles.DisabledCheckBoxFontColor));
                    Assert.False(HasPixel(bitmap, Styles.DefaultFontColor));
                }

                // The focused button is rendered twice. The second render calls the protected
                // OnPaint through reflection with only x 40 to 80 marked, and every pixel is then
                // compared with the full render, so OnPaint must draw the whole button whatever
                // the clip rectangle says.
                button.Focus();
                Assert.True(button.Focused);
                using (Bitmap bitmap = Paint(button))
                using (Bitmap clipped = new Bitmap(button.Width, button.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(clipped))
                        typeof(CustomButton).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(button, new object[] { new PaintEventArgs(graphics, new Rectangle(40, 0, 40, 26)) });
                    for (int x = 0; x < bitmap.Width; x++)
                        for (int y = 0; y < bitmap.Height; y++)
                            Assert.Equal(bitmap.GetPixel(x, y), clipped.GetPixel(x, y));
                }

                // The private static dpi field of DPIUtils is set to 192 through reflection and
                // restored in finally, so later tests see the real screen value again.
                FieldInfo dpi = typeof(DPIUtils).GetField("dpi", BindingFlags.Static | BindingFlags.NonPublic);
                object screenDpi = dpi.GetValue(null);
                dpi.SetValue(null, 192f);
                try
                {
                    Bitmap image = new Bitmap(10, 10);
                    using (Graphics graphics = Graphics.FromImage(image))
                        graphics.Clear(Color.Black);
                    button.Image = image;
                    button.Enabled = false;
                    using (Bitmap bitmap = Paint(button))
                        Assert.NotEqual(form.BackColor.ToArgb(), bitmap.GetPixel(48, 21).ToArgb());
                }
                finally
                {
                    dpi.SetValue(null, screenDpi);
                }
            }
        }

        [Fact]
        public void MessageBoxFormReturnsTheButtonClicked()
        {
            const string text = "Microsoft Word is not steeds actief op uw machine.\n\nGelieve  Microsoft Word af te sluiten zodat de update kan uitgevoerd worden.";
            bool controlBox = true;
            int labelHeight = 0, textHeight = 0;
            Dialogs.Answer<MessageBoxForm>(f =>
            {
                controlBox = f.ControlBox;
                Label label = Dialogs.Find<Label>(f, "textLabel");
                labelHeight = label.Height;
                // The text is measured with the same font, scaled width and flags as the
                // constructor uses, so the label's height must be at least this value.
                textHeight = TextRenderer.MeasureText(text, label.Font, new Size(DPIUtils.GetSizeFromDpiInt(360), 0), TextFormatFlags.WordBreak).Height;
                Dialogs.Find<CustomButton>(f, "NoButton").PerformClick();
            });

            // Warning shares its value with Exclamation, so an icon is shown; Hide must make
            // ControlBox false, and clicking NoButton must return No.
            DialogResult result = MessageBoxForm.Show(null, text, "sydatia Add-in", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, true, MessageBoxForm.CloseButtonVisibility.Hide);

            Assert.Equal(DialogResult.No, result);
            Assert.False(controlBox);
            Assert.True(labelHeight >= textHeight, labelHeight + " < " + textHeight);
        }
    }
}
