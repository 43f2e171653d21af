/*
 * Draws the Keyboard Shortcuts button picture into a new square 32-bit ARGB bitmap, which the
 * caller owns and must dispose. The rounded blue tile is filled in pixel units first. The drawing
 * is then scaled to a 32-unit grid, and a rounded key outline and an upward chevron are stroked in
 * white. Rounded builds both outlines from four quarter arcs.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenraRo.Shortcuts
{
    /// <summary>
    /// The picture on the Keyboard Shortcuts button: a key cap on a blue
    /// tile, drawn at the size asked for.
    /// </summary>
    public static class ShortcutIcon
    {
        private static readonly Color Tile = Color.FromArgb(27, 79, 138);

        public static Bitmap Of(int size)
        {
            Bitmap image = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The pen width is in 32-unit grid units and is scaled with the drawing, so at 16 px
            // the 2.8 width comes out near 1.4 px, and at 32 px the 2.2 width stays 2.2 px.
            using (Graphics graphics = Graphics.FromImage(image))
            using (Pen stroke = new Pen(Color.White, size <= 20 ? 2.8f : 2.2f))
            using (SolidBrush fill = new SolidBrush(Tile))
            {
                stroke.LineJoin = LineJoin.Round;
                stroke.StartCap = LineCap.Round;
                stroke.EndCap = LineCap.Round;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);

                // The tile is drawn before the scale, in pixels. The half-pixel inset keeps the
                // anti-aliased edge inside the bitmap. At 32 px the corner radius is 32 / 5.5,
                // about 5.8 px.
                using (GraphicsPath tile = Rounded(new RectangleF(0.5f, 0.5f, size - 1, size - 1), size / 5.5f))
                {
                    graphics.FillPath(fill, tile);
                }

                // The key is drawn on a 32-unit square, scaled to the size
                // asked for.
                graphics.ScaleTransform(size / 32f, size / 32f);
                using (GraphicsPath key = Rounded(new RectangleF(6f, 7f, 20f, 18f), 4f))
                {
                    graphics.DrawPath(stroke, key);
                }
                graphics.DrawLines(stroke, new[]
                {
                    new PointF(11.5f, 19f), new PointF(16f, 13f), new PointF(20.5f, 19f),
                });
            }
            return image;
        }

        /// <summary>
        /// Arcs run clockwise from the top-left corner, each with a square of side twice the
        /// radius. The radius must be at most half the shorter side of the box, or the corners
        /// overlap; the key's 20 by 18 box with radius 4 fits. The caller disposes the returned
        /// path.
        /// </summary>
        private static GraphicsPath Rounded(RectangleF box, float radius)
        {
            float span = radius * 2f;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(box.X, box.Y, span, span, 180, 90);
            path.AddArc(box.Right - span, box.Y, span, span, 270, 90);
            path.AddArc(box.Right - span, box.Bottom - span, span, span, 0, 90);
            path.AddArc(box.X, box.Bottom - span, span, span, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
