/*
 * Draws two small flag bitmaps in code with GDI+ fills and lines, each on a fresh 36x24 canvas.
 * Every call returns a new Image that the caller then owns, since only the Graphics, brushes and
 * pens are disposed here.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BelvaTia
{
    // The flags on the 46x32 language buttons, drawn here so the launcher ships no image files for them.
    internal static class Flags
    {
        const int Width = 36, Height = 24;

        internal static Image Russia()
        {
            Bitmap flag = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(flag))
            using (SolidBrush blue = new SolidBrush(Color.FromArgb(0, 57, 166)))
            using (SolidBrush red = new SolidBrush(Color.FromArgb(213, 43, 30)))
            {
                g.Clear(Color.White);
                // With Height 24 each band is 8 rows: the white from Clear stays in rows 0–7, blue
                // covers rows 8–15 and red rows 16–23.
                g.FillRectangle(blue, 0, Height / 3, Width, Height / 3);
                g.FillRectangle(red, 0, 2 * Height / 3, Width, Height / 3);
            }
            return flag;
        }

        internal static Image UnitedKingdom()
        {
            Bitmap flag = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(flag))
            using (Pen white = new Pen(Color.White, 5))
            using (Pen red = new Pen(Color.FromArgb(200, 16, 46), 2))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(1, 33, 105));
                // The diagonals go first, so the upright cross is drawn over them.
                g.DrawLine(white, 0, 0, Width, Height); g.DrawLine(white, Width, 0, 0, Height);
                g.DrawLine(red, 0, 0, Width, Height); g.DrawLine(red, Width, 0, 0, Height);
                // The same pens are widened rather than recreated, so the upright cross, centred
                // at x 18 and y 12, is thicker than the diagonals it covers.
                white.Width = 8; red.Width = 4;
                g.DrawLine(white, Width / 2, 0, Width / 2, Height); g.DrawLine(white, 0, Height / 2, Width, Height / 2);
                g.DrawLine(red, Width / 2, 0, Width / 2, Height); g.DrawLine(red, 0, Height / 2, Width, Height / 2);
            }
            return flag;
        }
    }
}
