// Stand-in for Managed DirectX 1.1 (Direct3D is not available here; this library draws no 3D).
// The Device keeps every state, transform and texture it is given, and a 2D back buffer (a
// pixel array, read as a System.Drawing.Bitmap through BackBuffer) that Clear, Sprite, Font and
// pre-transformed quads draw into; Present copies it into the render window. Mesh draws show nothing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public class Device : IDisposable
    {
        int adapter;
        DeviceType deviceType;
        Control window;
        PresentParameters presentParams;
        Pixels back;
        Bitmap view;
        bool viewStale;
        internal readonly BaseTexture[] textures = new BaseTexture[8];
        StateBlock recording;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            this.adapter = adapter;
            this.deviceType = deviceType;
            window = renderWindow;
            Transform = new Transforms();
            RenderState = new RenderStateManager();
            TextureState = new TextureStateManagerCollection();
            SamplerState = new SamplerStateManagerCollection();
            Reset(presentationParameters);
        }

        public Transforms Transform { get; private set; }
        public RenderStateManager RenderState { get; private set; }
        public TextureStateManagerCollection TextureState { get; private set; }
        public SamplerStateManagerCollection SamplerState { get; private set; }
        public Material Material { get; set; }
        public Viewport Viewport { get; set; }
        public VertexFormats VertexFormat { get; set; }
        public VertexShader VertexShader { get; set; }
        public PixelShader PixelShader { get; set; }
        public Caps DeviceCaps { get { return Manager.GetDeviceCaps(adapter, deviceType); } }
        public PresentParameters PresentationParameters { get { return presentParams.Clone(); } }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Stand-in only: the 2D back buffer that Clear, Sprite, Font and transformed quads draw
        /// into, as a bitmap brought up to date at each read (null once disposed).
        /// </summary>
        public Bitmap BackBuffer
        {
            get
            {
                if (back == null) return null;
                if (view == null || view.Width != back.Width || view.Height != back.Height)
                {
                    if (view != null) view.Dispose();
                    view = new Bitmap(back.Width, back.Height, PixelFormat.Format32bppArgb);
                    viewStale = true;
                }
                if (viewStale) back.CopyTo(view);
                viewStale = false;
                return view;
            }
        }
        /// <summary>Stand-in only: how many times Mesh.DrawSubset was called on this device.</summary>
        public int SubsetDrawCount { get; set; }

        public void SetTexture(int stage, BaseTexture texture) { textures[stage] = texture; }

        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            // Only the target is cleared here: the ZBuffer and Stencil flags, zdepth and stencil
            // are ignored, whereas Direct3D also clears depth and stencil.
            if ((flags & ClearFlags.Target) == 0 || back == null) return;
            Viewport v = Viewport;
            Rectangle r = Rectangle.Intersect(new Rectangle(v.X, v.Y, v.Width, v.Height), new Rectangle(0, 0, back.Width, back.Height));
            int c = unchecked(color | (int)0xFF000000);
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++) back.Data[y * back.Width + x] = c;
            viewStale = true;
        }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) { Clear(flags, color.ToArgb(), zdepth, stencil); }

        /// <summary>
        /// Both are empty in this stub, while Direct3D requires drawing to sit between BeginScene
        /// and EndScene and fails calls made outside that pair.
        /// </summary>
        public void BeginScene() { }
        public void EndScene() { }

        /// <summary>Copies the back buffer into the render window; a missing window is ignored.</summary>
        public void Present()
        {
            // Every exception from drawing is swallowed, whereas Managed DirectX's Present throws
            // when the device is lost, so no lost-device handling is ever triggered here.
            Control w = presentParams.DeviceWindow ?? window;
            if (back == null || w == null || w.IsDisposed || !w.IsHandleCreated) return;
            try
            {
                using (Graphics g = w.CreateGraphics())
                    g.DrawImageUnscaled(BackBuffer, 0, 0);
            }
            catch (Exception) { }
        }

        /// <summary>Sizes the back buffer from the parameters, or from the window's client area when they give 0.</summary>
        public void Reset(params PresentParameters[] presentationParameters)
        {
            PresentParameters p = presentationParameters != null && presentationParameters.Length > 0 && presentationParameters[0] != null
                ? presentationParameters[0] : new PresentParameters();
            Control w = p.DeviceWindow ?? window;
            if (p.BackBufferWidth <= 0) p.BackBufferWidth = Math.Max(1, w != null ? w.ClientSize.Width : 1);
            if (p.BackBufferHeight <= 0) p.BackBufferHeight = Math.Max(1, w != null ? w.ClientSize.Height : 1);
            if (p.BackBufferFormat == Format.Unknown) p.BackBufferFormat = Format.X8R8G8B8;
            presentParams = p.Clone();
            back = new Pixels(p.BackBufferWidth, p.BackBufferHeight);
            Viewport vp = new Viewport();
            vp.Width = p.BackBufferWidth; vp.Height = p.BackBufferHeight; vp.MaxZ = 1;
            Viewport = vp;
            Clear(ClearFlags.Target, 0, 1, 0);
        }

        public Surface GetBackBuffer(int swapChain, int backBufferIndex, BackBufferType type)
        {
            // Each call builds a new Surface from the size and format, unlike Direct3D, which
            // returns the device's own back-buffer surface; nothing drawn to it reaches the back
            // buffer.
            return new Surface(new SurfaceDescription(back.Width, back.Height, presentParams.BackBufferFormat));
        }

        public void BeginStateBlock() { recording = new StateBlock(this, StateBlockType.All); }
        /// <summary>The returned block holds the whole state as it is at EndStateBlock.</summary>
        public StateBlock EndStateBlock()
        {
            // Direct3D's recorded block holds only the states set between BeginStateBlock and
            // EndStateBlock, but here the block captures the whole state at the end, so Apply also
            // restores states that were never set during recording.
            StateBlock sb = recording ?? new StateBlock(this, StateBlockType.All);
            recording = null;
            sb.Capture();
            return sb;
        }

        /// <summary>
        /// Pre-transformed vertices (TransformedColored, TransformedColoredTextured) are drawn into
        /// the back buffer: each axis-aligned quad as a fill (vertical colour gradient, or the
        /// stage-0 texture modulated by the colour), other triangles flat in their average
        /// colour. 3D vertices draw nothing.
        /// </summary>
        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData)
        {
            Array data = vertexStreamZeroData as Array;
            if (data == null || back == null) return;
            int n = data.Length;
            PointF[] pos = new PointF[n];
            PointF[] uv = new PointF[n];
            int[] col = new int[n];
            bool textured = false;
            for (int i = 0; i < n; i++)
            {
                object o = data.GetValue(i);
                if (o is CustomVertex.TransformedColored)
                {
                    CustomVertex.TransformedColored v = (CustomVertex.TransformedColored)o;
                    pos[i] = new PointF(v.X, v.Y); col[i] = v.Color;
                }
                else if (o is CustomVertex.TransformedColoredTextured)
                {
                    CustomVertex.TransformedColoredTextured v = (CustomVertex.TransformedColoredTextured)o;
                    pos[i] = new PointF(v.X, v.Y); col[i] = v.Color; uv[i] = new PointF(v.Tu, v.Tv);
                    textured = true;
                }
                else return;
            }
            // Only stage 0 is used, and any colour operation except Disable is treated as
            // Modulate; the alpha operations, the other stages and the texture transforms are
            // ignored.
            Texture tex = textured && TextureState[0].ColorOperation != TextureOperation.Disable ? textures[0] as Texture : null;
            int[][] tris = new int[primitiveCount][];
            for (int t = 0; t < primitiveCount; t++)
            {
                if (primitiveType == PrimitiveType.TriangleList) tris[t] = new[] { 3 * t, 3 * t + 1, 3 * t + 2 };
                else if (primitiveType == PrimitiveType.TriangleStrip) tris[t] = new[] { t, t + 1, t + 2 };
                else if (primitiveType == PrimitiveType.TriangleFan) tris[t] = new[] { 0, t + 1, t + 2 };
                else return;
                if (tris[t][2] >= n) return;
            }
            // Blending here always uses source alpha and inverse source alpha, ignoring
            // SourceBlend and DestinationBlend (Direct3D's defaults are One and Zero). Alpha
            // testing, the depth buffer, lighting and the transforms are also ignored.
            bool blend = RenderState.AlphaBlendEnable;
            for (int t = 0; t < primitiveCount; t++)
            {
                if (t + 1 < primitiveCount && FillQuad(tris[t], tris[t + 1], pos, uv, col, tex)) { t++; continue; }
                PointF a = pos[tris[t][0]], b = pos[tris[t][1]], c = pos[tris[t][2]];
                RectangleF box = RectangleF.FromLTRB(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)),
                    Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                uint color = (uint)Average(col, tris[t]);
                Func<PointF, PointF, float, float, float> edge = (p, q, x, y) => (q.X - p.X) * (y - p.Y) - (q.Y - p.Y) * (x - p.X);
                Blit(box, blend, (x, y) =>
                {
                    float e0 = edge(a, b, x, y), e1 = edge(b, c, x, y), e2 = edge(c, a, x, y);
                    // Both windings are accepted, so no triangle is culled, whereas Direct3D culls
                    // counterclockwise triangles by default (CullMode is Cull.CounterClockwise).
                    return (e0 >= 0 && e1 >= 0 && e2 >= 0) || (e0 <= 0 && e1 <= 0 && e2 <= 0) ? color : -1L;
                });
            }
        }

        bool FillQuad(int[] t1, int[] t2, PointF[] pos, PointF[] uv, int[] col, Texture tex)
        {
            int[] all = { t1[0], t1[1], t1[2], t2[0], t2[1], t2[2] };
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (int i in all)
            {
                x0 = Math.Min(x0, pos[i].X); y0 = Math.Min(y0, pos[i].Y);
                x1 = Math.Max(x1, pos[i].X); y1 = Math.Max(y1, pos[i].Y);
            }
            foreach (int i in all)
                if ((pos[i].X != x0 && pos[i].X != x1) || (pos[i].Y != y0 && pos[i].Y != y1)) return false;
            if (x1 <= x0 || y1 <= y0) return true;
            RectangleF r = RectangleF.FromLTRB(x0, y0, x1, y1);
            if (tex != null)
            {
                float u0 = float.MaxValue, v0 = float.MaxValue, u1 = float.MinValue, v1 = float.MinValue;
                foreach (int i in all)
                {
                    u0 = Math.Min(u0, uv[i].X); v0 = Math.Min(v0, uv[i].Y);
                    u1 = Math.Max(u1, uv[i].X); v1 = Math.Max(v1, uv[i].Y);
                }
                Pixels px = tex.Texels;
                RectangleF src = RectangleF.FromLTRB(u0 * px.Width, v0 * px.Height, u1 * px.Width, v1 * px.Height);
                DrawPixels(px, src, r, Color.FromArgb(col[all[0]]), RenderState.AlphaBlendEnable);
                return true;
            }
            Color top = Color.Empty, bottom = Color.Empty;
            foreach (int i in all)
            {
                if (pos[i].Y == y0 && top.IsEmpty) top = Color.FromArgb(col[i]);
                if (pos[i].Y == y1 && bottom.IsEmpty) bottom = Color.FromArgb(col[i]);
            }
            Blit(r, RenderState.AlphaBlendEnable, (x, y) => Mix(top, bottom, (y - y0) / (y1 - y0)));
            return true;
        }

        static int Average(int[] col, int[] tri)
        {
            int a = 0, r = 0, gr = 0, b = 0;
            foreach (int i in tri)
            {
                Color c = Color.FromArgb(col[i]);
                a += c.A; r += c.R; gr += c.G; b += c.B;
            }
            return Color.FromArgb(a / 3, r / 3, gr / 3, b / 3).ToArgb();
        }

        static uint Mix(Color a, Color b, float f)
        {
            Func<int, int, uint> l = (x, y) => (uint)Math.Round(x + (y - x) * f);
            return (l(a.A, b.A) << 24) | (l(a.R, b.R) << 16) | (l(a.G, b.G) << 8) | l(a.B, b.B);
        }

        static uint Modulate(uint t, Color m)
        {
            return (((t >> 24) * (uint)m.A + 127) / 255 << 24) | ((((t >> 16) & 255) * (uint)m.R + 127) / 255 << 16)
                | ((((t >> 8) & 255) * (uint)m.G + 127) / 255 << 8) | (((t & 255) * (uint)m.B + 127) / 255);
        }

        /// <summary>Draws src of the pixels into dest (nearest texel, edges clamped), modulated by the colour.</summary>
        internal void DrawPixels(Pixels px, RectangleF src, RectangleF dest, Color modulate, bool blend)
        {
            if (px == null || dest.Width <= 0 || dest.Height <= 0) return;
            Blit(dest, blend, (x, y) =>
            {
                // Sampler states are ignored: texels are always the nearest one, and coordinates
                // are clamped, whereas Direct3D's default Wrap addressing would repeat the
                // texture.
                int tx = Math.Max(0, Math.Min(px.Width - 1, (int)Math.Floor(src.X + (x - dest.X) / dest.Width * src.Width)));
                int ty = Math.Max(0, Math.Min(px.Height - 1, (int)Math.Floor(src.Y + (y - dest.Y) / dest.Height * src.Height)));
                return Modulate((uint)px.Data[ty * px.Width + tx], modulate);
            });
        }

        /// <summary>The whole of px turned by angle (radians) about pivot, where px's point center lies.</summary>
        internal void DrawPixelsRotated(Pixels px, PointF center, float angle, PointF pivot, Color modulate)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (PointF k in new[] { new PointF(0, 0), new PointF(px.Width, 0), new PointF(0, px.Height), new PointF(px.Width, px.Height) })
            {
                float dx = k.X - center.X, dy = k.Y - center.Y;
                float x = pivot.X + dx * c - dy * s, y = pivot.Y + dx * s + dy * c;
                minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
            Blit(RectangleF.FromLTRB(minX, minY, maxX, maxY), true, (x, y) =>
            {
                float dx = x - pivot.X, dy = y - pivot.Y;
                int tx = (int)Math.Floor(center.X + dx * c + dy * s), ty = (int)Math.Floor(center.Y - dx * s + dy * c);
                if (tx < 0 || ty < 0 || tx >= px.Width || ty >= px.Height) return -1L;
                return Modulate((uint)px.Data[ty * px.Width + tx], modulate);
            });
        }

        /// <summary>
        /// Writes the back buffer's pixels inside dest: shade gets a pixel centre and gives its
        /// ARGB (or -1 to leave it), blended by its alpha when blend is set. The pixels live in an
        /// array: libgdiplus fades the edges of scaled images and is slow to lock its bitmaps.
        /// </summary>
        void Blit(RectangleF dest, bool blend, Func<float, float, long> shade)
        {
            if (back == null || dest.Width <= 0 || dest.Height <= 0) return;
            Rectangle d = Rectangle.Intersect(Rectangle.Round(dest), new Rectangle(0, 0, back.Width, back.Height));
            int[] px = back.Data;
            for (int y = d.Top; y < d.Bottom; y++)
                for (int x = d.Left; x < d.Right; x++)
                {
                    long s = shade(x + 0.5f, y + 0.5f);
                    if (s < 0) continue;
                    uint c = (uint)s, a = blend ? c >> 24 : 255, o = (uint)px[y * back.Width + x];
                    uint r = (((c >> 16) & 255) * a + ((o >> 16) & 255) * (255 - a) + 127) / 255;
                    uint g = (((c >> 8) & 255) * a + ((o >> 8) & 255) * (255 - a) + 127) / 255;
                    uint b = ((c & 255) * a + (o & 255) * (255 - a) + 127) / 255;
                    px[y * back.Width + x] = unchecked((int)(0xFF000000u | (r << 16) | (g << 8) | b));
                }
            viewStale = true;
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (view != null) view.Dispose();
            view = null;
            back = null;
        }

        internal static void CopyFields(object from, object to)
        {
            foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(to, f.GetValue(from));
        }
    }

    public class Transforms
    {
        public Matrix World { get; set; } = Matrix.Identity;
        public Matrix View { get; set; } = Matrix.Identity;
        public Matrix Projection { get; set; } = Matrix.Identity;
        public Matrix Texture0 { get; set; } = Matrix.Identity;
        public Matrix Texture1 { get; set; } = Matrix.Identity;
        public Matrix Texture2 { get; set; } = Matrix.Identity;
        public Matrix Texture3 { get; set; } = Matrix.Identity;
    }

    public class RenderStateManager
    {
        public FillMode FillMode { get; set; } = FillMode.Solid;
        public Cull CullMode { get; set; } = Cull.CounterClockwise;
        public bool AlphaBlendEnable { get; set; }
        public bool AlphaTestEnable { get; set; }
        public int ReferenceAlpha { get; set; }
        public Compare AlphaFunction { get; set; } = Compare.Always;
        public Blend SourceBlend { get; set; } = Blend.One;
        public Blend DestinationBlend { get; set; } = Blend.Zero;
        public bool ZBufferEnable { get; set; } = true;
        public bool ZBufferWriteEnable { get; set; } = true;
        public bool Lighting { get; set; } = true;
        public Color Ambient { get; set; } = Color.FromArgb(0);
    }

    public class TextureStateManager
    {
        internal TextureStateManager(int stage)
        {
            ColorOperation = stage == 0 ? TextureOperation.Modulate : TextureOperation.Disable;
            AlphaOperation = stage == 0 ? TextureOperation.SelectArg1 : TextureOperation.Disable;
            TextureCoordinateIndex = stage;
        }
        public TextureOperation ColorOperation { get; set; }
        public TextureArgument ColorArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument ColorArgument2 { get; set; } = TextureArgument.Current;
        public TextureOperation AlphaOperation { get; set; }
        public TextureArgument AlphaArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument AlphaArgument2 { get; set; } = TextureArgument.Current;
        public int TextureCoordinateIndex { get; set; }
        public TextureTransform TextureTransform { get; set; } = TextureTransform.Disable;
    }

    public class TextureStateManagerCollection
    {
        internal readonly TextureStateManager[] stages = new TextureStateManager[8];
        internal TextureStateManagerCollection() { for (int i = 0; i < stages.Length; i++) stages[i] = new TextureStateManager(i); }
        public TextureStateManager this[int index] { get { return stages[index]; } }
    }

    public class SamplerStateManager
    {
        public TextureAddress AddressU { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressV { get; set; } = TextureAddress.Wrap;
        public TextureFilter MinFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MagFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MipFilter { get; set; } = TextureFilter.None;
    }

    public class SamplerStateManagerCollection
    {
        internal readonly SamplerStateManager[] samplers = new SamplerStateManager[16];
        internal SamplerStateManagerCollection() { for (int i = 0; i < samplers.Length; i++) samplers[i] = new SamplerStateManager(); }
        public SamplerStateManager this[int index] { get { return samplers[index]; } }
    }

    /// <summary>Capture copies the device's whole state into the block; Apply copies it back.</summary>
    public class StateBlock : IDisposable
    {
        Device device;
        RenderStateManager renderState = new RenderStateManager();
        Transforms transform = new Transforms();
        TextureStateManager[] stages = new TextureStateManager[8];
        SamplerStateManager[] samplers = new SamplerStateManager[16];
        BaseTexture[] textures = new BaseTexture[8];
        Material material;
        Viewport viewport;
        VertexFormats vertexFormat;
        VertexShader vertexShader;
        PixelShader pixelShader;

        public StateBlock(Device device, StateBlockType type)
        {
            this.device = device;
            for (int i = 0; i < stages.Length; i++) stages[i] = new TextureStateManager(i);
            for (int i = 0; i < samplers.Length; i++) samplers[i] = new SamplerStateManager();
            Capture();
        }

        public void Capture()
        {
            Device.CopyFields(device.RenderState, renderState);
            Device.CopyFields(device.Transform, transform);
            for (int i = 0; i < stages.Length; i++) Device.CopyFields(device.TextureState.stages[i], stages[i]);
            for (int i = 0; i < samplers.Length; i++) Device.CopyFields(device.SamplerState.samplers[i], samplers[i]);
            Array.Copy(device.textures, textures, textures.Length);
            material = device.Material; viewport = device.Viewport; vertexFormat = device.VertexFormat;
            vertexShader = device.VertexShader; pixelShader = device.PixelShader;
        }

        public void Apply()
        {
            Device.CopyFields(renderState, device.RenderState);
            Device.CopyFields(transform, device.Transform);
            for (int i = 0; i < stages.Length; i++) Device.CopyFields(stages[i], device.TextureState.stages[i]);
            for (int i = 0; i < samplers.Length; i++) Device.CopyFields(samplers[i], device.SamplerState.samplers[i]);
            Array.Copy(textures, device.textures, textures.Length);
            device.Material = material; device.Viewport = viewport; device.VertexFormat = vertexFormat;
            device.VertexShader = vertexShader; device.PixelShader = pixelShader;
        }

        /// <summary>
        /// Empty here, whereas Direct3D's Dispose releases the native state block.
        /// </summary>
        public void Dispose() { }
    }

    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public SwapEffect SwapEffect { get; set; } = SwapEffect.Discard;
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public int BackBufferCount { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public Control DeviceWindow { get; set; }
        public MultiSampleType MultiSample { get; set; }
        public int FullScreenRefreshRateInHz { get; set; }
        public PresentParameters Clone() { return (PresentParameters)MemberwiseClone(); }
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
    }

    public struct ColorValue
    {
        public float Red, Green, Blue, Alpha;
        /// <summary>Alpha is 1 (opaque).</summary>
        public ColorValue(float r, float g, float b) : this(r, g, b, 1f) { }
        public ColorValue(float r, float g, float b, float a) { Red = r; Green = g; Blue = b; Alpha = a; }
        public static ColorValue FromColor(Color c) { return new ColorValue(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f); }
        static int Byte(float f) { return (int)Math.Round(Math.Max(0, Math.Min(1, f)) * 255); }
        public int ToArgb() { return Color.FromArgb(Byte(Alpha), Byte(Red), Byte(Green), Byte(Blue)).ToArgb(); }
        public override string ToString() { return string.Format("A:{0} R:{1} G:{2} B:{3}", Alpha, Red, Green, Blue); }
    }

    public struct Material
    {
        public ColorValue DiffuseColor, AmbientColor, SpecularColor, EmissiveColor;
        public Color Diffuse { get { return Color.FromArgb(DiffuseColor.ToArgb()); } set { DiffuseColor = ColorValue.FromColor(value); } }
        public Color Ambient { get { return Color.FromArgb(AmbientColor.ToArgb()); } set { AmbientColor = ColorValue.FromColor(value); } }
        public Color Specular { get { return Color.FromArgb(SpecularColor.ToArgb()); } set { SpecularColor = ColorValue.FromColor(value); } }
        public Color Emissive { get { return Color.FromArgb(EmissiveColor.ToArgb()); } set { EmissiveColor = ColorValue.FromColor(value); } }
    }
}
