using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorvaRo
{
    /// <summary>
    /// The support icons, drawn with GDI+ so no image files ship: a round badge in the service's
    /// colour with a plain white mark.
    /// </summary>
    internal static class SupportIcons
    {
        public static Image Create(int size) =>
            Badge(size, Color.FromArgb(0, 105, 180), (g, s) =>
            {
                using var font = new Font("Segoe UI", s * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                };
                g.DrawString("?", font, Brushes.White, new RectangleF(0, 0, s, s), format);
            });

        // A white ring, the chat bubble.
        public static Image WhatsApp(int size) =>
            Badge(size, Color.FromArgb(37, 211, 102), (g, s) =>
            {
                using var pen = new Pen(Color.White, s * 0.09f);
                g.DrawEllipse(pen, s * 0.25f, s * 0.25f, s * 0.5f, s * 0.5f);
            });

        // A white triangle, the paper plane.
        public static Image Telegram(int size) =>
            Badge(size, Color.FromArgb(42, 171, 238), (g, s) => g.FillPolygon(Brushes.White, new[]
            {
                new PointF(s * 0.2f, s * 0.5f),
                new PointF(s * 0.78f, s * 0.26f),
                new PointF(s * 0.62f, s * 0.76f),
            }));

        private static Image Badge(int size, Color colour, Action<Graphics, float> mark)
        {
            var image = new Bitmap(size, size);
            using var g = Graphics.FromImage(image);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(colour))
            {
                g.FillEllipse(fill, 0, 0, size - 1, size - 1);
            }
            mark(g, size);
            return image;
        }
    }
}
