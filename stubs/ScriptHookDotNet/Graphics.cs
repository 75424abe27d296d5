// Stand-in for ScriptHookDotNet's drawing: draws onto a bitmap of Game.Resolution that the host
// owns, so a frame can be saved and looked at.
using System;
using System.Drawing;
using System.IO;

namespace GTA
{
    public enum FontScaling { Pixel, ScreenUnits }

    public enum FontEffect { None, Edge }

    public enum TextAlignment { Left, Center, Right }

    public class Font
    {
        public Font(string name, float height, FontScaling scaling)
        {
            // The scaling argument is ignored and the height is always taken as pixels, where the
            // script hook reads ScreenUnits relative to the screen.
            WindowsFont = new System.Drawing.Font(name, height, GraphicsUnit.Pixel);
        }

        public System.Drawing.Font WindowsFont { get; }
        /// <summary>
        /// DrawText here never reads the effect settings, so no edge is drawn.
        /// </summary>
        public FontEffect Effect { get; set; }
        public Color EffectColor { get; set; }
        public int EffectSize { get; set; }
    }

    public class Texture
    {
        public Texture(byte[] data) { Image = Image.FromStream(new MemoryStream(data)); }

        internal Image Image { get; }
    }

    public class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    public class Graphics
    {
        private readonly System.Drawing.Graphics target;

        public Graphics(Bitmap frame) { target = System.Drawing.Graphics.FromImage(frame); }

        public FontScaling Scaling { get; set; }

        public void DrawSprite(Texture texture, RectangleF rectangle) => target.DrawImage(texture.Image, rectangle);

        public void DrawRectangle(RectangleF rectangle, Color color)
        {
            using (var brush = new SolidBrush(color))
                target.FillRectangle(brush, rectangle);
        }

        /// <summary>A rectangle given by its centre.</summary>
        public void DrawRectangle(float centerX, float centerY, float width, float height, Color color) =>
            DrawRectangle(new RectangleF(centerX - width / 2, centerY - height / 2, width, height), color);

        public void DrawText(string text, RectangleF rectangle, TextAlignment alignment, Color color, Font font)
        {
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat { Alignment = (StringAlignment)alignment })
                target.DrawString(text, font.WindowsFont, brush, rectangle, format);
        }
    }
}
