using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Extended;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using H2UtilityToolkit.Misc;

namespace H2UtilityToolkit.Structures
{
    /// <summary>
    /// A bitmap (bitm) tag: its bitmap entries (meta +68: count, pointer; 116-byte entries, see
    /// BitmInfo), decoded to System.Drawing bitmaps, exported and imported as DDS, and its raw data
    /// copied into this map.
    /// </summary>
    /// <remarks>
    /// Raw data is decoded as linear rows (no swizzle): the entry's flags are not read, since the
    /// rule a swizzled flag would call for is not known here.
    /// </remarks>
    public class Bitm
    {
        public struct RGBA_ByteColor
        {
            private byte __r__, __g__, __b__, __a__;
            public byte R { get { return __r__; } set { __r__ = value; } }
            public byte G { get { return __g__; } set { __g__ = value; } }
            public byte B { get { return __b__; } set { __b__ = value; } }
            public byte A { get { return __a__; } set { __a__ = value; } }
        }

        /// <summary>
        /// Gives the .dds file InjectDDS(BitmInfo) imports, or null to import nothing. By default it
        /// asks with an OpenFileDialog; a caller may set another chooser.
        /// </summary>
        public static Func<string> ChooseDDSFile = AskForDDSFile;

        private Map __map__;
        private int __identity__;
        private int __metaOffset__;
        private BitmInfo[] __bitmaps__;

        public Map Map { get { return __map__; } set { __map__ = value; } }
        public int Identity { get { return __identity__; } set { __identity__ = value; } }
        public int MetaOffset { get { return __metaOffset__; } set { __metaOffset__ = value; } }
        public BitmInfo[] Bitmaps { get { return __bitmaps__; } set { __bitmaps__ = value; } }

        /// <summary>
        /// Reads the bitmap entries of the bitm tag with this identity; none if no tag has it.
        /// </summary>
        public Bitm(Map map, int identity)
        {
            Map = map;
            Identity = identity;
            Read();
        }

        private void Read()
        {
            Bitmaps = new BitmInfo[0];
            int tagIndex = Map.Tags.IndexOf(Identity);
            if (tagIndex == -1) return;
            MetaOffset = Map.Tags.TagsList[tagIndex].MetaOffset;

            BitReader br = new BitReader(Map.FileName, Endian.Little);
            br.BaseStream.Position = MetaOffset + 68;
            int count = br.ReadInt32();
            int offset = br.ReadInt32() - Map.Index.SecondaryMagic;
            Bitmaps = new BitmInfo[count];
            for (int i = 0; i < count; i++) Bitmaps[i] = new BitmInfo(br, i, offset + i * 116);
            br.Close();
        }

        public Bitmap GetBitmap(int bitmapIndex, int lod, int paletteIndex, int bspIndex)
        {
            BitReader br = new BitReader(Map.FileName, Endian.Little);
            Bitmap bitmap = GetBitmap(br, bitmapIndex, lod, paletteIndex, bspIndex);
            br.Close();
            return bitmap;
        }
        /// <summary>
        /// Decodes level of detail lod (0-5, each half the size of the one before) of bitmap
        /// bitmapIndex. br reads this map; raw data in another map is read through
        /// Map.Prefs.GetRawStream, and when that map is not found the bitmap is blank. P8 and
        /// P8_BUMP take their colours from palette paletteIndex of BSP bspIndex's lightmap, or are
        /// grey when there is none. Null when bitmapIndex is no bitmap.
        /// </summary>
        public Bitmap GetBitmap(BitReader br, int bitmapIndex, int lod, int paletteIndex, int bspIndex)
        {
            if (bitmapIndex < 0 || bitmapIndex >= Bitmaps.Length) return null;
            BitmInfo info = Bitmaps[bitmapIndex];
            int width = Math.Max(1, info.Width >> lod), height = Math.Max(1, info.Height >> lod);
            byte[] data = ReadRaw(br, info, lod);
            if (data == null) return new Bitmap(width, height);

            RGBA_ByteColor[] palette = null;
            if (Map.SBSP != null && Map.SBSP.BSPDeclarations != null && bspIndex >= 0 && bspIndex < Map.SBSP.BSPDeclarations.Length)
            {
                List<RGBA_ByteColor[]> palettes = Map.SBSP.BSPDeclarations[bspIndex].Lightmap.Palettes;
                if (paletteIndex >= 0 && paletteIndex < palettes.Count) palette = palettes[paletteIndex];
            }

            int[] argb = new int[width * height];
            if (info.bitmFormat == BitmFormat.DXT1 || info.bitmFormat == BitmFormat.DXT2AND3 || info.bitmFormat == BitmFormat.DXT4AND5)
                DecodeDXT(data, width, height, info.bitmFormat, argb);
            else
            {
                int bytes = DDSPixelFormat(info.bitmFormat)[2] / 8;
                for (int i = 0; bytes != 0 && i < argb.Length && (i + 1) * bytes <= data.Length; i++)
                {
                    int v = bytes == 1 ? data[i] : bytes == 2 ? data[2 * i] | data[2 * i + 1] << 8 : BitConverter.ToInt32(data, 4 * i);
                    argb[i] = ToArgb(info.bitmFormat, v, palette);
                }
            }

            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(argb, y * width, new IntPtr(bits.Scan0.ToInt64() + y * bits.Stride), width);
            bmp.UnlockBits(bits);
            return bmp;
        }

        /// <summary>
        /// The raw block of level lod, from this map (br) or the external map; null when there is
        /// no block or the external map is not found.
        /// </summary>
        private byte[] ReadRaw(BitReader br, BitmInfo info, int lod)
        {
            int offset = info.RawOffsets[lod];
            if (offset == -1) return null;
            RawLocation location;
            Map.Misc.ParsePointer(ref offset, out location);
            if (location == RawLocation.Internal)
            {
                br.BaseStream.Position = offset;
                return br.ReadBytes(info.RawSizes[lod]);
            }
            FileStream fs = Map.Prefs.GetRawStream(location);
            if (fs == null) return null;
            BitReader external = new BitReader(fs, Endian.Little);
            external.BaseStream.Position = offset;
            byte[] data = external.ReadBytes(info.RawSizes[lod]);
            external.Close();
            return data;
        }

        private static int Argb(int a, int r, int g, int b) { return a << 24 | r << 16 | g << 8 | b; }

        /// <summary>
        /// One pixel of an uncompressed format. A8 is white with that alpha; Y8, AY8 and A8Y8 are
        /// grey (AY8: the byte is both grey and alpha; A8Y8: alpha in the high byte).
        /// </summary>
        private static int ToArgb(BitmFormat format, int v, RGBA_ByteColor[] palette)
        {
            switch (format)
            {
                case BitmFormat.A8: return Argb(v, 255, 255, 255);
                case BitmFormat.Y8: return Argb(255, v, v, v);
                case BitmFormat.AY8: return Argb(v, v, v, v);
                case BitmFormat.A8Y8: return Argb(v >> 8, v & 255, v & 255, v & 255);
                case BitmFormat.R5G6B5: return Rgb565(v) | Argb(255, 0, 0, 0);
                case BitmFormat.A1R5G5B5:
                    return Argb((v & 0x8000) != 0 ? 255 : 0, (v >> 10 & 31) * 255 / 31, (v >> 5 & 31) * 255 / 31, (v & 31) * 255 / 31);
                case BitmFormat.A4R4G4B4: return Argb((v >> 12 & 15) * 17, (v >> 8 & 15) * 17, (v >> 4 & 15) * 17, (v & 15) * 17);
                case BitmFormat.X8R8G8B8: return v | Argb(255, 0, 0, 0);
                case BitmFormat.A8R8G8B8: return v;
                default: // P8, P8_BUMP
                    if (palette == null || v >= palette.Length) return Argb(255, v, v, v);
                    return Argb(palette[v].A, palette[v].R, palette[v].G, palette[v].B);
            }
        }

        private static int Rgb565(int v)
        {
            return Argb(0, (v >> 11 & 31) * 255 / 31, (v >> 5 & 63) * 255 / 63, (v & 31) * 255 / 31);
        }

        /// <summary>
        /// 4x4 blocks: DXT1 (8 bytes: two 565 colours and 2-bit indices; colour0 &lt;= colour1 gives
        /// three colours and transparent black), DXT2/3 (8 bytes of 4-bit alpha first), DXT4/5
        /// (8 bytes: two alphas and 3-bit indices first).
        /// </summary>
        private static void DecodeDXT(byte[] d, int width, int height, BitmFormat format, int[] argb)
        {
            int blockSize = format == BitmFormat.DXT1 ? 8 : 16, blocksWide = (width + 3) / 4;
            int[] alpha = new int[16], colours = new int[4];
            for (int block = 0; (block + 1) * blockSize <= d.Length && block < blocksWide * ((height + 3) / 4); block++)
            {
                int o = block * blockSize;
                for (int i = 0; i < 16; i++) alpha[i] = 255;
                if (format == BitmFormat.DXT2AND3)
                    for (int i = 0; i < 16; i++) alpha[i] = (d[o + i / 2] >> (4 * (i % 2)) & 15) * 17;
                else if (format == BitmFormat.DXT4AND5)
                {
                    int a0 = d[o], a1 = d[o + 1];
                    long indices = 0;
                    for (int i = 7; i >= 2; i--) indices = indices << 8 | d[o + i];
                    for (int i = 0; i < 16; i++)
                    {
                        int n = (int)(indices >> (3 * i) & 7);
                        alpha[i] = n == 0 ? a0 : n == 1 ? a1 : a0 > a1 ? ((8 - n) * a0 + (n - 1) * a1) / 7
                            : n == 6 ? 0 : n == 7 ? 255 : ((6 - n) * a0 + (n - 1) * a1) / 5;
                    }
                }
                if (blockSize == 16) o += 8;

                int c0 = d[o] | d[o + 1] << 8, c1 = d[o + 2] | d[o + 3] << 8;
                colours[0] = Rgb565(c0);
                colours[1] = Rgb565(c1);
                bool fourColours = format != BitmFormat.DXT1 || c0 > c1;
                for (int shift = 0; shift <= 16; shift += 8)
                {
                    int x0 = colours[0] >> shift & 255, x1 = colours[1] >> shift & 255;
                    colours[2] |= (fourColours ? (2 * x0 + x1) / 3 : (x0 + x1) / 2) << shift;
                    colours[3] |= (fourColours ? (x0 + 2 * x1) / 3 : 0) << shift;
                }
                uint selectors = BitConverter.ToUInt32(d, o + 4);
                for (int i = 0; i < 16; i++)
                {
                    int x = block % blocksWide * 4 + i % 4, y = block / blocksWide * 4 + i / 4;
                    int n = (int)(selectors >> (2 * i) & 3);
                    if (x < width && y < height)
                        argb[y * width + x] = colours[n] | (!fourColours && n == 3 ? 0 : alpha[i] << 24);
                }
                colours[2] = colours[3] = 0;
            }
        }

        /// <summary>
        /// The DDS pixel format of a bitmap format: { flags, fourCC, bits per pixel, R, G, B and A
        /// masks } (DXT2AND3 is written as DXT3, DXT4AND5 as DXT5; P8 as palette-indexed).
        /// </summary>
        private static int[] DDSPixelFormat(BitmFormat format)
        {
            switch (format)
            {
                case BitmFormat.DXT1: return new int[] { 0x4, FourCC("DXT1"), 0, 0, 0, 0, 0 };
                case BitmFormat.DXT2AND3: return new int[] { 0x4, FourCC("DXT3"), 0, 0, 0, 0, 0 };
                case BitmFormat.DXT4AND5: return new int[] { 0x4, FourCC("DXT5"), 0, 0, 0, 0, 0 };
                case BitmFormat.A8R8G8B8: return new int[] { 0x41, 0, 32, 0xFF0000, 0xFF00, 0xFF, unchecked((int)0xFF000000) };
                case BitmFormat.X8R8G8B8: return new int[] { 0x40, 0, 32, 0xFF0000, 0xFF00, 0xFF, 0 };
                case BitmFormat.R5G6B5: return new int[] { 0x40, 0, 16, 0xF800, 0x7E0, 0x1F, 0 };
                case BitmFormat.A1R5G5B5: return new int[] { 0x41, 0, 16, 0x7C00, 0x3E0, 0x1F, 0x8000 };
                case BitmFormat.A4R4G4B4: return new int[] { 0x41, 0, 16, 0xF00, 0xF0, 0xF, 0xF000 };
                case BitmFormat.A8: return new int[] { 0x2, 0, 8, 0, 0, 0, 0xFF };
                case BitmFormat.Y8: return new int[] { 0x20000, 0, 8, 0xFF, 0, 0, 0 };
                case BitmFormat.AY8: return new int[] { 0x20001, 0, 8, 0xFF, 0, 0, 0xFF };
                case BitmFormat.A8Y8: return new int[] { 0x20001, 0, 16, 0xFF, 0, 0, 0xFF00 };
                case BitmFormat.P8: case BitmFormat.P8_BUMP: return new int[] { 0x20, 0, 8, 0, 0, 0, 0 };
                default: return new int[7];
            }
        }

        private static int FourCC(string code) { return BitConverter.ToInt32(Encoding.ASCII.GetBytes(code), 0); }

        /// <summary>
        /// Writes level lod of bitmap bitmapIndex as a DDS file: "DDS ", the 124-byte header, then
        /// the raw data as stored (zeros when its external map is not found). paletteIndex and
        /// bspIndex are not used: the data keeps its own format.
        /// </summary>
        public void ExtractAsDDS(int bitmapIndex, int lod, int paletteIndex, int bspIndex, string fileName)
        {
            BitmInfo info = Bitmaps[bitmapIndex];
            BitReader br = new BitReader(Map.FileName, Endian.Little);
            byte[] data = ReadRaw(br, info, lod) ?? new byte[Math.Max(0, info.RawSizes[lod])];
            br.Close();

            int width = Math.Max(1, info.Width >> lod), height = Math.Max(1, info.Height >> lod);
            int levels = Math.Max(1, info.MipMapCount + 1 - lod);
            int[] pf = DDSPixelFormat(info.bitmFormat);
            bool compressed = pf[0] == 0x4;
            BitWriter bw = new BitWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write), Endian.Little);
            bw.Write("DDS ");
            bw.Write(124);
            // DDSD_CAPS | HEIGHT | WIDTH | PIXELFORMAT, LINEARSIZE or PITCH, MIPMAPCOUNT
            bw.Write(0x1007 | (compressed ? 0x80000 : 0x8) | (levels > 1 ? 0x20000 : 0));
            bw.Write(height);
            bw.Write(width);
            bw.Write(compressed ? Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * (info.bitmFormat == BitmFormat.DXT1 ? 8 : 16)
                : width * pf[2] / 8);
            bw.Write(0);
            bw.Write(levels);
            bw.Write(new byte[44]);
            bw.Write(32);
            for (int i = 0; i < 7; i++) bw.Write(pf[i]);
            // DDSCAPS_TEXTURE, with COMPLEX | MIPMAP when there are mipmaps
            bw.Write(0x1000 | (levels > 1 ? 0x400008 : 0));
            bw.Write(new byte[16]);
            bw.Write(data);
            bw.Close();
        }

        private static string AskForDDSFile()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "DDS (*.dds)|*.dds";
                return ofd.ShowDialog() == DialogResult.OK ? ofd.FileName : null;
            }
        }

        /// <summary>
        /// Asks for a .dds file (ChooseDDSFile) and imports it over the bitmap's first raw block;
        /// when it does not fit, a message box says why and nothing changes.
        /// </summary>
        public void InjectDDS(BitmInfo bitmInfo)
        {
            string fileName = ChooseDDSFile();
            if (String.IsNullOrEmpty(fileName)) return;
            string why = InjectDDS(bitmInfo, fileName);
            if (why != null) MessageBox.Show(why, "Import");
        }
        /// <summary>
        /// Writes the data of the DDS file over the first raw block of the bitmap (this tag's entry
        /// with bitmInfo's index, as the map holds it now), in this map or the external one, when
        /// width, height, format and data size match. Returns null when written, else the reason
        /// nothing was written.
        /// </summary>
        public string InjectDDS(BitmInfo bitmInfo, string fileName)
        {
            BitmInfo info = bitmInfo.Index < Bitmaps.Length ? Bitmaps[bitmInfo.Index] : bitmInfo;
            byte[] file = File.ReadAllBytes(fileName);
            if (file.Length < 128 || Encoding.ASCII.GetString(file, 0, 4) != "DDS ") return "This is not a DDS file.";

            int height = BitConverter.ToInt32(file, 12), width = BitConverter.ToInt32(file, 16);
            if (width != info.Width || height != info.Height)
                return String.Format("The DDS is {0}x{1}, the bitmap {2}x{3}.", width, height, info.Width, info.Height);
            int[] pf = DDSPixelFormat(info.bitmFormat);
            bool sameFormat = (BitConverter.ToInt32(file, 80) & 0x4) == (pf[0] & 0x4);
            for (int i = pf[0] == 0x4 ? 1 : 2; sameFormat && i < (pf[0] == 0x4 ? 2 : 7); i++)
                sameFormat = BitConverter.ToInt32(file, 80 + i * 4) == pf[i];
            if (!sameFormat) return String.Format("The DDS is not in the bitmap's format, {0}.", info.bitmFormat);
            if (file.Length - 128 != info.RawSizes[0])
                return String.Format("The DDS holds {0} bytes of data, the bitmap {1}.", file.Length - 128, info.RawSizes[0]);

            int offset = info.RawOffsets[0];
            if (offset == -1) return "The bitmap has no raw data.";
            RawLocation location;
            Map.Misc.ParsePointer(ref offset, out location);
            FileStream fs = Map.Prefs.GetRawStream(location);
            if (fs == null) return String.Format("The {0} map that holds the raw data was not found.", location);
            fs.Position = offset;
            fs.Write(file, 128, file.Length - 128);
            fs.Close();
            return null;
        }

        /// <summary>
        /// Copies every raw block of this tag's bitmaps that lies in an external map into this map
        /// at GetNextAvailableInjectOffset (each block padded to 512 bytes), moves everything after
        /// that point and keeps the header offsets, index values, tag meta offsets and every raw
        /// pointer in step, then points the bitmaps at their new internal blocks. Throws when an
        /// external map is not found (nothing is changed then).
        /// </summary>
        public void AppendBitmapRaw()
        {
            int tagIndex = Map.Tags.IndexOf(Identity);
            List<RawInfo> raws = new List<RawInfo>();
            MemoryStream block = new MemoryStream();
            foreach (BitmInfo info in Bitmaps)
                for (int k = 0; k < 6; k++)
                {
                    RawInfo raw = new RawInfo();
                    raw.RawOffsetDeclaration = info.EntryOffset + 28 + k * 4 - MetaOffset;
                    raw.RawOffset = info.RawOffsets[k];
                    raw.RawSize = info.RawSizes[k];
                    if (raw.RawOffset == -1 || raw.RawSize == 0) continue;
                    Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                    if (raw.RawLocation == RawLocation.Internal) continue;

                    FileStream external = Map.Prefs.GetRawStream(raw.RawLocation);
                    if (external == null) throw new FileNotFoundException(String.Format("The {0} map that holds the bitmap's raw data was not found.", raw.RawLocation));
                    BitReader er = new BitReader(external, Endian.Little);
                    er.BaseStream.Position = raw.RawOffset;
                    raw.NewRawOffset = (int)block.Position;
                    block.Write(er.ReadBytes(raw.RawSize), 0, raw.RawSize);
                    er.Close();
                    block.SetLength((block.Length + 511) / 512 * 512);
                    block.Position = block.Length;
                    raws.Add(raw);
                }
            if (raws.Count == 0) return;

            FileStream fs = new FileStream(Map.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);
            int next = Map.Misc.GetNextAvailableInjectOffset(br, RawType.Bitmap);
            int shift = (int)block.Length;

            br.BaseStream.Position = next;
            byte[] rest = br.ReadBytes((int)(fs.Length - next));
            bw.BaseStream.Position = next;
            bw.Write(block.ToArray());
            bw.Write(rest);
            bw.BaseStream.Position = 8;
            bw.Write((int)fs.Length);

            // Header offsets of what moved: index, crazy, string tables, path table and its index.
            foreach (int field in new int[] { 16, 344, 352, 364, 368, 708, 716 })
            {
                br.BaseStream.Position = field;
                int value = br.ReadInt32();
                if (value < next) continue;
                bw.BaseStream.Position = field;
                bw.Write(value + shift);
            }
            // Stored pointers keep their values: the magics follow the moved index (this also moves
            // MetaStart, which Header.Read then sets again from the file).
            Map.Index.ShiftValuesInApp(shift);
            Map.Header.Read(br);
            // sbsp and ltmp metas are moved by Sbsp.ShiftPointers (through ShiftRawPointers).
            for (int i = 0; i < Map.Tags.TagsList.Length; i++)
                if (Map.Tags.TagsList[i].Type != "sbsp" && Map.Tags.TagsList[i].Type != "ltmp")
                    Map.Tags.TagsList[i].MetaOffset += shift;
            // The eight offset pairs in the first tag's meta that Tags moves with the index.
            for (int i = 0; i < 16; i++)
            {
                int position = Map.Tags.TagsList[0].MetaOffset + 408 + i / 2 * 28 + i % 2 * 4;
                br.BaseStream.Position = position;
                int value = br.ReadInt32();
                if (value < next) continue;
                bw.BaseStream.Position = position;
                bw.Write(value + shift);
            }
            Map.Misc.ShiftRawPointers(fs, shift, next);
            Map.Misc.ShiftBitmapRawPointers(fs, shift, next);

            foreach (RawInfo raw in raws)
            {
                bw.BaseStream.Position = Map.Tags.TagsList[tagIndex].MetaOffset + raw.RawOffsetDeclaration;
                bw.Write(next + raw.NewRawOffset);
            }
            fs.Close();
            Read();
        }
    }
}
