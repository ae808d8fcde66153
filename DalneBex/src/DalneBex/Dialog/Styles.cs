/*
 * Shared palette for the custom dialog controls. It holds the default text grey, disabled text and
 * border greys, and button border, background, highlight and font colours for the default,
 * selected, red and disabled looks. The fields are static readonly, so each Color is fixed when
 * the type loads. MessageBoxForm colours its label with DefaultFontColor, and the form tests
 * compare painted pixels against these values.
 */
using System.Drawing;

namespace DalneBex.Dialog
{
    public static class Styles
    {
        public static readonly Color DefaultFontColor = Color.FromArgb(51, 51, 51);
        public static readonly Color DisabledCheckBoxFontColor = Color.FromArgb(160, 160, 160);
        public static readonly Color DisabledBorderColor = Color.FromArgb(204, 204, 204);

        public static readonly Color ButtonBorderColorDefault = Color.FromArgb(171, 171, 171);
        public static readonly Color ButtonBorderColorDisabled = Color.FromArgb(204, 204, 204);
        public static readonly Color ButtonBackgroundColorSelected = Color.FromArgb(0, 114, 198);
        public static readonly Color ButtonBackgroundColorRed = Color.FromArgb(200, 40, 40);
        public static readonly Color ButtonHighlitedColorDefault = Color.FromArgb(229, 241, 251);
        public static readonly Color ButtonHighlitedColorImage = Color.FromArgb(229, 229, 229);
        public static readonly Color ButtonHighlitedColorRed = Color.FromArgb(225, 70, 70);
        public static readonly Color ButtonFontColorDefault = Color.FromArgb(51, 51, 51);
        public static readonly Color ButtonFontColorSelected = Color.White;
        public static readonly Color ButtonFontColorDisabled = Color.FromArgb(160, 160, 160);
        public static readonly Color ButtonFontColorRed = Color.White;
    }
}
