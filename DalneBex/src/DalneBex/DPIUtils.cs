/*
 * Converts sizes designed for 96 DPI into pixels for the current screen. The screen's DPI is
 * measured once and cached in a static field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalneBex
{
    public static class DPIUtils
    {
        private static float dpi;
        public static float DPI
        {
            get
            {
                // Zero means the DPI has not been measured yet. A throwaway form supplies a
                // Graphics, and only its horizontal DPI is read.
                if (dpi == 0)
                {
                    Form form = new Form(); 
                    Graphics g = form.CreateGraphics();
                    dpi = g.DpiX;
                    if (g != null) g.Dispose();
                    g = null;
                    form.Dispose();
                    form = null;
                }
                return dpi;
            }
        }

        /// <summary>
        /// Calculate Size based on current DPI
        /// </summary>
        public static int GetSizeFromDpiInt(int baseSize)
        {
            // The size is scaled by DPI/96, so 16 at 120 DPI gives 20. Convert.ToInt32 rounds
            // halves to even, so 10 at 120 DPI gives 12.5 and then 12.
            float dpiRes = baseSize * (DPI / 96);
            return Convert.ToInt32(dpiRes);
        }
    }
}
