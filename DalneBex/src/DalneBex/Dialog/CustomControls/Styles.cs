/*
 * Style options for custom controls: stroke versus solid lines, and default versus red buttons.
 */
using System.Runtime.InteropServices;

namespace DalneBex.Dialog.CustomControls
{    
    [ComVisible(false)]
    public enum CustomStrokeLineStyles
    {
        Stroke, Solid
    }

    [ComVisible(false)]
    public enum ButtonStyles
    {
        Default, Red
    }
}
