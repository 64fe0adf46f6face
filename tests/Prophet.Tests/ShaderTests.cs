/*
 * Checks how a BSP is loaded for display, how bitmaps decode, DDS export and import, and how
 * shaders and bitmaps are reassigned. These run first through Sbsp, Bitm and Shad directly, then
 * through the viewer's shader edit panel. ShaderTests builds a map and a shared map in a temporary
 * directory of its own for each instance. Open loads the map with every preference on and the
 * shared map's path set; with render true it first puts a Direct3D device into the framework by
 * reflection. Edits go to the file, and most tests reopen the map to confirm they read back.
 * ShaderPanelTests drives the panel with clicks at coordinates taken from the controls' private
 * fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using H2UtilityToolkit;
using H2UtilityToolkit.Misc;
using H2UtilityToolkit.Structures;
using MDXUtilityToolkit;
using Microsoft.DirectX.Direct3D;
using Xunit;
using B = Prophet.Tests.MapBuilder;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Prophet.Tests
{
    /// <summary>Loading a BSP for viewing (Shad, Bitm) and the shader edits.</summary>
    public class ShaderTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test edits its own copies of these
        /// two files.
        /// </summary>
        readonly string file, shared;

        public ShaderTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prophet_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            file = B.Build(Path.Combine(dir, "test.map"));
            shared = B.BuildSharedMap(Path.Combine(dir, "shared.map"));
        }

        /// <summary>Loads the map with every preference on, the shared map known and, for
        /// LoadForRender, a stand-in device where the framework keeps it.</summary>
        Map Open(bool render = false) { return Open(file, shared, render); }
        /// <summary>
        /// The static form lets ShaderPanelTests reopen the map the panel wrote, with its own file
        /// paths.
        /// </summary>
        internal static Map Open(string file, string shared, bool render)
        {
            Map m = new Map();
            m.Load(file);
            // The shared path must be set before external raw data is read, and every preference
            // is turned on so no part of the BSP is skipped.
            m.Prefs.MPSharedFilename = shared;
            m.Prefs.BSP_LoadShaders = m.Prefs.BSP_LoadLightmaps = m.Prefs.Perms_Load = m.Prefs.Perms_LoadShaders = m.Prefs.Perms_LoadLightmaps = true;
            if (!render) return m;
            // The device must be in place, and BSP 0 selected, before LoadForRender builds meshes.
            SetDevice(m);
            m.SBSP.BSPIndex = 0;
            m.SBSP.LoadForRender();
            return m;
        }

        /// <summary>Sbsp builds its meshes on the framework's device: a stand-in one, set where the framework keeps it.</summary>
        static void SetDevice(Map m)
        {
            // Writes the framework's private device field directly with a 64x64 windowed device on
            // a new Control, using software vertex processing.
            typeof(MDXFramework).GetField("device", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m.MDXFrameWork, new Device(0, DeviceType.Hardware,
                new System.Windows.Forms.Control(), CreateFlags.SoftwareVertexProcessing, new PresentParameters { Windowed = true, BackBufferWidth = 64, BackBufferHeight = 64 }));
        }

        /// <summary>
        /// Returns the colour as a 32-bit ARGB int, the form the builder's expected values take.
        /// </summary>
        internal static int Pixel(System.Drawing.Bitmap b, int x, int y) { return b.GetPixel(x, y).ToArgb(); }

        [Fact]
        public void LoadForRenderReadsGeometryShadersAndLightmaps()
        {
            Map m = Open(true);
            // The second pass runs after Unload and a fresh LoadForRender, so reloading must give
            // the same results.
            for (int pass = 0; pass < 2; pass++)
            {
                Sbsp s = m.SBSP;
                Sbsp.RawBSPChunk c = s.RawBSPChunks[0];
                Assert.Equal(new[] { 11f, 2f, 3f, -1f, 1f, 300f }, new[] { c.Vertices[1].X, c.Vertices[1].Y, c.Vertices[1].Z, c.Normals[1].X, c.Normals[0].Z, s.PermPlacements[0].PositionZ });
                Assert.Equal(1, c.SubMeshInfo[1].ShaderIndex);
                Assert.NotNull(c.Mesh); Assert.True(c.BoundingRadius > 0);
                // The BSP chunk's alpha subsets are {1} and the perm chunk's are {0}.
                Assert.Equal(new[] { 1, 0 }, c.AlphaSubsets.Concat(s.RawPermChunks[0].AlphaSubsets));
                Assert.Equal(new[] { Shad.AlphaType.None, Shad.AlphaType.AlphaTest, Shad.AlphaType.AlphaBlend }, s.Shaders.Select(h => h.Alpha).ToArray());
                // Shader 0's main slot names BitmArgb and its bump slot uses chunk 1, yet its bump
                // texture stays null.
                Assert.Equal(new[] { B.Id(B.BitmArgb), 1 }, new[] { s.Shaders[0].MainBitm.TagIdentity, s.Shaders[0].BumpBitm.ChunkIndex });
                Assert.Equal(RawLocation.Shared, s.Shaders[0].DetailBitm.RawLocation);
                Assert.Equal(B.ArgbPixel(1, 2), Pixel(s.Shaders[0].MainBitm.Texture.Bitmap, 1, 2));
                Assert.Null(s.Shaders[0].BumpBitm.Texture);
                // The BSP lightmap decodes through palette 0 and the perm lightmap through palette
                // 1, each at the index the builder put at that pixel.
                Assert.Equal(B.PaletteColor(0, B.LightmapIndex(2, 1)), Pixel(s.BSPLtmpBitmaps[0], 2, 1));
                Assert.Equal(B.PaletteColor(1, B.LightmapIndex(3, 3)), Pixel(s.PermLtmpBitmaps[0], 3, 3));
                Assert.NotNull(s.BSPLtmpTextures[0]); Assert.NotNull(s.PermLtmpTextures[0]);
                s.Unload();
                s.LoadForRender();
            }
        }

        [Fact]
        public void PreferencesLeftOffLeaveTheirPartOut()
        {
            Map m = Open();
            // Only these three are turned off; Perms_LoadShaders and Perms_LoadLightmaps stay on.
            m.Prefs.BSP_LoadShaders = m.Prefs.BSP_LoadLightmaps = m.Prefs.Perms_Load = false;
            SetDevice(m);
            m.SBSP.LoadForRender();
            Assert.Null(m.SBSP.BSPLtmpBitmaps); Assert.Null(m.SBSP.RawPermChunks); Assert.Null(m.SBSP.Shaders[0].MainBitm.Texture);
            Assert.Empty(m.SBSP.RawBSPChunks[0].AlphaSubsets);
            // The perm lightmap is still decoded although Perms_Load is off.
            Assert.Equal(B.PaletteColor(1, B.LightmapIndex(0, 0)), Pixel(m.SBSP.PermLtmpBitmaps[0], 0, 0));
        }

        /// <summary>Decodes raw (hex) as the 4x4 bitmap BitmArgb after giving it this format.</summary>
        int[] Decode(BitmFormat format, string hex)
        {
            // Two hex digits make one byte, so "0AFF" gives the bytes 10 and 255.
            byte[] raw = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            using (FileStream fs = new FileStream(file, FileMode.Open))
            {
                // Writes the format byte at entry + 12, then the raw bytes over the start of
                // BitmArgb's raw data, both on disk.
                fs.Position = B.BitmapEntries[B.BitmArgb] + 12; fs.WriteByte((byte)format);
                fs.Position = B.BitmapRaw[B.BitmArgb]; fs.Write(raw, 0, raw.Length);
            }
            // A freshly opened map rereads the entry, so the Bitm decodes with the new format.
            return Pixels(new Bitm(Open(), B.Id(B.BitmArgb)).GetBitmap(0, 0, 0, 0));
        }
        /// <summary>
        /// Pixel i is at (i % 4, i / 4), so the array runs row by row and p[4] starts the second
        /// row.
        /// </summary>
        static int[] Pixels(System.Drawing.Bitmap b) { Assert.Equal(4, b.Width); return Enumerable.Range(0, 16).Select(i => Pixel(b, i % 4, i / 4)).ToArray(); }

        [Fact]
        public void DecodesDxt()
        {
            // p[0], p[4], p[8] and p[12] are the first column, one pixel from each row.
            int[] p = Pixels(new Bitm(Open(), B.Id(B.BitmDxt1)).GetBitmap(0, 0, 0, 0));
            Assert.Equal(new[] { unchecked((int)0xFFFF0000), unchecked((int)0xFF0000FF), unchecked((int)0xFFAA0055), unchecked((int)0xFF5500AA) }, new[] { p[0], p[4], p[8], p[12] });
            // colour0 <= colour1: three colours, index 3 is transparent black
            Assert.Equal(new[] { unchecked((int)0xFF0000FF), 0 }, new[] { Decode(BitmFormat.DXT1, "1F0000F800000000")[0], Decode(BitmFormat.DXT1, "1F0000F8FF000000")[0] });
            // These inputs are an 8-byte alpha block followed by the same 8-byte colour block, so
            // only the alpha half differs between the two formats.
            p = Decode(BitmFormat.DXT2AND3, "0F00000000000000" + "00F81F0000000000");
            // The first two pixels are the same red and differ only in alpha.
            Assert.Equal(new[] { unchecked((int)0xFFFF0000), 0x00FF0000 }, p.Take(2));
            p = Decode(BitmFormat.DXT4AND5, "FF00880000000000" + "00F81F0000000000");
            // The first four pixels show four alpha values over the same red.
            Assert.Equal(new[] { unchecked((int)0xFFFF0000), 0x00FF0000, unchecked((int)0xDAFF0000), unchecked((int)0xFFFF0000) }, p.Take(4));
        }

        [Fact]
        public void Decodes16And32Bit()
        {
            // The builder's own A8R8G8B8 data is read at (3, 2) before any Decode rewrites it.
            Assert.Equal(B.ArgbPixel(3, 2), Pixel(new Bitm(Open(), B.Id(B.BitmArgb)).GetBitmap(0, 0, 0, 0), 3, 2));
            // Each case writes only the bytes its asserted pixels need, and the rest of the 64 raw
            // bytes keep the builder's data.
            Assert.Equal(new[] { unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00) }, Decode(BitmFormat.R5G6B5, "00F8E007").Take(2));
            Assert.Equal(new[] { 0x00FF0000, unchecked((int)0xFF0000FF) }, Decode(BitmFormat.A1R5G5B5, "007C1F80").Take(2));
            Assert.Equal(unchecked((int)0x88FF0000), Decode(BitmFormat.A4R4G4B4, "008F")[0]);
            Assert.Equal(unchecked((int)0xFF030201), Decode(BitmFormat.X8R8G8B8, "01020300")[0]);
        }

        [Fact]
        public void Decodes8BitLuminanceAndAlpha()
        {
            // The expected values give the channel rules: A8 is white with that alpha, Y8 is
            // opaque grey, and AY8 puts the byte in all four channels. A8Y8 takes grey from its
            // first byte and alpha from its second.
            Assert.Equal(0x40FFFFFF, Decode(BitmFormat.A8, "40")[0]);
            Assert.Equal(unchecked((int)0xFF404040), Decode(BitmFormat.Y8, "40")[0]);
            Assert.Equal(0x40404040, Decode(BitmFormat.AY8, "40")[0]);
            Assert.Equal(unchecked((int)0x80101010), Decode(BitmFormat.A8Y8, "1080")[0]);
        }

        [Fact]
        public void DecodesPalettizedThroughTheLightmapPalette()
        {
            Map m = Open(true); // LoadForRender reads the ltmp palettes
            Bitm lightmap = new Bitm(m, B.Id(B.BitmLightmap));
            // The same index reads through palette 0 in the first call, while the second call
            // passes 1 as the first and third arguments and reads through palette 1.
            Assert.Equal(B.PaletteColor(0, B.LightmapIndex(1, 3)), Pixel(lightmap.GetBitmap(0, 0, 0, 0), 1, 3));
            Assert.Equal(B.PaletteColor(1, B.LightmapIndex(1, 3)), Pixel(lightmap.GetBitmap(1, 0, 1, 0), 1, 3));
            int i = B.LightmapIndex(1, 3); // no such palette: grey
            // With 5 as the third argument no palette exists, so the index itself becomes R, G and
            // B of an opaque grey.
            Assert.Equal(System.Drawing.Color.FromArgb(255, i, i, i).ToArgb(), Pixel(lightmap.GetBitmap(0, 0, 5, 0), 1, 3));
        }

        [Fact]
        public void ExternalRawIsReadFromTheSharedMapOrIsBlank()
        {
            Map m = Open();
            // BitmShared's raw data is read from the map named by MPSharedFilename.
            Assert.Equal(B.SharedPixel, Pixel(new Bitm(m, B.Id(B.BitmShared)).GetBitmap(0, 0, 0, 0), 2, 2));
            m.Prefs.MPSharedFilename = shared + ".missing";
            System.Drawing.Bitmap b = new Bitm(m, B.Id(B.BitmShared)).GetBitmap(0, 0, 0, 0);
            // When that file is missing, GetBitmap still returns a 4x4 bitmap, with pixels of 0
            // (transparent black).
            Assert.Equal(new[] { 4, 4, 0 }, new[] { b.Width, b.Height, Pixel(b, 2, 2) });
        }

        [Fact]
        public void WriteNewShaderIdentWritesThisShadersEntry()
        {
            Map m = Open(true);
            // WriteNewShaderIdent(from, to) rewrites an entry only when it holds from; entry 0
            // holds ShadOpaque, so it changes in memory at once.
            m.SBSP.Shaders[0].WriteNewShaderIdent(B.Id(B.ShadOpaque), B.Id(B.ShadTransparent));
            m.SBSP.Shaders[1].WriteNewShaderIdent(B.Id(B.ShadOpaque), B.Id(B.ShadTransparent)); // entry holds another: unchanged
            Assert.Equal(B.Id(B.ShadTransparent), m.SBSP.Shaders[0].Identity);
            // Reopening shows the change reached the file, and entry 0 now takes the transparent
            // shader's alpha type.
            m = Open(true);
            Assert.Equal(new[] { B.Id(B.ShadTransparent), B.Id(B.ShadAlphaTest), B.Id(B.ShadTransparent) }, m.SBSP.Shaders.Select(h => h.Identity));
            Assert.Equal(Shad.AlphaType.AlphaBlend, m.SBSP.Shaders[0].Alpha);
        }

        [Fact]
        public void WriteNewBitmapIdentRepointsTheSlotForEverySharer()
        {
            Map m = Open(true);
            // Entry 2 is pointed at ShadOpaque first, so it shares entry 0's shader tag.
            m.SBSP.Shaders[2].WriteNewShaderIdent(B.Id(B.ShadTransparent), B.Id(B.ShadOpaque));
            // Slot 0 of that shared tag now names BitmDxt1; the change is in the shader tag, so
            // entry 2 shows it after reopening.
            m.SBSP.Shaders[0].WriteNewBitmapIdent(0, B.Id(B.BitmDxt1));
            m = Open(true);
            Assert.Equal(unchecked((int)0xFFFF0000), Pixel(m.SBSP.Shaders[2].MainBitm.Texture.Bitmap, 0, 0));
            // The panel's info for ShadOpaque lists its four slots in this order with their tag
            // identities, and Main now reads as DXT1 with one level of detail.
            Shad.ShaderEditPanelTextureItem[] items = Shad.GetShaderInfoForShaderEditPanel(m, B.Id(B.ShadOpaque));
            Assert.Equal(new[] { "Main", "Bump map", "Detail map", "Cube map" }, items.Select(i => i.DisplayName));
            Assert.Equal(new[] { B.BitmDxt1, B.BitmDxt1, B.BitmShared, B.BitmArgb }.Select(B.Id), items.Select(i => i.ShaderTextureInfo.TagIdentity));
            Assert.Equal(new object[] { "DXT1", 1 }, new object[] { items[0].ShaderTextureInfo.BitmInfo.bitmFormat.ToString(), items[0].ShaderTextureInfo.GetLODCount(m) });
        }

        [Fact]
        public void ExtractAsDDSWritesHeaderAndRawData()
        {
            string dds = file + ".dds";
            // The DDS file is a 4-byte magic, a 124-byte header, then the raw data.
            new Bitm(Open(), B.Id(B.BitmArgb)).ExtractAsDDS(0, 0, 0, 0, dds);
            byte[] d = File.ReadAllBytes(dds), map = File.ReadAllBytes(file);
            Func<int, int> at = o => BitConverter.ToInt32(d, o);
            // The pitch at 20 is 16 (4 pixels of 4 bytes). Flags 0x41 mark RGB with alpha, with 32
            // bits per pixel and A8R8G8B8 masks, and 0x1000 is the texture caps bit.
            Assert.Equal(new[] { 0x20534444, 124, 4, 4, 16, 32, 0x41, 32, 0xFF0000, 0xFF00, 0xFF, unchecked((int)0xFF000000), 0x1000 }, new[] { 0, 4, 12, 16, 20, 76, 80, 88, 92, 96, 100, 104, 108 }.Select(at)); // "DDS ", header
            // The bytes after the 128-byte header are the map's 64 raw bytes (4 x 4 pixels x 4
            // bytes), unchanged.
            Assert.Equal(map.Skip(B.BitmapRaw[B.BitmArgb]).Take(64), d.Skip(128));
            new Bitm(Open(), B.Id(B.BitmDxt1)).ExtractAsDDS(0, 0, 0, 0, dds);
            d = File.ReadAllBytes(dds);
            // DXT1 writes the linear size 8, one 4x4 block, with the FOURCC flag 0x4, so the file
            // is 128 + 8 = 136 bytes.
            Assert.Equal(new[] { 8, 0x4, 0x31545844, 136 }, new[] { at(20), at(80), at(84), d.Length }); // linear size, FOURCC "DXT1"
        }

        [Fact]
        public void InjectDDSReplacesMatchingDataOnly()
        {
            string dds = file + ".dds", dxt = file + ".dxt.dds";
            Map m = Open();
            new Bitm(m, B.Id(B.BitmDxt1)).ExtractAsDDS(0, 0, 0, 0, dxt);
            Bitm argb = new Bitm(m, B.Id(B.BitmArgb));
            argb.ExtractAsDDS(0, 0, 0, 0, dds);
            byte[] before = File.ReadAllBytes(file);
            // A DDS in another format is refused, and the returned message names the format.
            Assert.Contains("format", argb.InjectDDS(argb.Bitmaps[0], dxt));
            // Keeping 130 bytes leaves 2 bytes of data, which is refused with a message about
            // bytes.
            File.WriteAllBytes(dds + "2", File.ReadAllBytes(dds).Take(130).ToArray());
            Assert.Contains("bytes", argb.InjectDDS(argb.Bitmaps[0], dds + "2"));
            // Neither refusal touched the map file.
            Assert.Equal(before, File.ReadAllBytes(file));
            byte[] green = File.ReadAllBytes(dds);
            // Every 4-byte pixel after the header becomes opaque green.
            for (int i = 128; i < green.Length; i += 4) BitConverter.GetBytes(unchecked((int)0xFF00FF00)).CopyTo(green, i);
            File.WriteAllBytes(dds, green);
            // The one-argument InjectDDS asks the static ChooseDDSFile hook for its path. The hook
            // is swapped and put back in finally so later tests get the original.
            Func<string> ask = Bitm.ChooseDDSFile;
            Bitm.ChooseDDSFile = () => dds;
            try { argb.InjectDDS(argb.Bitmaps[0]); } finally { Bitm.ChooseDDSFile = ask; }
            Assert.Equal(unchecked((int)0xFF00FF00), Pixel(new Bitm(Open(), B.Id(B.BitmArgb)).GetBitmap(0, 0, 0, 0), 3, 3));
            Bitm external = new Bitm(m, B.Id(B.BitmShared)); // the same data over the shared map's copy
            // For raw data held in the shared map, a successful inject returns null and writes
            // into the shared map at SharedRawOffset.
            Assert.Null(external.InjectDDS(external.Bitmaps[0], dds));
            Assert.Equal(green.Skip(128), File.ReadAllBytes(shared).Skip(B.SharedRawOffset).Take(64));
        }
        [Fact]
        public void AppendBitmapRawInternalisesAndKeepsEverythingElseInStep()
        {
            Map m = Open();
            m.Prefs.MPSharedFilename = shared + ".missing";
            byte[] before = File.ReadAllBytes(file);
            // With the shared map missing, AppendBitmapRaw throws FileNotFoundException and leaves
            // the map file as it was.
            Assert.Throws<FileNotFoundException>(() => new Bitm(m, B.Id(B.BitmShared)).AppendBitmapRaw());
            Assert.Equal(before, File.ReadAllBytes(file));
            m.Prefs.MPSharedFilename = shared;
            new Bitm(m, B.Id(B.BitmShared)).AppendBitmapRaw();
            m = Open(true);
            m.Prefs.MPSharedFilename = shared + ".missing";
            // Copying the raw data in grows the file by 512 bytes, and the index moves by the same
            // amount.
            Assert.Equal(new[] { B.FileLength + 512, B.IndexOffset + 512 }, new[] { (int)new FileInfo(file).Length, m.Header.IndexOffset });
            Bitm b = new Bitm(m, B.Id(B.BitmShared));
            // The raw data lands where bitmap raw data used to end, the offset
            // GetNextAvailableInjectOffset gives for bitmaps.
            Assert.Equal(B.BitmapRawEnd, b.Bitmaps[0].RawOffsets[0]); // internal: no location bits
            // It decodes with the shared map still missing, so the data now comes from this map.
            Assert.Equal(B.SharedPixel, Pixel(b.GetBitmap(0, 0, 0, 0), 1, 1));
            // The bitmap and lightmap data already in the map still decode after the insert.
            Assert.Equal(B.ArgbPixel(3, 1), Pixel(new Bitm(m, B.Id(B.BitmArgb)).GetBitmap(0, 0, 0, 0), 3, 1));
            Assert.Equal(B.PaletteColor(0, B.LightmapIndex(2, 1)), Pixel(m.SBSP.BSPLtmpBitmaps[0], 2, 1));
            byte[] after = File.ReadAllBytes(file);
            for (int t = 0; t < B.TagCount; t++)
            {
                // Tags with no meta are skipped, and every other tag must have moved by 512.
                int o = B.MetaOffset[t], n = B.MetaSize[t], shift = m.Tags.TagsList[t].MetaOffset - o;
                if (n == 0) continue;
                Assert.Equal(512, shift);
                byte[] was = before.Skip(o).Take(n).ToArray();
                // The only change inside any meta is BitmShared's entry raw offset (entry + 28),
                // which now holds BitmapRawEnd.
                if (t == B.BitmShared) BitConverter.GetBytes(B.BitmapRawEnd).CopyTo(was, B.BitmapEntries[t] - o + 28);
                Assert.Equal(was, after.Skip(o + shift).Take(n));
            }
            // Everything before the insertion point is unchanged except two header ints, bytes 8
            // to 11 and 16 to 19.
            Assert.Equal(before.Take(B.BitmapRawEnd), after.Take(B.BitmapRawEnd).Select((v, i) => (i >= 8 && i < 12) || (i >= 16 && i < 20) ? before[i] : v));
        }
    }

    /// <summary>The shader edits through the shader panel as Form1 joins it: the built map opened in the viewer,
    /// the panel showing a BSP shader as a click shows it, its controls clicked; then the map reopened.</summary>
    [Collection("GUI")]
    public class ShaderPanelTests
    {
        /// <summary>
        /// Set by Panel to the map and shared map it built, so a test can reopen or read them
        /// afterwards.
        /// </summary>
        string file, shared;

        /// <summary>The viewer in Viewing on a fresh built map, the panel showing BSP shader entry shader.</summary>
        Viewer Panel(int shader)
        {
            // Each call makes a fresh viewer and fresh map files under one GUID-based name.
            Viewer v = new Viewer();
            string path = Path.Combine(Path.GetTempPath(), "prophet_" + Guid.NewGuid().ToString("N"));
            v.Map.Prefs.MPSharedFilename = shared = B.BuildSharedMap(path + ".shared"); // else loading asks for it
            v.Open(file = B.Build(path + ".map"));
            v.Form.ShowShaderEditPanel(shader);
            return v;
        }

        /// <summary>
        /// Reads a private member of the panel by name through Viewer.Get; Text then reads a
        /// label's textData.
        /// </summary>
        static object Get(Viewer v, string name) { return Viewer.Get(v.Form.ShaderEditPanel, name); }
        static string Text(Viewer v, string label) { return (string)Viewer.Get(Get(v, label), "textData"); }
        /// <summary>
        /// The combo box's itemList in order, as the texts it shows.
        /// </summary>
        static string[] Items(Viewer v, string box) { return ((MDXUtilityToolkit.ComboBox)Get(v, box)).itemList.Cast<ComboBoxItem>().Select(i => i.ItemText).ToArray(); }

        /// <summary>Clicks the panel's control at its centre; for a combo box, then the open list's row of item.</summary>
        static void Click(Viewer v, string control, string item = null)
        {
            // Control rectangles are relative to the panel, so the panel's location is added to
            // reach form coordinates.
            Point at = v.Form.ShaderEditPanel.Location;
            Rectangle r = (Rectangle)Viewer.Get(Get(v, control), "boundingBox");
            v.Click(at.X + r.X + r.Width / 2, at.Y + r.Y + r.Height / 2);
            if (item == null) return;
            // The open list shows at most 10 rows, and DropdownRect's height is split evenly among
            // them.
            int row = Array.IndexOf(Items(v, control), item), rows = Math.Min(10, Items(v, control).Length);
            Assert.NotEqual(-1, row);
            r = (Rectangle)Viewer.Get(Get(v, control), "DropdownRect");
            // Clicks the middle of the row at Y + (2 x row + 1) x Height / rows / 2. With 4 items,
            // a height of 80 and row 2, that is Y + 5 x 80 / 4 / 2 = Y + 50, the middle of the
            // third 20-pixel row.
            v.Click(at.X + r.X + r.Width / 2, at.Y + r.Y + (2 * row + 1) * r.Height / rows / 2);
        }

        [Fact]
        public void ListsTagsByPathOnceAndShowsTheSlot()
        {
            using (Viewer v = Panel(0))
            {
                v.Form.ShaderEditPanel.SEP_ReloadComboBoxes(); // as when another map is opened
                v.Form.ShowShaderEditPanel(0);
                // Each tag is listed once even after the lists are reloaded, shaders and bitmaps
                // in this order.
                Assert.Equal(new[] { B.ShadAlphaTest, B.ShadOpaque, B.ShadTransparent }.Select(t => B.Paths[t]), Items(v, "shaderComboBox"));
                Assert.Equal(new[] { B.BitmLightmap, B.BitmArgb, B.BitmDxt1, B.BitmShared }.Select(t => B.Paths[t]), Items(v, "tagComboBox"));
                Assert.Equal(new[] { "Main", "Bump map", "Detail map", "Cube map" }, Items(v, "textureComboBox"));
                Assert.Equal(new[] { "Size: 4x4", "Format: A8R8G8B8", "Base MipMap Count: 0", "Levels Of Detail: 1", "Location: Internal" },
                    new[] { "SizeLabel", "FormatLabel", "BaseMipMapCountLabel", "LevelsOfDetailLabel", "LocationLabel" }.Select(l => Text(v, l)));
                // The preview: the 4x4 bitmap stretched over 180x180 from (20, 130), pixel (1, 2) in the middle of its cell.
                Assert.Equal(B.ArgbPixel(1, 2), ShaderTests.Pixel(v.Frame(), 20 + 45 + 22, 130 + 90 + 22));
            }
        }

        [Fact]
        public void ChoosingAShaderWritesTheBspEntryAndReadsItIn()
        {
            using (Viewer v = Panel(0))
            {
                // Picking ShadTransparent for entry 0 writes the BSP's shader entry and loads it
                // at once, so its alpha, texture and slot list follow the new shader.
                Click(v, "shaderComboBox", B.Paths[B.ShadTransparent]);
                Assert.Equal(Shad.AlphaType.AlphaBlend, v.Map.SBSP.Shaders[0].Alpha);
                Assert.Equal(B.SharedPixel, ShaderTests.Pixel(v.Map.SBSP.Shaders[0].MainBitm.Texture.Bitmap, 1, 1));
                Assert.Equal(new[] { "Main", "Cube map" }, Items(v, "textureComboBox"));
                // Reopening reads entry 0 as ShadTransparent from the file, with the other entries
                // unchanged.
                Map m = ShaderTests.Open(file, shared, true);
                Assert.Equal(new[] { B.ShadTransparent, B.ShadAlphaTest, B.ShadTransparent }.Select(B.Id), m.SBSP.Shaders.Select(h => h.Identity));
            }
        }

        [Fact]
        public void ChoosingABitmapWritesTheShaderTagAndItsSharersFollow()
        {
            int red = unchecked((int)0xFFFF0000); // BitmDxt1's pixel (0, 0)
            using (Viewer v = Panel(2))
            {
                Click(v, "shaderComboBox", B.Paths[B.ShadOpaque]); // the perm's entry now shares entry 0's tag
                v.Form.ShowShaderEditPanel(0);
                // Choosing BitmDxt1 for entry 0's Main slot writes the shared shader tag, so entry
                // 2's texture changes in memory too.
                Click(v, "tagComboBox", B.Paths[B.BitmDxt1]);
                Assert.Equal(red, ShaderTests.Pixel(v.Map.SBSP.Shaders[2].MainBitm.Texture.Bitmap, 0, 0));
                Assert.Equal("Format: DXT1", Text(v, "FormatLabel"));
                Map m = ShaderTests.Open(file, shared, true);
                Assert.Equal(new[] { red, red }, new[] { 0, 2 }.Select(i => ShaderTests.Pixel(m.SBSP.Shaders[i].MainBitm.Texture.Bitmap, 0, 0)));
                // A slot that names no bitmap stays empty when a tag is picked for it.
                using (FileStream fs = File.OpenWrite(file))
                {
                    // Writes -1 at ShadOpaque's meta + 92 on disk; File.OpenWrite leaves the rest
                    // of the file in place.
                    fs.Position = B.MetaOffset[B.ShadOpaque] + 40 + 40 + 12;
                    fs.Write(BitConverter.GetBytes(-1), 0, 4);
                }
                v.Form.ShowShaderEditPanel(0);
                Click(v, "textureComboBox", "Bump map");
                Click(v, "tagComboBox", B.Paths[B.BitmArgb]);
                // Picking a tag leaves that slot showing Size: Null.
                Assert.Equal("Size: Null", Text(v, "SizeLabel"));
            }
        }

        [Fact]
        public void ExportSavesTheSlotsBitmapAsDds()
        {
            using (Viewer v = Panel(0))
            {
                string dds = file + ".export.dds", bmp = file + ".export.bmp";
                // Answer presses Save in the dialog the click opens, giving it the path; the
                // exported data equals the map's raw bytes.
                Assert.True(v.Answer(() => Click(v, "exportBtn"), "Save", dds));
                Assert.Equal(File.ReadAllBytes(file).Skip(B.BitmapRaw[B.BitmArgb]).Take(64), File.ReadAllBytes(dds).Skip(128));
                Assert.True(v.Answer(() => Click(v, "exportBtn"), "Save", bmp, 3)); // BMP
                // The BMP reads back with the same pixel the map's bitmap has.
                using (FileStream fs = File.OpenRead(bmp)) Assert.Equal(B.ArgbPixel(3, 2), ShaderTests.Pixel(new System.Drawing.Bitmap(fs), 3, 2));
            }
        }

        [Fact]
        public void ImportWritesAMatchingDdsOverTheDataAndRefusesAnother()
        {
            using (Viewer v = Panel(0))
            {
                string dds = file + ".dds", dxt = file + ".dxt.dds";
                // One file in DXT1, which doesn't match the Main slot's A8R8G8B8, and one that
                // matches and is then filled with green.
                new Bitm(v.Map, B.Id(B.BitmDxt1)).ExtractAsDDS(0, 0, 0, 0, dxt);
                new Bitm(v.Map, B.Id(B.BitmArgb)).ExtractAsDDS(0, 0, 0, 0, dds);
                byte[] green = File.ReadAllBytes(dds), before = File.ReadAllBytes(file);
                for (int i = 128; i < green.Length; i += 4) BitConverter.GetBytes(unchecked((int)0xFF00FF00)).CopyTo(green, i);
                File.WriteAllBytes(dds, green);
                Func<string> ask = Bitm.ChooseDDSFile;
                try
                {
                    Bitm.ChooseDDSFile = () => dxt;
                    Assert.True(v.Answer(() => Click(v, "importBtn"), "OK")); // a message box says why
                    // The refused import leaves the map file untouched.
                    Assert.Equal(before, File.ReadAllBytes(file));
                    Bitm.ChooseDDSFile = () => dds;
                    // The matching file is imported with no dialog to answer.
                    Click(v, "importBtn");
                }
                finally { Bitm.ChooseDDSFile = ask; }
                // The live texture changes at once, and reopening shows the change reached the
                // file.
                Assert.Equal(unchecked((int)0xFF00FF00), ShaderTests.Pixel(v.Map.SBSP.Shaders[0].MainBitm.Texture.Bitmap, 2, 3));
                Map m = ShaderTests.Open(file, shared, true);
                Assert.Equal(unchecked((int)0xFF00FF00), ShaderTests.Pixel(m.SBSP.Shaders[0].MainBitm.Texture.Bitmap, 2, 3));
            }
        }

        [Fact]
        public void InternaliseCopiesTheSharedBitmapInAndDisablesItself()
        {
            using (Viewer v = Panel(0))
            {
                // The detail map slot names the bitmap whose raw data lies in the shared map.
                Click(v, "textureComboBox", "Detail map");
                Assert.Equal("Location: Shared", Text(v, "LocationLabel"));
                // Internalising copies that raw data into this map and marks the slot internal;
                // the button is then disabled.
                Click(v, "internBtn");
                Assert.Equal("Location: Internal", Text(v, "LocationLabel"));
                Assert.False(((MDXUtilityToolkit.Button)Get(v, "internBtn")).IsEnabled);
                Assert.Equal(B.ArgbPixel(3, 1), ShaderTests.Pixel(new Bitm(v.Map, B.Id(B.BitmArgb)).GetBitmap(0, 0, 0, 0), 3, 1)); // the live map kept in step
                Map m = ShaderTests.Open(file, shared, true);
                // With the shared map out of reach, the reopened map still decodes the copied
                // bitmap, so that data now comes from this file.
                m.Prefs.MPSharedFilename = shared + ".missing";
                Assert.Equal(RawLocation.Internal, m.SBSP.Shaders[0].DetailBitm.RawLocation);
                Assert.Equal(B.SharedPixel, ShaderTests.Pixel(new Bitm(m, B.Id(B.BitmShared)).GetBitmap(0, 0, 0, 0), 1, 1));
                Assert.Equal(B.ArgbPixel(3, 1), ShaderTests.Pixel(m.SBSP.Shaders[0].MainBitm.Texture.Bitmap, 3, 1));
                Assert.Equal(B.PaletteColor(0, B.LightmapIndex(2, 1)), ShaderTests.Pixel(m.SBSP.BSPLtmpBitmaps[0], 2, 1));
            }
        }
    }
}
