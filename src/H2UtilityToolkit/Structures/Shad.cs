using System;
using System.IO;
using System.Drawing;
using System.Extended;
using System.Collections.Generic;
using H2UtilityToolkit.Misc;
using Microsoft.DirectX.Direct3D;
using Texture = Microsoft.DirectX.Direct3D.Texture;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace H2UtilityToolkit.Structures
{
    /// <summary>
    /// A shader (shad) tag as one BSP shader entry uses it: its alpha mode and its texture slots.
    /// </summary>
    /// <remarks>
    /// shad meta, from the tag's meta offset (the test map builder writes the same):
    ///   +0  template tag reference: int32 class ("mets" stored back to front) + int32 identity of
    ///       the "stem" template; the template's PATH gives Alpha ("alpha_test" → AlphaTest,
    ///       "transparent" → AlphaBlend, else None)
    ///   +8  material name (string id)      +12 runtime properties block (count, pointer), unused
    ///   +20 int16 flags, int16 pad         +24 parameters block: int32 count, int32 pointer
    ///       (pointer − Index.SecondaryMagic = file offset)       +32 ... zero (40 bytes in all)
    /// parameter entry, 40 bytes: +0 name string id (low 16 bits = index into Strings.StringsList,
    ///   top 8 bits = length), +4 int16 type, +6 int16 flags, +8 bitmap tag reference (int32 class
    ///   "mtib" stored, int32 identity, -1 = none), +16 float constant, +20 three floats colour,
    ///   +32 animation block (count, pointer)
    /// </remarks>
    public class Shad
    {
        // Parameter names and the names the shader panel shows for them; ChunkIndex is the
        // parameter's index in the parameters block.
        private static readonly string[] ParameterNames = { "base_map", "bump_map", "detail_map", "environment_map" };
        private static readonly string[] DisplayNames = { "Main", "Bump map", "Detail map", "Cube map" };

        public enum AlphaType { None, AlphaBlend, AlphaTest }

        public class ShaderEditPanelTextureItem
        {
            private string __displayName__;
            private ShaderBitmapInfo __shaderTextureInfo__;

            public string DisplayName { get { return __displayName__; } set { __displayName__ = value; } }
            public ShaderBitmapInfo ShaderTextureInfo { get { return __shaderTextureInfo__; } set { __shaderTextureInfo__ = value; } }

            public ShaderEditPanelTextureItem(string displayName, ShaderBitmapInfo shaderTextureInfo)
            {
                DisplayName = displayName;
                ShaderTextureInfo = shaderTextureInfo;
            }
        }

        private Map __map__;
        private int __identity__;
        private AlphaType __alpha__;
        private ShaderBitmapInfo __mainBitm__, __bumpBitm__, __detailBitm__, __cubeBitm__;

        public Map Map { get { return __map__; } set { __map__ = value; } }
        public int Identity { get { return __identity__; } set { __identity__ = value; } }
        public AlphaType Alpha { get { return __alpha__; } set { __alpha__ = value; } }
        public ShaderBitmapInfo MainBitm { get { return __mainBitm__; } set { __mainBitm__ = value; } }
        public ShaderBitmapInfo BumpBitm { get { return __bumpBitm__; } set { __bumpBitm__ = value; } }
        public ShaderBitmapInfo DetailBitm { get { return __detailBitm__; } set { __detailBitm__ = value; } }
        public ShaderBitmapInfo CubeBitm { get { return __cubeBitm__; } set { __cubeBitm__ = value; } }

        public Shad(Map map, int identity, BitReader br, bool loadTextures)
        {
            Map = map;
            Identity = identity;
            Read(br, loadTextures);
        }

        /// <summary>
        /// Reads the shader tag of Identity. An identity that is no tag leaves Alpha None and every
        /// slot null. Only the Main texture is loaded (loadTextures): it is the one Sbsp renders.
        /// </summary>
        public void Read(BitReader br, bool loadTextures)
        {
            Alpha = AlphaType.None;
            MainBitm = BumpBitm = DetailBitm = CubeBitm = null;
            int tagIndex = Map.Tags.IndexOf(Identity);
            if (tagIndex == -1) return;

            br.BaseStream.Position = Map.Tags.TagsList[tagIndex].MetaOffset + 4;
            int templateIndex = Map.Tags.IndexOf(br.ReadInt32());
            if (templateIndex != -1)
            {
                string path = Map.Tags.TagsList[templateIndex].Path;
                if (path.Contains("alpha_test")) Alpha = AlphaType.AlphaTest;
                else if (path.Contains("transparent")) Alpha = AlphaType.AlphaBlend;
            }

            foreach (int[] p in ReadTextureParameters(Map, br, Identity))
            {
                ShaderBitmapInfo info = GetShaderBitmapInfo(Map, Map.Tags.IndexOf(p[2]), p[1], 0, 0, 0, 0, loadTextures && p[0] == 0);
                switch (p[0])
                {
                    case 0: MainBitm = info; break;
                    case 1: BumpBitm = info; break;
                    case 2: DetailBitm = info; break;
                    case 3: CubeBitm = info; break;
                }
            }
        }

        /// <summary>
        /// Frees the Main texture, the other slots' textures, and drops the slot infos.
        /// </summary>
        public void DisposeOf(bool mainTexture, bool otherTextures, bool infos)
        {
            ShaderBitmapInfo[] slots = { MainBitm, BumpBitm, DetailBitm, CubeBitm };
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null || slots[i].Texture == null || (i == 0 ? !mainTexture : !otherTextures)) continue;
                slots[i].Texture.Dispose();
                slots[i].Texture = null;
            }
            if (infos) MainBitm = BumpBitm = DetailBitm = CubeBitm = null;
        }

        /// <summary>
        /// Writes newIdent into this shader's own entry of the loaded BSP's shader block (32-byte
        /// entries, tag id at +12), only if that entry still holds oldIdent. Other entries that hold
        /// oldIdent are left alone: the panel swaps the one shader it shows, and the other Shad
        /// objects keep their identity. Sets Identity when written; the caller reads the new shader in.
        /// </summary>
        public void WriteNewShaderIdent(int oldIdent, int newIdent)
        {
            int shaderIndex = Array.IndexOf(Map.SBSP.Shaders, this);
            if (shaderIndex == -1) return;
            Sbsp.BSPDeclaration bsp = Map.SBSP.BSPDeclarations[Map.SBSP.BSPIndex];

            FileStream fs = new FileStream(Map.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);
            br.BaseStream.Position = bsp.MetaOffset + 184;
            int entry = br.ReadInt32() - bsp.Magic + shaderIndex * 32 + 12;
            br.BaseStream.Position = entry;
            if (br.ReadInt32() == oldIdent)
            {
                bw.BaseStream.Position = entry;
                bw.Write(newIdent);
                Identity = newIdent;
            }
            fs.Close();
        }

        /// <summary>
        /// Points parameter chunkIndex of this shader tag at the bitmap tag tagIdentity. Every BSP
        /// shader entry that uses this shader tag sees the change.
        /// </summary>
        public void WriteNewBitmapIdent(int chunkIndex, int tagIdentity)
        {
            int tagIndex = Map.Tags.IndexOf(Identity);
            if (tagIndex == -1) return;

            FileStream fs = new FileStream(Map.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);
            br.BaseStream.Position = Map.Tags.TagsList[tagIndex].MetaOffset + 24;
            int count = br.ReadInt32();
            int offset = br.ReadInt32() - Map.Index.SecondaryMagic;
            if (chunkIndex >= 0 && chunkIndex < count)
            {
                bw.BaseStream.Position = offset + chunkIndex * 40 + 8;
                bw.WriteBTFString("bitm");
                bw.Write(tagIdentity);
            }
            fs.Close();
        }

        public static Texture CreateTexture(Device device, Bitmap bitmap)
        {
            if (bitmap == null) return null;
            return new Texture(device, bitmap, Usage.None, Pool.Managed);
        }

        /// <summary>
        /// The texture info of bitmap bitmapIndex, level of detail lod (0 = the largest of the six
        /// raw blocks) of the bitm tag at bitmTagIndex (an index into Tags.TagsList), as shader
        /// parameter chunkIndex uses it. paletteIndex and bspIndex pick a lightmap palette for P8
        /// bitmaps (see Bitm.GetBitmap). loadTexture also decodes the texture. Null when
        /// bitmTagIndex is -1.
        /// </summary>
        public static ShaderBitmapInfo GetShaderBitmapInfo(Map map, int bitmTagIndex, int chunkIndex, int bitmapIndex, int lod, int paletteIndex, int bspIndex, bool loadTexture)
        {
            if (bitmTagIndex < 0) return null;
            ShaderBitmapInfo info = new ShaderBitmapInfo();
            info.ChunkIndex = chunkIndex;
            info.TagIdentity = map.Tags.TagsList[bitmTagIndex].Identity;
            info.TagPath = map.Tags.TagsList[bitmTagIndex].Path;
            info.BitmapIndex = bitmapIndex;
            info.LOD = lod;
            info.PaletteIndex = paletteIndex;
            info.BSPIndex = bspIndex;

            Bitm bitm = new Bitm(map, info.TagIdentity);
            info.BitmInfo = bitmapIndex < bitm.Bitmaps.Length ? bitm.Bitmaps[bitmapIndex] : new BitmInfo();
            int ptr = info.BitmInfo.RawOffsets[0];
            RawLocation location = RawLocation.Internal;
            if (ptr != -1) map.Misc.ParsePointer(ref ptr, out location);
            info.RawLocation = location;

            if (loadTexture) info.Texture = GetShaderTexture(map, info);
            return info;
        }

        public static Texture GetShaderTexture(Map map, ShaderBitmapInfo info)
        {
            if (info == null) return null;
            Bitmap bitmap = new Bitm(map, info.TagIdentity).GetBitmap(info.BitmapIndex, info.LOD, info.PaletteIndex, info.BSPIndex);
            return CreateTexture(map.MDXFrameWork.Device, bitmap);
        }

        /// <summary>
        /// One item per known texture parameter of the shader tag, in parameter order. A parameter
        /// that names no bitmap tag gives a null ShaderTextureInfo. No texture is loaded.
        /// </summary>
        public static ShaderEditPanelTextureItem[] GetShaderInfoForShaderEditPanel(Map map, int shaderIdentity)
        {
            BitReader br = new BitReader(map.FileName, Endian.Little);
            List<int[]> parameters = ReadTextureParameters(map, br, shaderIdentity);
            br.Close();

            ShaderEditPanelTextureItem[] items = new ShaderEditPanelTextureItem[parameters.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = new ShaderEditPanelTextureItem(DisplayNames[parameters[i][0]],
                    GetShaderBitmapInfo(map, map.Tags.IndexOf(parameters[i][2]), parameters[i][1], 0, 0, 0, 0, false));
            return items;
        }

        /// <summary>
        /// The texture parameters of a shader tag, each { index into ParameterNames, parameter
        /// index, bitmap tag identity }. Empty when shaderIdentity is no tag.
        /// </summary>
        private static List<int[]> ReadTextureParameters(Map map, BitReader br, int shaderIdentity)
        {
            List<int[]> found = new List<int[]>();
            int tagIndex = map.Tags.IndexOf(shaderIdentity);
            if (tagIndex == -1) return found;

            br.BaseStream.Position = map.Tags.TagsList[tagIndex].MetaOffset + 24;
            int count = br.ReadInt32();
            int offset = br.ReadInt32() - map.Index.SecondaryMagic;
            for (int i = 0; i < count; i++)
            {
                br.BaseStream.Position = offset + i * 40;
                int stringIndex = br.ReadInt32() & 0xFFFF;
                br.BaseStream.Position += 8;
                int bitmIdentity = br.ReadInt32();
                if (stringIndex >= map.Strings.StringsList.Length) continue;
                // Strings keep their trailing '\0'.
                int kind = Array.IndexOf(ParameterNames, map.Strings.StringsList[stringIndex].TrimEnd('\0'));
                if (kind != -1) found.Add(new int[] { kind, i, bitmIdentity });
            }
            return found;
        }
    }

    /// <summary>
    /// One texture slot of a shader: the bitm tag it names and the bitmap it shows.
    /// </summary>
    public class ShaderBitmapInfo
    {
        private Texture __texture__;
        private int __chunkIndex__, __tagIdentity__;
        private string __tagPath__;
        private BitmInfo __bitmInfo__;
        private RawLocation __rawLocation__;
        private int __bitmapIndex__, __lOD__, __paletteIndex__, __bSPIndex__;

        public Texture Texture { get { return __texture__; } set { __texture__ = value; } }
        public int ChunkIndex { get { return __chunkIndex__; } set { __chunkIndex__ = value; } }
        public int TagIdentity { get { return __tagIdentity__; } set { __tagIdentity__ = value; } }
        public string TagPath { get { return __tagPath__; } set { __tagPath__ = value; } }
        public BitmInfo BitmInfo { get { return __bitmInfo__; } set { __bitmInfo__ = value; } }
        /// <summary>Where the bitmap's first raw block lies.</summary>
        public RawLocation RawLocation { get { return __rawLocation__; } set { __rawLocation__ = value; } }
        // The four values GetShaderBitmapInfo was given, for GetShaderTexture.
        public int BitmapIndex { get { return __bitmapIndex__; } set { __bitmapIndex__ = value; } }
        public int LOD { get { return __lOD__; } set { __lOD__ = value; } }
        public int PaletteIndex { get { return __paletteIndex__; } set { __paletteIndex__ = value; } }
        public int BSPIndex { get { return __bSPIndex__; } set { __bSPIndex__ = value; } }

        /// <summary>
        /// How many of the bitmap's six raw offsets are set (not -1), as the map holds them now.
        /// </summary>
        public int GetLODCount(Map map)
        {
            Bitm bitm = new Bitm(map, TagIdentity);
            if (BitmapIndex >= bitm.Bitmaps.Length) return 0;
            int count = 0;
            foreach (int offset in bitm.Bitmaps[BitmapIndex].RawOffsets) if (offset != -1) count++;
            return count;
        }
    }

    /// <summary>
    /// Bitmap format numbers of the bitm entry (+12).
    /// </summary>
    public enum BitmFormat
    {
        A8 = 0, Y8 = 1, AY8 = 2, A8Y8 = 3, R5G6B5 = 6, A1R5G5B5 = 8, A4R4G4B4 = 9, X8R8G8B8 = 10,
        A8R8G8B8 = 11, DXT1 = 14, DXT2AND3 = 15, DXT4AND5 = 16, P8_BUMP = 17, P8 = 18
    }

    /// <summary>
    /// One 116-byte bitmap entry of a bitm tag: +4 int16 width, +6 height, +12 format, +20 mipmap
    /// count, +28 six int32 raw offsets (top two bits = location, -1 = none), +52 six raw sizes.
    /// </summary>
    public class BitmInfo
    {
        private int __index__, __entryOffset__, __width__, __height__, __mipMapCount__;
        private BitmFormat __bitmFormat__;
        private int[] __rawOffsets__, __rawSizes__;

        /// <summary>The bitmap's index in its tag's bitmap block.</summary>
        public int Index { get { return __index__; } set { __index__ = value; } }
        /// <summary>File offset of the 116-byte entry.</summary>
        public int EntryOffset { get { return __entryOffset__; } set { __entryOffset__ = value; } }
        public int Width { get { return __width__; } set { __width__ = value; } }
        public int Height { get { return __height__; } set { __height__ = value; } }
        public BitmFormat bitmFormat { get { return __bitmFormat__; } set { __bitmFormat__ = value; } }
        public int MipMapCount { get { return __mipMapCount__; } set { __mipMapCount__ = value; } }
        public int[] RawOffsets { get { return __rawOffsets__; } set { __rawOffsets__ = value; } }
        public int[] RawSizes { get { return __rawSizes__; } set { __rawSizes__ = value; } }

        /// <summary>
        /// An empty entry: no raw data.
        /// </summary>
        public BitmInfo()
        {
            RawOffsets = new int[] { -1, -1, -1, -1, -1, -1 };
            RawSizes = new int[6];
        }
        public BitmInfo(BitReader br, int index, int entryOffset)
        {
            Index = index;
            EntryOffset = entryOffset;
            br.BaseStream.Position = entryOffset + 4;
            Width = br.ReadInt16();
            Height = br.ReadInt16();
            br.BaseStream.Position = entryOffset + 12;
            bitmFormat = (BitmFormat)br.ReadInt16();
            br.BaseStream.Position = entryOffset + 20;
            MipMapCount = br.ReadInt16();
            br.BaseStream.Position = entryOffset + 28;
            RawOffsets = new int[6];
            RawSizes = new int[6];
            for (int i = 0; i < 6; i++) RawOffsets[i] = br.ReadInt32();
            for (int i = 0; i < 6; i++) RawSizes[i] = br.ReadInt32();
        }
    }
}
