// Stand-in for Managed DirectX 1.1 (Direct3D is not available here; this library draws no 3D).
// Textures hold a System.Drawing.Bitmap; Sprite and Font draw into the device's 2D back buffer.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public abstract class Resource : IDisposable
    {
        protected Resource(Device device) { Device = device; }
        public Device Device { get; private set; }
        public virtual void Dispose() { }
    }

    public abstract class BaseTexture : Resource
    {
        protected BaseTexture(Device device) : base(device) { }
    }

    public class Texture : BaseTexture
    {
        Pixels texels;

        /// <summary>Copies the image (32 bpp ARGB); the caller keeps its bitmap.</summary>
        public Texture(Device device, Bitmap image, Usage usage, Pool pool) : base(device)
        {
            Bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(Bitmap))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
        }

        /// <summary>Stand-in only: the texture's image (32 bpp ARGB). Drawing reads it once, at the first draw.</summary>
        public Bitmap Bitmap { get; private set; }
        internal Pixels Texels { get { return texels ?? (texels = Bitmap != null ? Pixels.From(Bitmap) : null); } }

        public SurfaceDescription GetLevelDescription(int level)
        {
            // The format is always reported as A8R8G8B8 in this stub, whatever the loaded image
            // was; Direct3D reports the format the texture was created with.
            return new SurfaceDescription(Math.Max(1, Bitmap.Width >> level), Math.Max(1, Bitmap.Height >> level), Format.A8R8G8B8);
        }

        public override void Dispose()
        {
            if (Bitmap != null) Bitmap.Dispose();
            Bitmap = null;
            texels = null;
            base.Dispose();
        }
    }

    /// <summary>32 bpp ARGB pixels (not premultiplied) in an array.</summary>
    internal sealed class Pixels
    {
        public Pixels(int width, int height) { Width = width; Height = height; Data = new int[width * height]; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int[] Data { get; private set; }

        public static Pixels From(Bitmap b)
        {
            Pixels p = new Pixels(b.Width, b.Height);
            BitmapData bd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < b.Height; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, p.Data, y * b.Width, b.Width);
            b.UnlockBits(bd);
            return p;
        }

        public void CopyTo(Bitmap b)
        {
            BitmapData bd = b.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < Height; y++) Marshal.Copy(Data, y * Width, bd.Scan0 + y * bd.Stride, Width);
            b.UnlockBits(bd);
        }
    }

    public static class TextureLoader
    {
        /// <summary>Reads through a FileStream ('\' read as '/' where that is the separator).</summary>
        public static Texture FromFile(Device device, string srcFile)
        {
            if (Path.DirectorySeparatorChar == '/') srcFile = srcFile.Replace('\\', '/');
            using (FileStream fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return FromStream(device, fs);
        }
        public static Texture FromStream(Device device, Stream stream)
        {
            using (Image img = Image.FromStream(stream))
            using (Bitmap bmp = new Bitmap(img))
                return new Texture(device, bmp, Usage.None, Pool.Managed);
        }
    }

    public struct SurfaceDescription
    {
        internal SurfaceDescription(int width, int height, Format format) : this() { Width = width; Height = height; Format = format; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Format Format { get; set; }
    }

    public class Surface : IDisposable
    {
        internal Surface(SurfaceDescription description) { Description = description; }
        public SurfaceDescription Description { get; private set; }
        public void Dispose() { }
    }

    public class VertexShader : IDisposable { public void Dispose() { } }
    public class PixelShader : IDisposable { public void Dispose() { } }

    /// <summary>Draws at once into the back buffer (no batching); Transform scales and moves the sprites.</summary>
    public class Sprite : IDisposable
    {
        public Sprite(Device device) { Device = device; Transform = Matrix.Identity; }
        public Device Device { get; private set; }
        public Matrix Transform { get; set; }

        /// <summary>Sprites always alpha blend.</summary>
        public void Begin(SpriteFlags flags) { }
        public void End() { }
        public void Flush() { }
        public void Dispose() { }

        RectangleF Transformed(RectangleF r)
        {
            Matrix m = Transform;
            // Only M11, M22, M41 and M42 of Transform are used, so in this stub a sprite can be
            // scaled and moved but never rotated or sheared; Direct3D's sprite applies the whole
            // matrix.
            return RectangleF.FromLTRB(r.Left * m.M11 + m.M41, r.Top * m.M22 + m.M42, r.Right * m.M11 + m.M41, r.Bottom * m.M22 + m.M42);
        }

        void Draw(Texture texture, Rectangle srcRectangle, RectangleF dest, Color color)
        {
            if (texture == null || texture.Texels == null) return;
            if (srcRectangle.IsEmpty) srcRectangle = new Rectangle(0, 0, texture.Texels.Width, texture.Texels.Height);
            if (dest.Width == 0 && dest.Height == 0) dest.Size = srcRectangle.Size;
            Device.DrawPixels(texture.Texels, srcRectangle, Transformed(dest), color, true);
        }

        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF position, Color color)
        {
            Draw(srcTexture, srcRectangle, new RectangleF(position, destinationSize), color);
        }
        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF position, int color)
        {
            Draw2D(srcTexture, srcRectangle, destinationSize, position, Color.FromArgb(color));
        }
        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, Rectangle destinationRectangle, Point position, Color color)
        {
            Draw(srcTexture, srcRectangle, new RectangleF(position, destinationRectangle.Size), color);
        }
        /// <summary>The whole texture at position, turned by rotationAngle (radians) about position + rotationCenter.</summary>
        public void Draw2D(Texture srcTexture, PointF rotationCenter, float rotationAngle, PointF position, Color color)
        {
            if (srcTexture == null || srcTexture.Texels == null) return;
            Device.DrawPixelsRotated(srcTexture.Texels, rotationCenter, rotationAngle,
                new PointF(position.X + rotationCenter.X, position.Y + rotationCenter.Y), color);
        }
        /// <summary>Draws srcRectangle with its center point at position (z ignored).</summary>
        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, Color color)
        {
            if (srcTexture == null || srcTexture.Bitmap == null) return;
            Size s = srcRectangle.IsEmpty ? srcTexture.Bitmap.Size : srcRectangle.Size;
            Draw(srcTexture, srcRectangle, new RectangleF(position.X - center.X, position.Y - center.Y, s.Width, s.Height), color);
        }
        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, int color)
        {
            Draw(srcTexture, srcRectangle, center, position, Color.FromArgb(color));
        }
    }

    /// <summary>Draws text with System.Drawing into the device's back buffer.</summary>
    public class Font : IDisposable
    {
        System.Drawing.Font font;
        Device device;

        public Font(Device device, int height, int width, FontWeight weight, int miplevels, bool italic, CharacterSet charset,
            Precision outputPrecision, FontQuality quality, PitchAndFamily pitchFamily, string faceName)
        {
            this.device = device;
            // In this stub the weight only picks bold or regular, and width, mip levels, charset,
            // precision, quality and pitch are ignored; Direct3D passes these on to the GDI font
            // it builds.
            FontStyle style = (weight >= FontWeight.SemiBold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular);
            font = new System.Drawing.Font(string.IsNullOrEmpty(faceName) ? "Arial" : faceName, Math.Max(1, Math.Abs(height)), style, GraphicsUnit.Pixel);
        }
        public Font(Device device, System.Drawing.Font font)
        {
            this.device = device;
            this.font = (System.Drawing.Font)font.Clone();
        }

        public Device Device { get { return device; } }
        public void Dispose() { if (font != null) font.Dispose(); font = null; }

        StringFormat Format(DrawTextFormat format)
        {
            StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone();
            sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            if ((format & DrawTextFormat.WordBreak) == 0 || (format & DrawTextFormat.SingleLine) != 0) sf.FormatFlags |= StringFormatFlags.NoWrap;
            if ((format & DrawTextFormat.NoClip) != 0) sf.FormatFlags |= StringFormatFlags.NoClip;
            sf.Alignment = (format & DrawTextFormat.Center) != 0 ? StringAlignment.Center : (format & DrawTextFormat.Right) != 0 ? StringAlignment.Far : StringAlignment.Near;
            sf.LineAlignment = (format & DrawTextFormat.VerticalCenter) != 0 ? StringAlignment.Center : (format & DrawTextFormat.Bottom) != 0 ? StringAlignment.Far : StringAlignment.Near;
            sf.Trimming = StringTrimming.None;
            return sf;
        }

        /// <summary>Returns the height of the text; CalculateRect measures without drawing.</summary>
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, Color color)
        {
            if (string.IsNullOrEmpty(text) || font == null) return 0;
            if ((format & DrawTextFormat.SingleLine) != 0) text = text.Replace("\r", "").Replace("\n", " ");
            Rectangle size = MeasureString(sprite, text, format, color);
            if ((format & DrawTextFormat.CalculateRect) != 0 || device.IsDisposed) return size.Height;
            // Only the translation of the sprite's Transform moves the text here; Direct3D applies
            // the whole sprite matrix to text drawn through a sprite.
            if (sprite != null) rect.Offset((int)sprite.Transform.M41, (int)sprite.Transform.M42);
            // The text is drawn on a clear bitmap over its area, then blended into the back buffer.
            Rectangle area = rect;
            bool point = rect.Width <= 0 || rect.Height <= 0;
            if (point) area = new Rectangle(rect.Location, size.Size);
            else if ((format & DrawTextFormat.NoClip) != 0)
            {
                int x = (format & DrawTextFormat.Center) != 0 ? rect.X + (rect.Width - size.Width) / 2 : (format & DrawTextFormat.Right) != 0 ? rect.Right - size.Width : rect.X;
                int y = (format & DrawTextFormat.VerticalCenter) != 0 ? rect.Y + (rect.Height - size.Height) / 2 : (format & DrawTextFormat.Bottom) != 0 ? rect.Bottom - size.Height : rect.Y;
                area = Rectangle.Union(rect, new Rectangle(x, y, size.Width, size.Height));
            }
            SurfaceDescription back = device.GetBackBuffer(0, 0, BackBufferType.Mono).Description;
            Rectangle shown = Rectangle.Intersect(area, new Rectangle(0, 0, back.Width, back.Height));
            if (shown.Width <= 0 || shown.Height <= 0) return size.Height;
            using (Bitmap bmp = new Bitmap(shown.Width, shown.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (StringFormat sf = Format(format))
                using (SolidBrush b = new SolidBrush(color))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.TranslateTransform(-shown.X, -shown.Y);
                    if (point) g.DrawString(text, font, b, rect.Location, sf);
                    else g.DrawString(text, font, b, rect, sf);
                }
                device.DrawPixels(Pixels.From(bmp), new RectangleF(0, 0, shown.Width, shown.Height), shown, Color.White, true);
            }
            return size.Height;
        }
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, int color)
        {
            return DrawText(sprite, text, rect, format, Color.FromArgb(color));
        }
        public int DrawText(Sprite sprite, string text, int x, int y, Color color)
        {
            return DrawText(sprite, text, new Rectangle(x, y, 0, 0), DrawTextFormat.NoClip, color);
        }
        public int DrawText(Sprite sprite, string text, int x, int y, int color)
        {
            return DrawText(sprite, text, x, y, Color.FromArgb(color));
        }
        public int DrawText(Sprite sprite, string text, Point pos, Color color)
        {
            return DrawText(sprite, text, pos.X, pos.Y, color);
        }

        /// <summary>The text's extent at (0, 0); an empty string measures one line high and 0 wide.</summary>
        public Rectangle MeasureString(Sprite sprite, string text, DrawTextFormat format, Color color)
        {
            if (font == null) return Rectangle.Empty;
            using (Bitmap b = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(b))
            using (StringFormat sf = Format(format & ~(DrawTextFormat.Center | DrawTextFormat.Right | DrawTextFormat.VerticalCenter | DrawTextFormat.Bottom)))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                if (string.IsNullOrEmpty(text)) return new Rectangle(0, 0, 0, (int)Math.Ceiling(font.GetHeight(g)));
                SizeF s = g.MeasureString(text, font, new PointF(0, 0), sf);
                return new Rectangle(0, 0, (int)Math.Ceiling(s.Width), (int)Math.Ceiling(Math.Max(s.Height, font.GetHeight(g))));
            }
        }
        public Rectangle MeasureString(Sprite sprite, string text, DrawTextFormat format, int color)
        {
            return MeasureString(sprite, text, format, Color.FromArgb(color));
        }
    }
}
