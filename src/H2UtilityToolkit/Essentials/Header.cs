/*
 * Reads the fixed fields of a map file's header into settable properties, seeking to each group of
 * fields by absolute position and reading consecutive 32-bit integers. The constructor reads at
 * once, and Read can run again to reload the values after the file is rewritten, as
 * Bitm.AppendBitmapRaw does once it has shifted the header offsets. MetaStart is not read from the
 * file but derived, so any value set on it is replaced by the next Read.
 */
using System.Extended;

namespace H2UtilityToolkit.Essentials
{
    /// <summary>
    /// The map header: 2048 bytes at the start of the file, with the offsets of the index, the
    /// string table and the path table. MetaStart is IndexOffset + IndexSize.
    /// </summary>
    public class Header
    {
        private int __indexOffset__, __indexSize__, __metaStart__, __metaSize__, __nonRawSize__, __crazyOffset__;
        private int __stringTable128Offset__, __stringTableCount__, __stringTableSize__, __stringTableIndexOffset__, __stringTableOffset__;
        private int __fileTableCount__, __fileTableOffset__, __fileTableSize__, __fileTableIndexOffset__;

        public int IndexOffset { get { return __indexOffset__; } set { __indexOffset__ = value; } }
        public int IndexSize { get { return __indexSize__; } set { __indexSize__ = value; } }
        public int MetaStart { get { return __metaStart__; } set { __metaStart__ = value; } }
        public int MetaSize { get { return __metaSize__; } set { __metaSize__ = value; } }
        public int NonRawSize { get { return __nonRawSize__; } set { __nonRawSize__ = value; } }
        public int CrazyOffset { get { return __crazyOffset__; } set { __crazyOffset__ = value; } }
        public int StringTable128Offset { get { return __stringTable128Offset__; } set { __stringTable128Offset__ = value; } }
        public int StringTableCount { get { return __stringTableCount__; } set { __stringTableCount__ = value; } }
        public int StringTableSize { get { return __stringTableSize__; } set { __stringTableSize__ = value; } }
        public int StringTableIndexOffset { get { return __stringTableIndexOffset__; } set { __stringTableIndexOffset__ = value; } }
        public int StringTableOffset { get { return __stringTableOffset__; } set { __stringTableOffset__ = value; } }
        public int FileTableCount { get { return __fileTableCount__; } set { __fileTableCount__ = value; } }
        public int FileTableOffset { get { return __fileTableOffset__; } set { __fileTableOffset__ = value; } }
        public int FileTableSize { get { return __fileTableSize__; } set { __fileTableSize__ = value; } }
        public int FileTableIndexOffset { get { return __fileTableIndexOffset__; } set { __fileTableIndexOffset__ = value; } }

        public Header(BitReader br)
        {
            Read(br);
        }

        public void Read(BitReader br)
        {
            // Every group starts with an absolute seek, so Read does not depend on where br was
            // left, even when the stream is shared with a writer.
            br.BaseStream.Position = 16;
            IndexOffset = br.ReadInt32();
            IndexSize = br.ReadInt32();
            MetaSize = br.ReadInt32();
            NonRawSize = br.ReadInt32();
            // For example, IndexOffset 0x1000 with IndexSize 0x200 gives MetaStart 0x1200.
            MetaStart = IndexOffset + IndexSize;
            br.BaseStream.Position = 344;
            CrazyOffset = br.ReadInt32();
            // Five consecutive integers run from 352 to 371; those at 352, 364 and 368 are among
            // the header offsets Bitm.AppendBitmapRaw adds its shift to when it moves data.
            br.BaseStream.Position = 352;
            StringTable128Offset = br.ReadInt32();
            StringTableCount = br.ReadInt32();
            StringTableSize = br.ReadInt32();
            StringTableIndexOffset = br.ReadInt32();
            StringTableOffset = br.ReadInt32();
            // Count at 704, offset at 708, size at 712, index offset at 716; of these, 708 and 716
            // are the positions Bitm.AppendBitmapRaw shifts.
            br.BaseStream.Position = 704;
            FileTableCount = br.ReadInt32();
            FileTableOffset = br.ReadInt32();
            FileTableSize = br.ReadInt32();
            FileTableIndexOffset = br.ReadInt32();
        }
    }
}
