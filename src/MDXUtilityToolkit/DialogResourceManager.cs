using System;
using System.Collections;
using System.Drawing;
using System.IO;
using Microsoft.DirectX.Direct3D;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// A font shared by dialogs: face, height and weight; Font is null while no device exists.
    /// </summary>
    public class FontNode
    {
        public string FaceName;
        public int Height;
        public FontWeight Weight;
        public Microsoft.DirectX.Direct3D.Font Font;
    }

    /// <summary>
    /// A texture shared by dialogs. The image is read when the node is made, so Width and Height
    /// are known before a device exists; Texture is made from it when the device is created.
    /// </summary>
    public class TextureNode
    {
        public string Filename;
        public Bitmap Image;
        public uint Width;
        public uint Height;
        public Texture Texture;
    }

    /// <summary>
    /// The device, sprite and state block that every dialog draws with, and the fonts and textures
    /// the dialogs share. The framework calls OnCreateDevice(device) when it creates a device,
    /// OnResetDevice() after each reset (and after creation), OnLostDevice() before a reset or
    /// destruction, and OnDestroyDevice() when the device goes.
    /// </summary>
    public class DialogResourceManager
    {
        private static DialogResourceManager globalInstance = new DialogResourceManager();

        public static DialogResourceManager GetGlobalInstance()
        {
            return globalInstance;
        }

        private Device device;
        private StateBlock stateBlock;
        private Sprite sprite;
        private ArrayList fontCache = new ArrayList();
        private ArrayList textureCache = new ArrayList();

        public Device Device { get { return device; } }
        public StateBlock StateBlock { get { return stateBlock; } }
        public Sprite Sprite { get { return sprite; } }

        /// <summary>Index of the cached font with this face, height and weight, added if new.</summary>
        public int AddFont(string faceName, int height, FontWeight weight)
        {
            for (int i = 0; i < fontCache.Count; i++)
            {
                FontNode node = fontCache[i] as FontNode;
                if (string.Compare(node.FaceName, faceName, true) == 0 && node.Height == height && node.Weight == weight)
                    return i;
            }

            FontNode newNode = new FontNode();
            newNode.FaceName = faceName;
            newNode.Height = height;
            newNode.Weight = weight;
            fontCache.Add(newNode);
            if (device != null)
                CreateFont(newNode);
            return fontCache.Count - 1;
        }

        /// <summary>
        /// Index of the cached texture read from fileName (relative to the exe's folder), added if
        /// new.
        /// </summary>
        public int AddTexture(string fileName)
        {
            for (int i = 0; i < textureCache.Count; i++)
            {
                if (string.Compare((textureCache[i] as TextureNode).Filename, fileName, true) == 0)
                    return i;
            }

            TextureNode node = new TextureNode();
            node.Filename = fileName;
            string path = fileName.Replace('\\', '/');
            if (!Path.IsPathRooted(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            // Loaded from a stream (Mono's Bitmap(path) ignores MONO_IOMAP) and copied, so the
            // file is not held open.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Image img = Image.FromStream(fs))
                node.Image = new Bitmap(img);
            node.Width = (uint)node.Image.Width;
            node.Height = (uint)node.Image.Height;
            textureCache.Add(node);
            if (device != null)
                CreateTexture(node);
            return textureCache.Count - 1;
        }

        public FontNode GetFontNode(int index)
        {
            return fontCache[index] as FontNode;
        }

        public TextureNode GetTextureNode(int index)
        {
            return textureCache[index] as TextureNode;
        }

        private void CreateFont(FontNode node)
        {
            node.Font = ResourceCache.GetGlobalInstance().CreateFont(device, node.Height, 0, node.Weight, 1, false,
                CharacterSet.Default, Precision.Default, FontQuality.Default, PitchAndFamily.DefaultPitch, node.FaceName);
        }

        private void CreateTexture(TextureNode node)
        {
            if (node.Texture != null)
                node.Texture.Dispose();
            node.Texture = new Texture(device, node.Image, Usage.None, Pool.Managed);
        }

        /// <summary>Takes the new device and makes every cached font and texture on it.</summary>
        public void OnCreateDevice(Device d)
        {
            device = d;
            for (int i = 0; i < fontCache.Count; i++)
                CreateFont(fontCache[i] as FontNode);
            for (int i = 0; i < textureCache.Count; i++)
                CreateTexture(textureCache[i] as TextureNode);
        }

        /// <summary>Makes the sprite and the state block, which do not survive a reset.</summary>
        public void OnResetDevice()
        {
            sprite = new Sprite(device);
            stateBlock = new StateBlock(device, StateBlockType.All);
        }

        public void OnLostDevice()
        {
            if (sprite != null)
                sprite.Dispose();
            sprite = null;
            if (stateBlock != null)
                stateBlock.Dispose();
            stateBlock = null;
        }

        /// <summary>Frees the fonts and textures; they are made again on the next device.</summary>
        public void OnDestroyDevice()
        {
            OnLostDevice();
            ResourceCache.GetGlobalInstance().OnDestroyDevice();
            for (int i = 0; i < fontCache.Count; i++)
                (fontCache[i] as FontNode).Font = null;
            for (int i = 0; i < textureCache.Count; i++)
            {
                TextureNode node = textureCache[i] as TextureNode;
                if (node.Texture != null)
                    node.Texture.Dispose();
                node.Texture = null;
            }
            device = null;
        }
    }

    /// <summary>
    /// Fonts made once per device and set of arguments, and handed out again on a second request.
    /// OnDestroyDevice (called by DialogResourceManager.OnDestroyDevice) frees them.
    /// </summary>
    public class ResourceCache
    {
        private static ResourceCache globalInstance = new ResourceCache();

        public static ResourceCache GetGlobalInstance()
        {
            return globalInstance;
        }

        private Hashtable fonts = new Hashtable();

        public Microsoft.DirectX.Direct3D.Font CreateFont(Device device, int height, int width, FontWeight weight, int mip, bool italic,
            CharacterSet charSet, Precision outputPrecision, FontQuality quality, PitchAndFamily pitchFamily, string faceName)
        {
            string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", device.GetHashCode(), height, width, weight,
                mip, italic, charSet, outputPrecision, quality, pitchFamily, faceName.ToLowerInvariant());
            Microsoft.DirectX.Direct3D.Font font = fonts[key] as Microsoft.DirectX.Direct3D.Font;
            if (font == null)
            {
                font = new Microsoft.DirectX.Direct3D.Font(device, height, width, weight, mip, italic, charSet, outputPrecision,
                    quality, pitchFamily, faceName);
                fonts[key] = font;
            }
            return font;
        }

        public void OnDestroyDevice()
        {
            foreach (Microsoft.DirectX.Direct3D.Font font in fonts.Values)
                font.Dispose();
            fonts.Clear();
        }
    }

    /// <summary>
    /// Draws lines of text one under another from an insertion point, with textFont through
    /// textSprite (either may be null: no font draws nothing, no sprite draws unbatched).
    /// </summary>
    public class TextHelper
    {
        public Microsoft.DirectX.Direct3D.Font textFont;
        public Sprite textSprite;
        private int lineHeight;
        private Point point;
        private Color color = Color.White;

        public TextHelper(int lineHeight)
        {
            this.lineHeight = lineHeight;
        }

        public void Begin()
        {
            if (textSprite != null)
                textSprite.Begin(SpriteFlags.AlphaBlend | SpriteFlags.SortTexture);
        }

        public void SetInsertionPoint(int x, int y)
        {
            point = new Point(x, y);
        }

        public void SetForegroundColor(Color c)
        {
            color = c;
        }

        /// <summary>Draws text at the insertion point and moves it down one line per text line.</summary>
        public void DrawTextLine(string text)
        {
            if (textFont == null || text == null)
                return;
            textFont.DrawText(textSprite, text, new Rectangle(point.X, point.Y, 0, 0), DrawTextFormat.NoClip, color);
            point.Y += lineHeight * (text.Split('\n').Length);
        }

        public void End()
        {
            if (textSprite != null)
                textSprite.End();
        }
    }
}
