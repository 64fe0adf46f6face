using System;
using System.IO;

namespace Prophet.Tests
{
    /// <summary>
    /// Writes a small, complete map (the layout that the map code reads and writes) and the shared
    /// map that holds one bitmap's raw data. File order:
    /// header | BSP meta (sbsp, then ltmp) | BSP raw (chunk, perm chunk) | string-id 128 table |
    /// string index | strings | paths | path index | id block (globals +408) | crazy | bitmap raw |
    /// index (with slack) | meta (globals first, last tag last) | 0xCD end padding.
    /// Sections are 512-aligned. sbsp and ltmp keep offset 0 in the tag index: Sbsp.Read takes
    /// their place from the scnr declaration. Build is deterministic; it fills the offsets below.
    /// </summary>
    public static class MapBuilder
    {
        // Tag indices; a tag's identity is Id(index).
        public const int Globals = 0, Scenario = 1, Bsp = 2, Lightmap = 3, StemOpaque = 4, StemAlphaTest = 5,
            StemTransparent = 6, ShadOpaque = 7, ShadAlphaTest = 8, ShadTransparent = 9, BitmArgb = 10,
            BitmDxt1 = 11, BitmShared = 12, BitmLightmap = 13, Last = 14, TagCount = 15;
        public static readonly string[] Classes = { "matg", "scnr", "sbsp", "ltmp", "stem", "stem", "stem",
            "shad", "shad", "shad", "bitm", "bitm", "bitm", "bitm", "wgit" };
        public static readonly string[] Paths = { "globals\\globals", "scenarios\\test\\sample",
            "scenarios\\test\\sample_bsp", "scenarios\\test\\sample_bsp_lightmap",
            "shaders\\shader_templates\\opaque\\tex_bump", "shaders\\shader_templates\\alpha_test\\tex_bump_alpha_test",
            "shaders\\shader_templates\\transparent\\glass", "shaders\\test\\opaque", "shaders\\test\\alpha_test",
            "shaders\\test\\transparent", "textures\\test\\argb", "textures\\test\\dxt1", "textures\\test\\shared",
            "scenarios\\test\\sample_bsp_lightmap_bitmaps", "ui\\test\\last" };
        public static int Id(int index) { return unchecked((int)0xE1740000) + index * 0x10001; }

        /// <summary>String ids: index in the low 16 bits, length in the top 8.</summary>
        public static readonly string[] Strings = { "default", "base_map", "bump_map", "detail_map", "environment_map", "test_material" };
        public static int StringId(int i) { return (Strings[i].Length << 24) | i; }

        /// <summary>Shader parameters: {string index, bitm tag} per shad tag (7, 8, 9), in block order.</summary>
        public static readonly int[][,] ShaderParams = {
            new[,] { { 1, BitmArgb }, { 2, BitmDxt1 }, { 3, BitmShared }, { 4, BitmArgb } },
            new[,] { { 1, BitmDxt1 } },
            new[,] { { 1, BitmShared }, { 4, BitmArgb } } };
        /// <summary>sbsp shader block: entry i names shad tag ShadOpaque + i. The BSP chunk uses 0 and 1, the perm 2.</summary>
        public const int ShaderCount = 3;

        // Geometry. BSP chunk 0: a quad of two triangles, submesh 0 (indices 0-2, shader 0) and
        // submesh 1 (indices 3-5, shader 1). Normals (0,0,1), except vertex 1: (-1,0,0).
        // Lightmap UVs are -1 or 1 (int16 -32768/32767). Perm chunk 0: one triangle, shader 2.
        public static readonly float[] BspVertices = { 1, 2, 3, 11, 2, 3, 11, 12, 3, 1, 12, 3 };
        public static readonly short[] BspIndices = { 0, 1, 2, 0, 2, 3 };
        public static readonly float[] PermVertices = { 0, 0, 0, 2, 0, 0, 0, 2, 0 };
        public static readonly float[] PlacementPosition = { 100, 200, 300 };
        public const int NormalUp = 511 << 22, NormalMinusX = 1 << 10, BinormalX = 1023, TangentY = 1023 << 11;

        /// <summary>A8R8G8B8 4x4 bitmap (BitmArgb): pixel (x, y) is ARGB(255, 60x, 60y, 200), stored B,G,R,A.</summary>
        public static int ArgbPixel(int x, int y) { return unchecked((int)0xFF000000) | (60 * x << 16) | (60 * y << 8) | 200; }
        /// <summary>DXT1 4x4 (BitmDxt1): colour0 red (0xF800), colour1 blue (0x001F); row y uses index y.</summary>
        public static readonly byte[] Dxt1Block = { 0x00, 0xF8, 0x1F, 0x00, 0x00, 0x55, 0xAA, 0xFF };
        /// <summary>The shared map's bitmap (BitmShared, A8R8G8B8 4x4): every pixel this colour.</summary>
        public const int SharedPixel = unchecked((int)0xFF112233);
        public const int SharedRawOffset = 2048, SharedPointer = unchecked((int)0x80000000) | SharedRawOffset;
        /// <summary>A cluster raw entry of the sbsp lies in the shared map (Shared bits) and never moves.</summary>
        public const int SharedClusterPointer = unchecked((int)0x80001000);
        /// <summary>Lightmap bitm: entry 0 P8 4x4 (BSP chunk 0, palette 0), entry 1 P8_BUMP 4x4 (perm
        /// placement 0, palette 1); the byte at (x, y) is LightmapIndex(x, y).</summary>
        public static int LightmapIndex(int x, int y) { return 16 * y + 4 * x + 1; }
        /// <summary>ltmp palette p, entry k: bytes R,G,B,A as ARGB.</summary>
        public static int PaletteColor(int p, int k) { return p == 0 ? unchecked((int)0xFF000080) | (k << 16) | ((255 - k) << 8) : unchecked((int)0xFF000040) | ((255 - k) << 16) | (k << 8); }

        public const int PrimaryConstant = 0x10000020, VirtualBase = 0x10000000, BspVirtualBase = 0x20000000;

        // File offsets, filled by Build (the same every time).
        public static int BspMetaOffset, BspMetaSize, LightmapMetaOffset, PalettesOffset, BspRawOffset, PermRawOffset, BspRawSize, PermRawSize;
        public static int IdBlockOffset, CrazyOffset, IndexOffset, IndexSize, MetaStart, SecondaryMagic, FileLength;
        public static int BitmapRawEnd, BspChunkEntry, PermChunkEntry, ClusterRawEntry, Declaration;
        public static readonly int[] MetaOffset = new int[TagCount], MetaSize = new int[TagCount];
        /// <summary>File offset of the first 116-byte bitmap entry of each bitm tag.</summary>
        public static readonly int[] BitmapEntries = new int[TagCount];
        /// <summary>File offset of each bitmap's LOD 0 raw data (index by tag; lightmap entry 1 in LightmapBumpRaw).</summary>
        public static readonly int[] BitmapRaw = new int[TagCount];
        public static int LightmapBumpRaw;

        static byte[] buf;
        static void I32(int p, int v) { Array.Copy(BitConverter.GetBytes(v), 0, buf, p, 4); }
        static void I16(int p, int v) { buf[p] = (byte)v; buf[p + 1] = (byte)(v >> 8); }
        static void F32(int p, float v) { Array.Copy(BitConverter.GetBytes(v), 0, buf, p, 4); }
        static void Text(int p, string s) { for (int i = 0; i < s.Length; i++) buf[p + i] = (byte)s[i]; }
        static void Class(int p, string c) { for (int i = 0; i < 4; i++) buf[p + i] = (byte)c[3 - i]; }
        static int Align(int p) { return (p + 511) / 512 * 512; }
        static int M(int p) { return p + SecondaryMagic; }
        static int B(int p) { return p - BspMetaOffset + BspVirtualBase; }

        /// <summary>
        /// Writes the map to path and returns path. twoBsps: the Last tag is an sbsp too, named by
        /// a second scnr declaration that shares the first one's meta and lightmap.
        /// </summary>
        public static string Build(string path, bool twoBsps = false)
        {
            lock (typeof(MapBuilder))
            {
                buf = new byte[1 << 17];
                Layout(twoBsps);
                File.WriteAllBytes(path, Slice(buf, 0, FileLength));
                return path;
            }
        }

        /// <summary>
        /// Saves sample.map (the file the README names for trying the program) and shared.map in the
        /// test output folder and returns the path of sample.map.
        /// </summary>
        public static string SaveSample()
        {
            BuildSharedMap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shared.map"));
            return Build(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.map"));
        }

        /// <summary>Writes the shared map holding BitmShared's raw data (at SharedRawOffset) and returns path.</summary>
        public static string BuildSharedMap(string path)
        {
            byte[] b = new byte[SharedRawOffset + 512];
            Array.Copy(new byte[] { (byte)'d', (byte)'a', (byte)'e', (byte)'h' }, b, 4);
            Array.Copy(BitConverter.GetBytes(b.Length), 0, b, 8, 4);
            for (int i = 0; i < 16; i++) Array.Copy(BitConverter.GetBytes(SharedPixel), 0, b, SharedRawOffset + 4 * i, 4);
            File.WriteAllBytes(path, b);
            return path;
        }

        static byte[] Slice(byte[] a, int o, int n) { byte[] r = new byte[n]; Array.Copy(a, o, r, 0, n); return r; }

        static void Layout(bool twoBsps)
        {
            // BSP meta block: sbsp header (588 bytes read), its blocks, then the ltmp meta.
            int p = BspMetaOffset = 2048;
            int sbsp = p; p += 592;
            int chunk = p; p += 176;
            int chunkDesc = p; p += 6 * 16;
            int perm = p; p += 200;
            int permDesc = p; p += 6 * 16;
            int placement = p; p += 88;
            int shaders = p; p += ShaderCount * 32;
            int cluster = p; p += 24;
            int clusterRaw = p; p += 44;
            int ltmp = LightmapMetaOffset = p; p += 136;
            int group = p; p += 96;
            int palettes = PalettesOffset = p; p += 2 * 1024;
            int bspLm = p; p += 4;
            int permLm = p; p += 4;
            BspMetaSize = p - sbsp;
            BspChunkEntry = chunk; PermChunkEntry = perm; ClusterRawEntry = clusterRaw;

            I32(sbsp + 8, B(ltmp));
            I32(sbsp + 172, 1); I32(sbsp + 176, B(chunk));
            I32(sbsp + 180, ShaderCount); I32(sbsp + 184, B(shaders));
            I32(sbsp + 328, 1); I32(sbsp + 332, B(perm));
            I32(sbsp + 336, 1); I32(sbsp + 340, B(placement));
            I32(sbsp + 580, 1); I32(sbsp + 584, B(cluster));
            I32(cluster + 16, 1); I32(cluster + 20, B(clusterRaw));
            I32(clusterRaw, SharedClusterPointer); I32(clusterRaw + 4, 256);
            for (int i = 0; i < ShaderCount; i++) { Class(shaders + i * 32 + 8, "shad"); I32(shaders + i * 32 + 12, Id(ShadOpaque + i)); }

            // Placement: scale 1, identity rotation, translation, perm chunk 0.
            F32(placement, 1); F32(placement + 4, 1); F32(placement + 20, 1); F32(placement + 36, 1);
            for (int i = 0; i < 3; i++) F32(placement + 40 + 4 * i, PlacementPosition[i]);
            I16(placement + 52, 0);

            I32(ltmp + 128, 1); I32(ltmp + 132, B(group));
            I32(group + 8, 2); I32(group + 12, B(palettes));
            Class(group + 24, "bitm"); I32(group + 28, Id(BitmLightmap));
            I32(group + 40, 1); I32(group + 44, B(bspLm));
            I32(group + 72, 1); I32(group + 76, B(permLm));
            for (int pl = 0; pl < 2; pl++)
                for (int k = 0; k < 256; k++)
                {
                    int c = PaletteColor(pl, k), q = palettes + pl * 1024 + k * 4;
                    buf[q] = (byte)(c >> 16); buf[q + 1] = (byte)(c >> 8); buf[q + 2] = (byte)c; buf[q + 3] = (byte)(c >> 24);
                }
            I16(bspLm, 0); I16(bspLm + 2, 0);
            I16(permLm, 1); I16(permLm + 2, 1);

            // BSP raw.
            p = BspRawOffset = Align(p);
            BspRawSize = Chunk(chunk, chunkDesc, p, BspVertices, BspIndices, new[,] { { 0, 0, 3 }, { 1, 3, 3 } }, 1);
            p = PermRawOffset = Align(p + BspRawSize);
            PermRawSize = Chunk(perm, permDesc, p, PermVertices, new short[] { 0, 1, 2 }, new[,] { { 2, 0, 3 } }, -1);
            p = Align(p + PermRawSize);

            // String ids: the 128 table, the index, the strings.
            int st128 = p; p = Align(p + Strings.Length * 128);
            int stIndex = p; p = Align(p + Strings.Length * 4);
            int st = p, stSize = 0;
            for (int i = 0; i < Strings.Length; i++)
            {
                Text(st128 + i * 128, Strings[i]);
                I32(stIndex + i * 4, stSize);
                Text(st + stSize, Strings[i]);
                stSize += Strings[i].Length + 1;
            }
            p = Align(st + stSize);

            // Paths and their index, each padded to 512.
            int ft = p, ftSize = 0, ftIndex;
            for (int i = 0; i < TagCount; i++) { Text(ft + ftSize, Paths[i]); ftSize += Paths[i].Length + 1; }
            p = ftIndex = Align(ft + ftSize);
            for (int i = 0, o = 0; i < TagCount; o += Paths[i].Length + 1, i++) I32(ftIndex + i * 4, o);
            p = IdBlockOffset = Align(p + TagCount * 4);
            for (int i = 0; i < 512; i += 4) I32(p + i, 0x600D0000 + i);
            p = CrazyOffset = p + 512;
            Text(p, "crazy");
            p += 512;

            // Bitmap raw (internal).
            BitmapRaw[BitmArgb] = p;
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) I32(p + 16 * y + 4 * x, ArgbPixel(x, y));
            p += 512;
            BitmapRaw[BitmDxt1] = p;
            Array.Copy(Dxt1Block, 0, buf, p, 8);
            p += 512;
            BitmapRaw[BitmShared] = SharedPointer;
            BitmapRaw[BitmLightmap] = p; LightmapBumpRaw = p + 512;
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) { buf[p + 4 * y + x] = (byte)LightmapIndex(x, y); buf[p + 512 + 4 * y + x] = (byte)LightmapIndex(x, y); }
            p += 1024;
            BitmapRawEnd = p;

            // Meta sizes, then the index.
            int[] shadSize = { 200, 80, 120 };
            for (int i = 0; i < TagCount; i++)
                MetaSize[i] = Classes[i] == "stem" ? 32 : Classes[i] == "shad" ? shadSize[i - ShadOpaque] : Classes[i] == "bitm" ? (i == BitmLightmap ? 76 + 232 : 76 + 116) : 0;
            MetaSize[Globals] = 768; MetaSize[Scenario] = 588 + 2 * 68; MetaSize[Last] = 48;
            string[] types = { "matg", "scnr", "sbsp", "ltmp", "stem", "shad", "bitm", "wgit" };
            IndexOffset = p;
            IndexSize = Align(32 + types.Length * 12 + TagCount * 16 + 64);
            MetaStart = IndexOffset + IndexSize;
            SecondaryMagic = VirtualBase - MetaStart;
            int tagInfos = IndexOffset + 32 + types.Length * 12;
            I32(IndexOffset, PrimaryConstant);
            I32(IndexOffset + 4, types.Length);
            I32(IndexOffset + 8, PrimaryConstant + types.Length * 12);
            I32(IndexOffset + 12, Id(Scenario));
            I32(IndexOffset + 16, Id(Globals));
            I32(IndexOffset + 24, TagCount);
            Class(IndexOffset + 28, "tags");
            for (int i = 0; i < types.Length; i++) { Class(IndexOffset + 32 + i * 12, types[i]); Text(IndexOffset + 36 + i * 12, "ÿÿÿÿÿÿÿÿ"); }
            p = MetaStart;
            for (int i = 0; i < TagCount; i++)
            {
                int e = tagInfos + i * 16;
                Class(e, twoBsps && i == Last ? "sbsp" : Classes[i]); I32(e + 4, Id(i));
                if (MetaSize[i] == 0) { MetaOffset[i] = 0; continue; }
                MetaOffset[i] = p; I32(e + 8, M(p)); I32(e + 12, MetaSize[i]);
                p += MetaSize[i];
            }
            int end = p;

            // globals: +408 eight pointer pairs (28 apart) into the id block, +756 the last tag's identity.
            int g = MetaOffset[Globals];
            for (int i = 0; i < 8; i++) { I32(g + 408 + i * 28, IdBlockOffset + 64 * i); I32(g + 412 + i * 28, IdBlockOffset + 64 * i + 32); }
            I32(g + 756, Id(Last));

            // scnr: +528 one BSP declaration (68 bytes) at +588 (two with twoBsps: the offsets
            // above stay the same for either map).
            int s = MetaOffset[Scenario], d = Declaration = s + 588;
            I32(s + 528, twoBsps ? 2 : 1); I32(s + 532, M(d));
            I32(d, BspMetaOffset); I32(d + 4, BspMetaSize); I32(d + 8, BspVirtualBase);
            Class(d + 16, "sbsp"); I32(d + 20, Id(Bsp)); Class(d + 24, "ltmp"); I32(d + 28, Id(Lightmap));
            if (twoBsps) { Array.Copy(buf, d, buf, d + 68, 68); I32(d + 68 + 20, Id(Last)); }

            // stem: pattern bytes, no pointers.
            for (int i = StemOpaque; i <= StemTransparent; i++)
                for (int j = 0; j < 32; j++) buf[MetaOffset[i] + j] = (byte)(i * 16 + j);

            // shad (the layout in Shad): template, material name, parameters at +40.
            for (int i = 0; i < 3; i++)
            {
                int m = MetaOffset[ShadOpaque + i];
                int[,] ps = ShaderParams[i];
                Class(m, "stem"); I32(m + 4, Id(StemOpaque + i));
                I32(m + 8, StringId(5));
                I32(m + 24, ps.GetLength(0)); I32(m + 28, M(m + 40));
                for (int j = 0; j < ps.GetLength(0); j++)
                {
                    int q = m + 40 + j * 40;
                    I32(q, StringId(ps[j, 0]));
                    Class(q + 8, "bitm"); I32(q + 12, Id(ps[j, 1]));
                    F32(q + 16, 1);
                }
            }

            // bitm: +68 bitmap block at +76, 116-byte entries.
            Bitmap(BitmArgb, 0, 4, 11, BitmapRaw[BitmArgb], 64);
            Bitmap(BitmDxt1, 0, 4, 14, BitmapRaw[BitmDxt1], 8);
            Bitmap(BitmShared, 0, 4, 11, SharedPointer, 64);
            Bitmap(BitmLightmap, 0, 4, 18, BitmapRaw[BitmLightmap], 16);
            Bitmap(BitmLightmap, 1, 4, 17, LightmapBumpRaw, 16);

            // Last tag: a block pointing into itself, its own identity, then data.
            int l = MetaOffset[Last];
            I32(l, 1); I32(l + 4, M(l + 16)); I32(l + 8, Id(Last));
            for (int j = 16; j < 48; j++) buf[l + j] = (byte)(0xA0 + j);

            // End padding as Tags.Append writes it, counted in MetaSize.
            int align = 512 - end % 512;
            align += align == 512 ? 512 : 1024;
            for (int i = end; i < end + align; i++) buf[i] = 0xCD;
            FileLength = end + align;

            Text(0, "daeh"); I32(4, 8); I32(8, FileLength);
            I32(16, IndexOffset); I32(20, IndexSize); I32(24, FileLength - MetaStart); I32(28, FileLength - MetaStart);
            I32(344, CrazyOffset);
            I32(352, st128); I32(356, Strings.Length); I32(360, stSize); I32(364, stIndex); I32(368, st);
            I32(704, TagCount); I32(708, ft); I32(712, ftSize); I32(716, ftIndex);
            Text(2044, "toof");
        }

        static void Bitmap(int tag, int n, int size, int format, int raw, int rawSize)
        {
            int m = MetaOffset[tag];
            I32(m + 68, tag == BitmLightmap ? 2 : 1); I32(m + 72, M(m + 76));
            int e = m + 76 + n * 116;
            if (n == 0) BitmapEntries[tag] = e;
            Class(e, "bitm"); I16(e + 4, size); I16(e + 6, size); I16(e + 8, 1); I16(e + 12, format);
            for (int k = 0; k < 6; k++) { I32(e + 28 + 4 * k, k == 0 ? raw : -1); I32(e + 52 + 4 * k, k == 0 ? rawSize : 0); }
        }

        /// <summary>
        /// Writes a raw geometry chunk at raw (header of 120 bytes, IndiceCount at +40) and its
        /// 176/200-byte entry and info descriptors: submeshes (72 bytes each), indices, positions,
        /// UVs (x/10, y/10), normals (normal, binormal, tangent), lightmap UVs. Returns the raw size.
        /// </summary>
        static int Chunk(int entry, int desc, int raw, float[] v, short[] idx, int[,] sub, int minusXVertex)
        {
            int n = v.Length / 3, subs = sub.GetLength(0), data = raw + 120;
            int[] off = new int[6], size = { subs * 72, idx.Length * 2, n * 12, n * 8, n * 12, n * 4 }, cs = { 72, 2, 0, 8, 12, 3 };
            for (int i = 1; i < 6; i++) off[i] = (off[i - 1] + size[i - 1] + 3) / 4 * 4;
            for (int i = 0; i < subs; i++) { I16(data + i * 72 + 4, sub[i, 0]); I16(data + i * 72 + 6, sub[i, 1]); I16(data + i * 72 + 8, sub[i, 2]); }
            for (int i = 0; i < idx.Length; i++) I16(data + off[1] + 2 * i, idx[i]);
            for (int i = 0; i < n; i++)
            {
                for (int c = 0; c < 3; c++) F32(data + off[2] + 12 * i + 4 * c, v[3 * i + c]);
                F32(data + off[3] + 8 * i, v[3 * i] / 10); F32(data + off[3] + 8 * i + 4, v[3 * i + 1] / 10);
                I32(data + off[4] + 12 * i, i == minusXVertex ? NormalMinusX : NormalUp);
                I32(data + off[4] + 12 * i + 4, BinormalX); I32(data + off[4] + 12 * i + 8, TangentY);
                I16(data + off[5] + 4 * i, (i == 1 || i == 2) ? 32767 : -32768);
                I16(data + off[5] + 4 * i + 2, i >= 2 ? 32767 : -32768);
            }
            Text(raw, "blkh");
            I16(raw + 40, idx.Length);
            I16(entry, n); I16(entry + 2, idx.Length / 3);
            int total = 120 + off[5] + size[5];
            I32(entry + 40, raw); I32(entry + 44, total); I32(entry + 48, 112);
            I32(entry + 56, 6); I32(entry + 60, B(desc));
            for (int i = 0; i < 6; i++) { I16(desc + i * 16 + 6, cs[i]); I32(desc + i * 16 + 8, size[i]); I32(desc + i * 16 + 12, off[i]); }
            return total;
        }
    }
}
