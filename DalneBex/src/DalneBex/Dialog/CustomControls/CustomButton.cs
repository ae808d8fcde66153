/*
 * Draws a flat button entirely by itself, taking the background, border and text colors from
 * Styles according to the button's state. Each color is chosen by its own fixed order of checks.
 * Hover state comes from mouse enter and leave, and every property setter calls Invalidate so the
 * next paint shows the change. Images are centered and scaled through DPIUtils when ResizeForDPI
 * is set, and a hovered button shows only HighlitedImage.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalneBex.Dialog.CustomControls
{
    public class CustomButton : Button
    {
        #region Public Proprieties
        private ButtonStyles style = ButtonStyles.Default;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Style")]
        public ButtonStyles Style
        {
            get { return style; }
            set
            {
                style = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Defaults to true, so images are scaled to the screen DPI unless this is turned off.
        /// </summary>
        private bool resizeForDPI=true;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Resize for DPI")]
        public bool ResizeForDPI
        {
            get { return resizeForDPI; }
            set
            {
                resizeForDPI = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Only matters when Image is set. An image button without Bordered gets a transparent
        /// border color, and that skips the border drawing.
        /// </summary>
        private bool bordered;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Bordered")]
        public bool Bordered
        {
            get { return bordered; }
            set
            {
                bordered = value;
                this.Invalidate();
            }
        }

        private Image image;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Image")]
        public Image Image
        {
            get { return image; }
            set
            {
                image = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Drawn instead of Image while the pointer is over the button. If the button is hovered
        /// and this is null, no image is drawn at all, not even Image.
        /// </summary>
        private Image highlitedImage;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Highlited Image")]
        public Image HighlitedImage
        {
            get { return highlitedImage; }
            set
            {
                highlitedImage = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Checked before Enabled for the background and text color, so a selected disabled button
        /// keeps the selected text color and is filled with ButtonBorderColorDisabled. The border
        /// checks Enabled first instead.
        /// </summary>
        private bool selected;
        [System.ComponentModel.Category("Custom")]
        [System.ComponentModel.Description("Selected")]
        public bool Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                this.Invalidate();
            }
        }
        #endregion

        /// <summary>
        /// The hover flag is set by OnMouseEnter and OnMouseLeave. The setter returns early when
        /// the value is unchanged, so repeated mouse events do not cause extra repaints.
        /// </summary>
        private bool _highlited=false;
        private bool highlited 
        {
            get { return _highlited; }
            set
            {
                if (_highlited == value)
                {
                    return;
                }
                _highlited = value;
                this.Invalidate();
            }
        }

        public CustomButton()
        {
            // UserPaint makes OnPaint draw the whole face, and the double-buffer flags paint into
            // a back buffer to avoid flicker. ResizeRedraw repaints the full area on resize
            // because the image and text are centered.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
            this.ResizeRedraw = true;
        }

        /// <summary>
        /// Reads Parent.BackColor in the disabled case and the plain non-hovered cases, so the
        /// button needs a parent before it paints. Example: an enabled, unselected, hovered Red
        /// button with no Image returns ButtonHighlitedColorRed.
        /// </summary>
        private Color backgroundColor
        {
            get
            {
                if (this.Selected)
                {
                    if (!this.Enabled)
                    {
                        return Styles.ButtonBorderColorDisabled;
                    }
                    else
                    {
                        return Styles.ButtonBackgroundColorSelected;
                    }
                }
                if (!this.Enabled)
                {
                    return this.Parent.BackColor;
                }
                else if (!this.highlited)
                {
                    if (this.Image != null)
                    {
                        return this.Parent.BackColor;
                    }
                    else if (this.Style == ButtonStyles.Red)
                    {
                        return Styles.ButtonBackgroundColorRed;
                    }
                    else
                    {
                        return this.Parent.BackColor;
                    }
                }
                else if (this.Image != null)
                {
                    return Styles.ButtonHighlitedColorImage;
                }
                else if (this.Style == ButtonStyles.Red)
                {
                    return Styles.ButtonHighlitedColorRed;
                }
                else
                {
                    return Styles.ButtonHighlitedColorDefault;
                }
            }
        }

        /// <summary>
        /// The first matching check wins. An Image button without Bordered returns Transparent even
        /// when it is disabled or selected, and OnPaint then skips the border.
        /// </summary>
        private Color borderColor
        {
            get
            {
                if (this.Image != null && this.Bordered == false)
                {
                    return Color.Transparent;
                }
                else if (!this.Enabled)
                {
                    return Styles.ButtonBorderColorDisabled;
                }
                else if (this.Selected)
                {
                    return Styles.ButtonBackgroundColorSelected;
                }
                else if (this.Style == ButtonStyles.Red)
                {
                    if (!this.highlited)
                    {
                        return Styles.ButtonBackgroundColorRed;
                    }
                    else
                    {
                        return Styles.ButtonHighlitedColorRed;
                    }
                }
                else
                {
                    return Styles.ButtonBorderColorDefault;
                }
            }
        }

        private Color textColor
        {
            get
            {
                if (this.Selected)
                {
                    return Styles.ButtonFontColorSelected;
                }
                else if (!this.Enabled)
                {
                    return Styles.ButtonFontColorDisabled;
                }
                else if (this.Style == ButtonStyles.Red)
                {
                    return Styles.ButtonFontColorRed;
                }
                else
                {
                    return Styles.ButtonFontColorDefault;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Layers are drawn in order, each over the one before: background, border, image,
            // text, then the focus rectangle.
            Rectangle r = this.DisplayRectangle;

            #region Draw Background
            SolidBrush brush = new SolidBrush(backgroundColor);
            e.Graphics.FillRectangle(brush, r);
            if (brush != null) brush.Dispose(); brush = null;
            #endregion

            #region Draw Border
            if (borderColor != Color.Transparent)
            {
                SolidBrush borderBrush = new SolidBrush(borderColor);
                Pen borderPen = new Pen(borderBrush, 1F);
                // Width and height are one less because DrawRectangle strokes one pixel past the
                // given size. Without this, the right and bottom edges would fall outside the
                // control.
                Rectangle borderRectangle = new Rectangle(0, 0, r.Width - 1, r.Height - 1);
                e.Graphics.DrawRectangle(borderPen, borderRectangle);
                if (borderBrush != null) borderBrush.Dispose(); borderBrush = null;
                if (borderPen != null) borderPen.Dispose(); borderPen = null;
            }
            #endregion

            #region Draw Image
            // While hovered, only HighlitedImage is considered. Image is drawn only when the
            // pointer is not over the button.
            if (this.highlited)
            {
                if (this.HighlitedImage != null)
                {
                    Size imageSize = this.HighlitedImage.Size;
                    if (ResizeForDPI)
                    {
                        imageSize = new Size(DPIUtils.GetSizeFromDpiInt(HighlitedImage.Width), DPIUtils.GetSizeFromDpiInt(HighlitedImage.Height));
                    }
                    // Centering uses integer division. Example: a 40 by 30 button with a 16 pixel
                    // image at 144 DPI scales the image to 24, giving x = (40 - 24) / 2 = 8 and y
                    // = 3. An image larger than the button gets a negative offset and is clipped.
                    Rectangle imageRectangle = new Rectangle(Convert.ToInt32((r.Width - imageSize.Width) / 2), Convert.ToInt32((r.Height - imageSize.Height) / 2), imageSize.Width, imageSize.Height);
                    if (this.Enabled)
                    {
                        e.Graphics.DrawImage(this.HighlitedImage, imageRectangle);
                    }
                    else
                    {
                        // DrawImageDisabled draws a bitmap at its own size, so the image is first
                        // copied into a bitmap of the scaled size. This keeps the disabled layout
                        // matching the enabled one.
                        using (Bitmap scaledImage = new Bitmap(this.HighlitedImage, imageSize))
                            ControlPaint.DrawImageDisabled(e.Graphics, scaledImage, imageRectangle.X, imageRectangle.Y, Color.Transparent);
                    }
                }

            }
            else if (this.Image != null)
            {
                Size imageSize = this.Image.Size;
                if (ResizeForDPI)
                {
                    imageSize = new Size(DPIUtils.GetSizeFromDpiInt(Image.Width), DPIUtils.GetSizeFromDpiInt(Image.Height));
                }

                Rectangle imageRectangle = new Rectangle(Convert.ToInt32((r.Width - imageSize.Width) / 2), Convert.ToInt32((r.Height - imageSize.Height) / 2), imageSize.Width, imageSize.Height);
                if (this.Enabled)
                {
                    e.Graphics.DrawImage(this.Image, imageRectangle);
                }
                else
                {
                    using (Bitmap scaledImage = new Bitmap(this.Image, imageSize))
                        ControlPaint.DrawImageDisabled(e.Graphics, scaledImage, imageRectangle.X, imageRectangle.Y, Color.Transparent);
                }
            }
            #endregion


            #region Draw Text
            if (!string.IsNullOrEmpty(this.Text))
            {
                // Text is centered both ways within the full client rectangle and trimmed at a
                // word boundary when it does not fit.
                StringFormat stringFormat = new StringFormat();
                stringFormat.Alignment = StringAlignment.Center;
                stringFormat.LineAlignment = StringAlignment.Center;
                stringFormat.Trimming = StringTrimming.Word;

                Font font = this.Font;
                SolidBrush textBrush = new SolidBrush(this.textColor);
                Rectangle textRectangle = new Rectangle(0, 0, r.Width, r.Height);

                e.Graphics.DrawString(this.Text, font, textBrush, textRectangle, stringFormat);
                if (textBrush != null) textBrush.Dispose(); textBrush = null;
                if (stringFormat != null) stringFormat.Dispose(); stringFormat = null;
            }
            #endregion

            #region Draw Focus when used keyboard

            // Drawn whenever the button has focus, inset two pixels on every side so it sits
            // inside the border.
            if (this.Focused)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics,
               new Rectangle(r.X + 2,
             r.Y + 2,
             r.Width - 4,
             r.Height - 4));
            }


            #endregion

        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Entering and leaving only flip the flag, whose setter invalidates the button so the
            // next paint uses the hover colors and HighlitedImage.
            highlited = true;
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            highlited = false;
        }

    }
}
