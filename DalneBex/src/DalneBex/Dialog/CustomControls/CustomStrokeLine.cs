/*
 * Draws a single two-pixel line, solid or dashed according to Style. The line runs along the top
 * edge when the control is wider than it is tall, and along the left edge otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DalneBex.Dialog.CustomControls
{
    public class CustomStrokeLine : UserControl
    {
        private Color lineColor = Styles.DisabledBorderColor;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Line color")]
        public Color LineColor
        {
            get { return lineColor; }
            set
            {
                // Color.Empty is replaced by the default color instead of being stored, so the
                // line always has a color it can draw.
                if (value == Color.Empty)
                {
                    lineColor = Styles.DisabledBorderColor;
                }
                else
                {
                    lineColor = value;
                }
                this.Invalidate();
            }
        }

        private CustomStrokeLineStyles style;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Style")]
        public CustomStrokeLineStyles Style
        {
            get { return style; }
            set
            {
                style = value;
                this.Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Pen pen = new Pen(this.LineColor, 2);
            if (this.Style == CustomStrokeLineStyles.Stroke)
            {
                // Dash pattern lengths are multiples of the pen width, so with width 2 this draws
                // 4-pixel dashes with 2-pixel gaps.
                pen.DashPattern = new float[] { 2, 1 };
            }
            // A square control counts as vertical.
            if (this.Width > this.Height)
            {
                e.Graphics.DrawLine(pen, new Point(0, 0), new Point(this.Width, 0));
            }
            else
            {
                e.Graphics.DrawLine(pen, new Point(0, 0), new Point(0, this.Height));
            }
            if (pen != null) pen.Dispose();
        }
    }
}
