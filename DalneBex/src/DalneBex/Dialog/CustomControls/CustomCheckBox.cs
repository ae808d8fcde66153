/*
 * Replaces the stock CheckBox painting with a custom one. It fills the clipped area with the
 * parent's background colour, then draws the system check glyph at the left edge, centred
 * vertically, in one of four states chosen from Checked and Enabled. Any text is drawn to the
 * right of the glyph in a colour that depends on Enabled. A focus rectangle is added while the
 * control has focus.
 */
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;

namespace DalneBex.Dialog.CustomControls
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class CustomCheckBox : CheckBox
    {
        public CustomCheckBox()
        {
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            // Painting with the parent's colour lets the control blend into its container; a null
            // Parent would throw here.
            SolidBrush backBrush = new SolidBrush(Parent.BackColor);
            pevent.Graphics.FillRectangle(backBrush, pevent.ClipRectangle);
            backBrush.Dispose();
            backBrush = null;
            System.Windows.Forms.VisualStyles.CheckBoxState checkState = CheckBoxState.UncheckedNormal;
            if (Checked)
            {
                if (this.Enabled)
                {
                    checkState = CheckBoxState.CheckedNormal;
                }
                else
                {
                    checkState = CheckBoxState.CheckedDisabled;
                } // if...else
            }
            else
            {
                if (this.Enabled)
                {
                    checkState = CheckBoxState.UncheckedNormal;
                }
                else
                {
                    checkState = CheckBoxState.UncheckedDisabled;
                } // if...else
            } // if...else
            Size squareSize = CheckBoxRenderer.GetGlyphSize(pevent.Graphics, checkState);
            // Integer division centres the glyph, e.g. Height 20 and glyph height 13 give y = 3.
            CheckBoxRenderer.DrawCheckBox(pevent.Graphics, new Point(0, (this.Height - squareSize.Height) / 2), checkState);
            if (!string.IsNullOrEmpty(this.Text))
            {
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Near;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.Word;
                Font textFont = this.Font;
                Color brushColor = DalneBex.Dialog.Styles.DefaultFontColor;
                if (!this.Enabled)
                {
                    brushColor = DalneBex.Dialog.Styles.DisabledCheckBoxFontColor;
                }
                SolidBrush textBrush = new SolidBrush(brushColor);
                // Text starts 2 pixels past the glyph and spans the full height, so
                // LineAlignment.Center centres it vertically.
                Rectangle textBounds = new Rectangle(squareSize.Width + 2, 0, this.Width - squareSize.Width, this.Height);
                pevent.Graphics.DrawString(this.Text, textFont, textBrush, textBounds, sf);
                if (textBrush != null) textBrush.Dispose();
                textBrush = null;
                if (sf != null) sf.Dispose();
                sf = null;
            }
            if (this.Focused)
            {
                // Drawn last so it sits over the glyph and text.
                System.Windows.Forms.ControlPaint.DrawFocusRectangle(pevent.Graphics, new Rectangle(0, 1, this.Width - 1, this.Height - 2));
            }

        }//method
    }//class
}//namespace
