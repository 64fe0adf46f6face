/*
 * Reads and rewrites a map file's tag table: fixed 16-byte tag entries in the index, and tag paths
 * kept in a file table that has its own table of path offsets. Read fills TagsList from the file
 * and collects the distinct type strings, and IndexOf searches that list. Write puts one entry
 * back and, when its path length has changed, rewrites the file table, the path index and what
 * follows, shifting header fields, in-memory offsets and stored pointers. Append duplicates a tag
 * as a new entry just before the last tag, rebuilding the rest of the file from an in-memory
 * snapshot. Each method reads and updates Map.Header, Map.Index and TagsList in memory as it goes,
 * so that state must match the file before every call.
 */
namespace H2UtilityToolkit.Essentials
{
    using System;
    using System.Collections.Generic;
    using System.Extended;
    using System.IO;

    using H2UtilityToolkit.Misc;

    /// <summary>
    /// Holds the tag list of one Map. Offsets in Tag objects and in Map.Header are file positions,
    /// so any method that moves bytes in the file has to update them as well.
    /// </summary>
    public class Tags
    {
        public const string NullTagType = "ÿÿÿÿ";
        public const string NullTagPath = "Nulled Out";

        private Map __map__;
        private List<string> __tagTypes__;
        private Tag[] __tagsList__;
        private SortTagsBy __sortTagsBy__;
        private int __selectedIndex__;

        protected Map Map
        {
            get { return __map__; }
            set { __map__ = value; }
        }
        public List<string> TagTypes
        {
            get { return __tagTypes__; }
            protected set { __tagTypes__ = value; }
        }

        public Tag[] TagsList
        {
            get { return __tagsList__; }
            protected set { __tagsList__ = value; }
        }
        public SortTagsBy SortTagsBy
        {
            get { return __sortTagsBy__; }
            set { __sortTagsBy__ = value; }
        }
        public int SelectedIndex
        {
            get { return __selectedIndex__; }
            set { __selectedIndex__ = value; }
        }


        /// <summary>
        /// Both constructors set the same defaults, with SelectedIndex at -1 and sorting by type.
        /// The second one also calls Read at once, so Map.Index and Map.Header must already be
        /// loaded when it runs.
        /// </summary>
        public Tags(Map map)
        {
            Map = map;
            SelectedIndex = -1;
            SortTagsBy = SortTagsBy.TagType;
            TagTypes = new List<string>();
        }
        public Tags(Map map, BitReader br)
        {
            Map = map;
            SelectedIndex = -1;
            SortTagsBy = SortTagsBy.TagType;
            TagTypes = new List<string>();
            Read(br);
        }

        /// <summary>
        /// Opens its own little-endian reader on Map.FileName and closes it once Read(br) returns.
        /// </summary>
        public void Read()
        {
            BitReader br = new BitReader(Map.FileName, Endian.Little);
            Read(br);
            br.Close();
        }
        /// <summary>
        /// Rebuilds TagsList and TagTypes from scratch each time it runs. Entries are read in
        /// sequence from TagInfoIndexOffset. Paths then come from the file table through its index
        /// of offsets, which are relative to FileTableOffset.
        /// </summary>
        public void Read(BitReader br)
        {
            // Clearing first keeps TagTypes from gathering stale types across repeated reads. The
            // Contains check below keeps each type string only once, in the order first seen.
            TagTypes.Clear();

            TagsList = new Tag[Map.Index.TagInfoCount];
            br.BaseStream.Position = Map.Index.TagInfoIndexOffset;
            for (int i = 0; i < Map.Index.TagInfoCount; i++)
            {
                // Each entry is a 4-character type followed by three ints, 16 bytes in all. Write
                // and Append rely on that same size.
                string type = br.ReadBTFString(4);
                if (!TagTypes.Contains(type))
                    TagTypes.Add(type);

                TagsList[i] = new Tag();
                TagsList[i].Type = type;
                TagsList[i].Identity = br.ReadInt32();
                TagsList[i].RawMetaOffset = br.ReadInt32();
                // MetaOffset is the file position, found by removing SecondaryMagic from the
                // stored value. For example, a stored 0x80001000 with a magic of 0x7FFFF000 gives
                // a file offset of 0x2000.
                TagsList[i].MetaOffset = TagsList[i].RawMetaOffset - Map.Index.SecondaryMagic;
                TagsList[i].MetaSize = br.ReadInt32();
            }
            // A FileTableOffset of 0 is treated as a map with no file table, and every tag gets
            // the placeholder path "Null" with offset 0.
            if (Map.Header.FileTableOffset == 0)
                for (int i = 0; i < Map.Index.TagInfoCount; i++)
                {
                    TagsList[i].PathOffset = 0;
                    TagsList[i].PathLength = "Null".Length;
                    TagsList[i].Path = "Null";
                }
            else
            {
                br.BaseStream.Position = Map.Header.FileTableIndexOffset;
                // One slot more than the tag count, so the length of the last path can be worked
                // out the same way as the others.
                int[] pathOffsets = new int[Map.Index.TagInfoCount + 1];
                int i = 0;
                for (; i < Map.Index.TagInfoCount; i++)
                {
                    pathOffsets[i] = br.ReadInt32();
                }
                // The sentinel is FileTableSize, so the last path runs to the end of the table.
                pathOffsets[i] = Map.Header.FileTableSize;

                br.BaseStream.Position = Map.Header.FileTableOffset;
                for (i = 0; i < Map.Index.TagInfoCount; i++)
                {
                    TagsList[i].PathOffset = pathOffsets[i];
                    // Each path length is the gap to the next offset minus one byte for the
                    // terminator. Offsets 0 and 12 give a first path of 11 characters.
                    TagsList[i].PathLength = pathOffsets[i + 1] - pathOffsets[i] - 1;
                    br.BaseStream.Position = Map.Header.FileTableOffset + pathOffsets[i];
                    TagsList[i].Path = br.ReadString(TagsList[i].PathLength);
                }
            }
        }

        /// <summary>
        /// A linear scan that returns the first tag with this identity, or -1 if none matches or
        /// the list is empty.
        /// </summary>
        public int IndexOf(int ID)
        {
            for (int i = 0; i < TagsList.Length; i++)
            {
                if (TagsList[i].Identity == ID) return i;
            }
            return -1;
        }
        /// <summary>
        /// Needs both type and path to match exactly, case-sensitive, and returns the first hit or
        /// -1. Append uses it to find a free path for a copy.
        /// </summary>
        public int IndexOf(string type, string path)
        {
            for (int i = 0; i < TagsList.Length; i++)
            {
                if (TagsList[i].Type == type && TagsList[i].Path == path)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Opens its own little-endian writer on Map.FileName, writes one entry and closes the
        /// file.
        /// </summary>
        public void Write(int index)
        {
            BitWriter bw = new BitWriter(Map.FileName, Endian.Little);
            Write(bw, index);
            bw.Close();
        }
        /// <summary>
        /// Writes entry index back in place. If the path kept its length, only the path bytes are
        /// overwritten. Otherwise the rest of the file table, the path index and, when the total
        /// size changes, everything after them are moved, and every header field, offset and
        /// pointer that refers to them is updated.
        /// </summary>
        public void Write(BitWriter bw, int index)
        {
            // Entries are 16 bytes each, matching the layout read by Read.
            bw.BaseStream.Position = Map.Index.TagInfoIndexOffset + (index * 16);
            bw.WriteBTFString(TagsList[index].Type);
            bw.Write(TagsList[index].Identity);
            bw.Write(TagsList[index].RawMetaOffset);
            bw.Write(TagsList[index].MetaSize);

            // With an equal length the old slot fits exactly, and nothing after it moves.
            if (TagsList[index].Path.Length == TagsList[index].PathLength)
            {
                bw.BaseStream.Position = Map.Header.FileTableOffset + TagsList[index].PathOffset;
                bw.Write(TagsList[index].Path);
            }
            else
            {
                //writing tag path

                //saving path block that we're going to overwrite
                BitReader br = new BitReader(bw.BaseStream, Endian.Little);
                // The reader wraps the writer's own stream, so positioning either one moves both.
                // This read starts just after the old path's characters, at its terminator, and
                // runs to the end of the file table.
                br.BaseStream.Position = Map.Header.FileTableOffset + TagsList[index].PathOffset + TagsList[index].PathLength;
                byte[] data1 = br.ReadBytes(Map.Header.FileTableOffset + Map.Header.FileTableSize - (int)br.BaseStream.Position);

                //saving path index table
                int length = Map.Header.FileTableIndexOffset - (int)br.BaseStream.Position;
                br.BaseStream.Position = Map.Header.FileTableIndexOffset;
                // Takes everything from the path index to the end of the file, because the path
                // index and all that follows may have to move.
                byte[] data2 = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));

                //write path in overwritten block
                bw.BaseStream.Position = Map.Header.FileTableOffset + TagsList[index].PathOffset;
                bw.Write(TagsList[index].Path);
                // The saved tail goes right after the new path, which pushes the following paths
                // by the length difference.
                bw.Write(data1);

                //fix file table index
                int shift = TagsList[index].Path.Length - TagsList[index].PathLength;
                TagsList[index].PathLength = TagsList[index].Path.Length;
                // Only tags after index have paths located after this one, so only their in-memory
                // offsets move.
                for (int i = index + 1; i < TagsList.Length; i++)
                    TagsList[i].PathOffset += shift;

                //fix header
                bw.BaseStream.Position = 712;
                // The grown FileTableSize is stored at file offset 712, and the in-memory header
                // is updated in the same statement.
                bw.Write(Map.Header.FileTableSize += shift);

                //aligning
                int align = 512 - (Map.Header.FileTableSize % 512);
                bw.BaseStream.Position = Map.Header.FileTableOffset + Map.Header.FileTableSize;
                if (align != 512)
                    bw.Write(new byte[align]);
                else
                    align = 0;

                //write path index in overwritten block
                Map.Header.FileTableIndexOffset = (int)bw.BaseStream.Position;
                bw.Write(data2);

                // The net move of the data after the file table is the path delta plus the new
                // padding minus the old padding. Growing by 3 with 21 new and 24 old padding bytes
                // gives 0, and then nothing after the table moves.
                shift += align - length;

                //fix index
                bw.BaseStream.Position = 716;
                // The new FileTableIndexOffset is written at file offset 716.
                bw.Write(Map.Header.FileTableIndexOffset);
                // The last tag has no later path offsets to rebuild, so its case skips this.
                if (index != TagsList.Length - 1)
                {
                    // Reading this tag's own offset leaves the shared position on the next slot,
                    // so each bw.Write below replaces the following entry. The offsets are rebuilt
                    // as previous offset plus length plus one. An offset of 100 with a path of 10
                    // characters gives 111.
                    br.BaseStream.Position = Map.Header.FileTableIndexOffset + index * 4;
                    int dist = br.ReadInt32();
                    for (int i = index; i < TagsList.Length - 1; i++)
                    {
                        dist += TagsList[i].PathLength + 1;
                        bw.Write(dist);
                    }
                }


                // A net shift of zero leaves the index and all data after it at the same place, so
                // no pointers need changing.
                if (shift != 0)
                {
                    //move index,part 2 and all data after this to the left or right
                    bw.BaseStream.Position = 16;
                    // IndexOffset at file offset 16 and CrazyOffset at 344 are moved by shift. br
                    // and bw share one stream, so setting br's position places the following
                    // write.
                    bw.Write(Map.Header.IndexOffset += shift);
                    br.BaseStream.Position = 344;
                    bw.Write(Map.Header.CrazyOffset += shift);
                    Map.Index.ShiftValuesInApp(shift);

                    for (int i = 0; i < TagsList.Length; i++)
                    {
                        // Tags of type sbsp and ltmp keep their MetaOffset. Every other tag is
                        // moved with the shifted data.
                        if (TagsList[i].Type != "sbsp" && TagsList[i].Type != "ltmp")
                            TagsList[i].MetaOffset += shift;
                    }
                    //write new bsp ptrs

                    br.BaseStream.Position = TagsList[0].MetaOffset + 408;
                    for (int i = 0; i < 8; i++)
                    {
                        int tagPointer = br.ReadInt32() + shift;
                        int dataPointer = br.ReadInt32() + shift;
                        br.BaseStream.Position -= 8;
                        bw.Write(tagPointer);
                        bw.Write(dataPointer);
                        bw.BaseStream.Position += 20;
                    }


                    //fix bitmraw pointers
                    RawLocation rawLocation;
                    for (int i = 0; i < TagsList.Length; i++)
                    {
                        if (TagsList[i].Type == "bitm")
                        {
                            // For each bitm tag, the count is at +68 and the block pointer at +72.
                            // The pointer is turned into a file offset with SecondaryMagic. Each
                            // element is 116 bytes, with six 4-byte pointers starting at +28.
                            br.BaseStream.Position = TagsList[i].MetaOffset + 68;
                            int bitmapsCount = br.ReadInt32();
                            int bitmapsOffset = br.ReadInt32() - Map.Index.SecondaryMagic;

                            for (int j = 0; j < bitmapsCount; j++)
                            {
                                for (int k = 0; k < 6; k++)
                                {
                                    long r = bitmapsOffset + j * 116 + 28 + k * 4;
                                    br.BaseStream.Position = r;
                                    int ptr = br.ReadInt32();
                                    // A -1 pointer ends the scan of that element's six slots, so
                                    // later slots of that element are left unread.
                                    if (ptr == -1)
                                        break;

                                    rawLocation = RawLocation.Internal;
                                    // ParsePointer reports where the pointer refers to and may
                                    // rewrite ptr through ref. Only Internal pointers are moved,
                                    // because only data inside this file has shifted.
                                    Map.Misc.ParsePointer(ref ptr, out rawLocation);
                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        bw.BaseStream.Position = r;
                                        bw.Write(ptr + shift);
                                    }
                                }
                            }
                        }
                    }

                    //realignin
                    bw.BaseStream.Position = TagsList[TagsList.Length - 1].MetaOffset + TagsList[TagsList.Length - 1].MetaSize;
                    // Pads the file to 1024 bytes past the first 512-byte boundary at or after the
                    // end of the last tag's metadata. An end at 5000 gives 120 + 1024 = 1144 bytes
                    // of padding, so the file ends at 6144.
                    int align2 = 512 - ((int)bw.BaseStream.Position % 512);
                    align2 += (align2 == 512 ? 512 : 1024);
                    long fileEnd = bw.BaseStream.Position + align2;
                    byte end = 0xCD;
                    while (bw.BaseStream.Position < fileEnd)
                        bw.Write(end);
                    // The padding is 0xCD bytes, and SetLength also cuts off anything left over
                    // from a longer old file. The new length is then written at file offset 8.
                    bw.BaseStream.SetLength(fileEnd);
                    bw.BaseStream.Position = 8;
                    bw.Write((int)fileEnd);
                }
            }
        }
        public void WriteAll()
        {
            BitWriter bw = new BitWriter(Map.FileName, Endian.Little);
            WriteAll(bw);
            bw.Close();
        }
        /// <summary>
        /// Writes the entries in ascending order. Any path length change in Write updates the
        /// offsets of later tags in memory before those tags are written.
        /// </summary>
        public void WriteAll(BitWriter bw)
        {
            for (int i = 0; i < Map.Index.TagInfoCount; i++)
            {
                Write(bw, i);
            }
        }

        /// <summary>
        /// Opens the map file for read and write, with sharing left open, for the length of a
        /// single Append, and closes it before returning the copy.
        /// </summary>
        public Tag Append(int index, bool includeRawData, bool appendRawData)
		{
			FileStream fs = new FileStream(Map.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            Tag ret = Append(fs, TagsList[index], includeRawData, appendRawData);
            fs.Close();
            return ret;
        }
        /// <summary>
        /// Uses the caller's stream and leaves it open.
        /// </summary>
        public Tag Append(FileStream fs, int index, bool includeRawData, bool appendRawData)
        {
            return Append(fs, TagsList[index], includeRawData, appendRawData);
        }
        public Tag Append(Tag tag, bool includeRawData, bool appendRawData)
        {
			FileStream fs = new FileStream(Map.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            Tag ret = Append(fs, tag, includeRawData, appendRawData);
            fs.Close();
            return ret;
        }
        /// <summary>
        /// Everything from snapshotStart to the end of the last tag's metadata is copied into
        /// snapshot and then written back in pieces at new positions. readCursor is the read cursor
        /// into that copy and pieceLength is the length of the next piece, so each piece must
        /// advance readCursor by exactly what was consumed.
        /// </summary>
        public Tag Append(FileStream fs, Tag tag, bool includeRawData, bool appendRawData)
        {
            // Both wrap fs, so they share one position. Many steps below read through br and then
            // write through bw at the same spot.
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);

            //update tag and update meta values in the Header and Index values
            int last = TagsList.Length - 1;
            // The copy takes the current last tag's identity and metadata position, so it sits in
            // the last slot. The last tag moves behind it.
            Tag newTag = tag.Clone();

            newTag.Identity = TagsList[last].Identity;
            newTag.RawMetaOffset = TagsList[last].RawMetaOffset;
            newTag.MetaOffset = TagsList[last].MetaOffset;

            // The last tag's metadata moves by the copy's size. A last tag at 0x9000 with a
            // 0x200-byte copy ends up at 0x9200, before any later metaShift is added.
            TagsList[last].Identity += 65537;
            TagsList[last].RawMetaOffset += (newTag.MetaSize);
            TagsList[last].MetaOffset += (newTag.MetaSize);


            //---------------------------------------------------------
            //saving old tag's meta
            br.BaseStream.Position = tag.MetaOffset;
            // The source metadata is saved before anything is overwritten, and these bytes become
            // the copy's metadata.
            byte[] oldMeta = br.ReadBytes(tag.MetaSize);

            //---------------------------------------------------------
            //get raw data
            RawType rawType = RawType.None;
            // Raw data is only gathered when asked for. The type comes from Misc.GetRawType for
            // the tag type, and several types collect nothing here.
            if (includeRawData)
                rawType = Map.Misc.GetRawType(newTag.Type);

            List<RawInfo> raws = null;
            if (rawType != RawType.None)
            {
                raws = new List<RawInfo>();
                switch (rawType)
                {
                    case RawType.Sound:
                        break;
                    case RawType.Model:
                        // Each collected RawInfo stores its pointer's position relative to the tag
                        // start (RawOffsetDeclaration). Later the same field can be found in the
                        // copy and set to the new raw location. Entries whose offset is -1 or
                        // whose size is 0 are skipped.
                        br.BaseStream.Position = tag.MetaOffset + 36;
                        int count1 = br.ReadInt32();
                        int offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            RawInfo raw = new RawInfo();
                            br.BaseStream.Position = offset1 + i * 92 + 56;
                            raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                            raw.RawOffset = br.ReadInt32();
                            raw.RawSize = br.ReadInt32();
                            if (raw.RawOffset != -1 && raw.RawSize != 0)
                            {
                                Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                raws.Add(raw);
                            }
                        }
                        br.BaseStream.Position = tag.MetaOffset + 116;
                        count1 = br.ReadInt32();
                        offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            RawInfo raw = new RawInfo();
                            br.BaseStream.Position = offset1 + i * 88 + 52;
                            raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                            raw.RawOffset = br.ReadInt32();
                            raw.RawSize = br.ReadInt32();
                            if (raw.RawOffset != -1 && raw.RawSize != 0)
                            {
                                Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                raws.Add(raw);
                            }
                        }
                        break;
                    case RawType.BSP:
                        break;
                    case RawType.Lightmap:
                        break;
                    case RawType.Weather:
                        br.BaseStream.Position = tag.MetaOffset;
                        count1 = br.ReadInt32();
                        offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            RawInfo raw = new RawInfo();
                            br.BaseStream.Position = offset1 + i * 140 + 64;
                            raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                            raw.RawOffset = br.ReadInt32();
                            raw.RawSize = br.ReadInt32();
                            if (raw.RawOffset != -1 && raw.RawSize != 0)
                            {
                                Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                raws.Add(raw);
                            }
                        }
                        break;
                    case RawType.Decorator:
                        br.BaseStream.Position = tag.MetaOffset + 56;
                        RawInfo raw3 = new RawInfo();
                        raw3.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                        raw3.RawOffset = br.ReadInt32();
                        raw3.RawSize = br.ReadInt32();
                        if (raw3.RawOffset != -1 && raw3.RawSize != 0)
                        {
                            Map.Misc.ParsePointer(ref raw3.RawOffset, out raw3.RawLocation);
                            raws.Add(raw3);
                        }
                        break;
                    case RawType.ParticleModel:
                        br.BaseStream.Position = tag.MetaOffset + 160;
                        RawInfo raw4 = new RawInfo();
                        raw4.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                        raw4.RawOffset = br.ReadInt32();
                        raw4.RawSize = br.ReadInt32();
                        if (raw4.RawOffset != -1 && raw4.RawSize != 0)
                        {
                            Map.Misc.ParsePointer(ref raw4.RawOffset, out raw4.RawLocation);
                            raws.Add(raw4);
                        }
                        break;
                    case RawType.CoconutsModel:
                        br.BaseStream.Position = tag.MetaOffset + 80;
                        count1 = br.ReadInt32();
                        offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            RawInfo raw = new RawInfo();
                            br.BaseStream.Position = offset1 + i * 44 + 8;
                            raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                            raw.RawOffset = br.ReadInt32();
                            raw.RawSize = br.ReadInt32();
                            if (raw.RawOffset != -1 && raw.RawSize != 0)
                            {
                                Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                raws.Add(raw);
                            }
                        }
                        break;
                    case RawType.Animation:
                        br.BaseStream.Position = tag.MetaOffset + 172;
                        count1 = br.ReadInt32();
                        offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            RawInfo raw = new RawInfo();
                            // In this layout the size comes before the offset, unlike the other
                            // cases.
                            br.BaseStream.Position = offset1 + i * 20 + 4;
                            raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                            raw.RawSize = br.ReadInt32();
                            raw.RawOffset = br.ReadInt32();
                            if (raw.RawOffset != -1 && raw.RawSize != 0)
                            {
                                Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                raws.Add(raw);
                            }
                        }
                        break;
                    case RawType.Bitmap:
                        br.BaseStream.Position = tag.MetaOffset + 68;
                        count1 = br.ReadInt32();
                        offset1 = br.ReadInt32() - Map.Index.SecondaryMagic;
                        for (int i = 0; i < count1; i++)
                        {
                            for (int j = 0; j < 6; j++)
                            {
                                RawInfo raw = new RawInfo();
                                // Each bitmap element has six offsets at +28 and their sizes 24
                                // bytes further on, so the reader jumps 20 bytes after reading the
                                // offset.
                                br.BaseStream.Position = offset1 + i * 116 + 28 + j * 4;
                                raw.RawOffsetDeclaration = (int)br.BaseStream.Position - tag.MetaOffset;
                                raw.RawOffset = br.ReadInt32();
                                br.BaseStream.Position += 20;
                                raw.RawSize = br.ReadInt32();
                                if (raw.RawOffset != -1 && raw.RawSize != 0)
                                {
                                    Map.Misc.ParsePointer(ref raw.RawOffset, out raw.RawLocation);
                                    raws.Add(raw);
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            // Reads the first of the eight pointers at +408 in the first tag. Later it marks where
            // the padding after the old path index ends.
            br.BaseStream.Position = TagsList[0].MetaOffset + 408;
            int idBlockOffset = br.ReadInt32();
            // The padding between the end of the file table and the path index, before anything
            // changes.
            int oldPadding = Map.Header.FileTableIndexOffset - (Map.Header.FileTableOffset + Map.Header.FileTableSize);


            //---------------------------------------------------------
            //prepare for tially retarded algoirthms
            int snapshotStart = -1;

            byte[] snapshot = null;
            int readCursor = 0;
            int pieceLength = 0;

            int off = 0;

            //---------------------------------------------------------

            int next = 2048;
            // Non-bitmap raw data is inserted at Misc.GetNextAvailableInjectOffset, before the
            // file table. Bitmap raw data, or no raw data at all, leaves the file intact up to the
            // path index, so the snapshot can start there.
            if (rawType != RawType.None && rawType != RawType.Bitmap)
            {
                next = Map.Misc.GetNextAvailableInjectOffset(br, rawType);

                snapshotStart = next;
                br.BaseStream.Position = snapshotStart;
                // The snapshot covers everything from snapshotStart to the end of the last tag's
                // metadata, so every later piece can be copied from memory even after the file has
                // been overwritten.
                snapshot = br.ReadBytes(Map.Tags.TagsList[Map.Tags.TagsList.Length - 1].MetaOffset + Map.Tags.TagsList[Map.Tags.TagsList.Length - 1].MetaSize - snapshotStart);

                br.BaseStream.Position = snapshotStart;
                for (int i = 0; i < raws.Count; i++)
                {
                    // Raws are packed one after another from snapshotStart, and each new offset is
                    // recorded for patching the copy later.
                    raws[i].NewRawOffset = (int)br.BaseStream.Position;
                    if (raws[i].RawLocation == RawLocation.Internal)
                    {
                        br.BaseStream.Position = raws[i].RawOffset;
                        byte[] data = br.ReadBytes(raws[i].RawSize);

                        bw.BaseStream.Position = raws[i].NewRawOffset;
                        bw.Write(data);
                    }
                    else
                    {
                        FileStream fs2 = Map.Prefs.GetRawStream(raws[i].RawLocation);
                        // When GetRawStream returns null, zeroed bytes of the same size are
                        // written, so the layout still matches the declared sizes.
                        if (fs2 == null)
                            bw.Write(new byte[raws[i].RawSize]);
                        else
                        {
                            BitReader br2 = new BitReader(fs2, Endian.Little);
                            br2.BaseStream.Position = raws[i].RawOffset;
                            bw.Write(br2.ReadBytes(raws[i].RawSize));
                            br2.Close();
                        }
                    }
                    off += raws[i].RawSize;

                    // Each raw block is padded to 512 bytes. A size of 1000 adds 24 bytes, so off
                    // grows by 1024.
                    int align = 512 - raws[i].RawSize % 512;
                    if (align != 512)
                    {
                        bw.Write(new byte[align]);
                        off += align;
                    }
                }

                if (off != 0)
                {
                    // With raw data injected at snapshotStart, the snapshot is written back up to the
                    // last tag's path. readCursor then skips the old path index, which is rebuilt
                    // further down.
                    pieceLength = Map.Header.FileTableOffset + TagsList[last].PathOffset - snapshotStart;
                    bw.Write(snapshot, readCursor, pieceLength);
                    readCursor = Map.Header.FileTableIndexOffset - snapshotStart;
                    //fix header
                    bw.BaseStream.Position = 352;
                    // String table fields at 352, 364 and the one after it, and FileTableOffset at
                    // 708, all lie after the inserted raws, so each moves by off.
                    bw.Write(Map.Header.StringTable128Offset += off);

                    bw.BaseStream.Position = 364;
                    bw.Write(Map.Header.StringTableIndexOffset += off);

                    bw.Write(Map.Header.StringTableOffset += off);

                    bw.BaseStream.Position = 708;
                    bw.Write(Map.Header.FileTableOffset += off);
                }
                else
                    // Nothing was injected: the file before the path index is unchanged, and the
                    // snapshot is read from the old path index on, as in the other branches.
                    readCursor = Map.Header.FileTableIndexOffset - snapshotStart;
            }
            else
            {
                snapshotStart = Map.Header.FileTableIndexOffset;

                br.BaseStream.Position = snapshotStart;
                snapshot = br.ReadBytes(Map.Tags.TagsList[Map.Tags.TagsList.Length - 1].MetaOffset + Map.Tags.TagsList[Map.Tags.TagsList.Length - 1].MetaSize - snapshotStart);
            }

            // New paths go where the last tag's path started. The copy's path comes first, then
            // the last tag's path, so path order matches tag order once the copy takes slot last.
            bw.BaseStream.Position = Map.Header.FileTableOffset + TagsList[last].PathOffset;
            // Appends the digit 2 to the path, then tries 3, 4 and so on, until no tag of this
            // type has that path. For example, "a\b" becomes "a\b2", or "a\b3" if that already
            // exists.
            newTag.Path += 2;
            for (int v = 3; IndexOf(newTag.Type, newTag.Path) != -1; v++)
            {
                newTag.Path = tag.Path + v;
            }
            newTag.PathLength = newTag.Path.Length;
            newTag.PathOffset = (int)bw.BaseStream.Position - Map.Header.FileTableOffset;
            bw.Write(newTag.Path);
            bw.Write((byte)0x00);

            TagsList[last].PathOffset = (int)bw.BaseStream.Position - Map.Header.FileTableOffset;
            bw.Write(TagsList[last].Path);
            bw.Write((byte)0x00);


            // metaShift tracks how far data after the file table moves. It starts at the new path
            // plus terminator and later gains the change in padding, the path index growth, the
            // injected raws and the 16-byte entry.
            int metaShift = newTag.PathLength + 1;
            Map.Header.FileTableSize += metaShift;
            Map.Header.FileTableCount += 1;
            int align1 = 512 - Map.Header.FileTableSize % 512;
            if (align1 != 512)
            {
                bw.Write(new byte[align1]);
            }
            else
                align1 = 0;
            metaShift += align1 - oldPadding;

            Map.Header.FileTableIndexOffset = (int)bw.BaseStream.Position;
            // All old path index entries are copied. The old last entry points to the start of the
            // last tag's old path, which now holds the copy's path, so it serves for the copy. The
            // last tag's new offset is appended after it.
            pieceLength = TagsList.Length * 4;
            bw.Write(snapshot, readCursor, pieceLength);

            // Recomputed as the padding between the end of the old path index and idBlockOffset,
            // so the next piece can skip it.
            oldPadding = idBlockOffset - (snapshotStart + readCursor + pieceLength);

            bw.Write(TagsList[last].PathOffset);
            metaShift += 4;
            // The path index is now pieceLength+4 bytes. For example, 100 tags give 404 bytes and
            // 108 bytes of padding.
            int align2 = 512 - ((pieceLength + 4) % 512);
            if (align2 != 512)
            {
                bw.Write(new byte[align2]);
            }
            else
                align2 = 0;
            metaShift += align2 - oldPadding;

            metaShift += off;

            // ptrShift captures the shift so far, before bitmap raws and the 16-byte entry are
            // added. It applies to the pointer pairs, CrazyOffset and the bitmap raw pointers.
            int ptrShift = metaShift;

            // Skips the old path index and its padding in the snapshot, then copies up to the old
            // CrazyOffset and records where that section now begins.
            readCursor += pieceLength + oldPadding;
            pieceLength = Map.Header.CrazyOffset - (snapshotStart + readCursor);
            bw.Write(snapshot, readCursor, pieceLength);

            Map.Header.CrazyOffset = (int)bw.BaseStream.Position;
            readCursor += pieceLength;
            pieceLength = Map.Header.IndexOffset - (snapshotStart + readCursor);
            bw.Write(snapshot, readCursor, pieceLength);

            // Bitmap raws are written just before the tag index, so all of them count toward
            // metaShift but not toward ptrShift.
            if (rawType == RawType.Bitmap)
            {
                next = (int)bw.BaseStream.Position;
                //write a swag of raws for bitmaps
                for (int i = 0; i < raws.Count; i++)
                {
                    raws[i].NewRawOffset = (int)bw.BaseStream.Position;
                    if (raws[i].RawLocation == RawLocation.Internal)
                    {
                        // Internal bitmap raw data is read from the snapshot relative to
                        // snapshotStart, since the file around it has already been overwritten.
                        bw.Write(snapshot, raws[i].RawOffset - snapshotStart, raws[i].RawSize);
                    }
                    else
                    {
                        FileStream fs2 = Map.Prefs.GetRawStream(raws[i].RawLocation);
                        if (fs2 == null)
                            bw.Write(new byte[raws[i].RawSize]);
                        else
                        {
                            BitReader br2 = new BitReader(fs2, Endian.Little);
                            br2.BaseStream.Position = raws[i].RawOffset;
                            bw.Write(br2.ReadBytes(raws[i].RawSize));
                            br2.Close();
                        }
                    }
                    off += raws[i].RawSize;

                    int align = 512 - raws[i].RawSize % 512;
                    if (align != 512)
                    {
                        bw.Write(new byte[align]);
                        off += align;
                    }
                }
                metaShift += off;
            }

            Map.Header.IndexOffset = (int)bw.BaseStream.Position;

            readCursor += pieceLength;
            pieceLength = Map.Index.TagInfoIndexOffset - (snapshotStart + readCursor);
            bw.Write(snapshot, readCursor, pieceLength);
            readCursor += pieceLength;

            // Copies every old entry except the last one. Then it writes the copy's entry and the
            // updated last entry, which adds one 16-byte entry.
            pieceLength = (TagsList.Length - 1) * 16;
            bw.Write(snapshot, readCursor, pieceLength);

            bw.WriteBTFString(newTag.Type);
            bw.Write(newTag.Identity);
            bw.Write(newTag.RawMetaOffset);
            bw.Write(newTag.MetaSize);

            bw.WriteBTFString(TagsList[last].Type);
            bw.Write(TagsList[last].Identity);
            bw.Write(TagsList[last].RawMetaOffset);
            bw.Write(TagsList[last].MetaSize);
            metaShift += 16;

            Map.Index.TagInfoCount += 1;
            int indexLength = (int)bw.BaseStream.Position - Map.Header.IndexOffset;
            // If the grown tag index still fits within IndexSize, the extra entry uses existing
            // slack. The old last entry and 16 slack bytes are skipped in the snapshot, and
            // nothing after the index moves for it. Otherwise only the old last entry is skipped,
            // and the index and everything after it grow by 16.
            if (indexLength <= Map.Header.IndexSize)
            {
                metaShift -= 16;
                readCursor += pieceLength + 16 + 16;
            }
            else
            {
                readCursor += pieceLength + 16;
                Map.Header.IndexSize += 16;
            }

            // The copy's metadata is placed right before the last tag's metadata, at the old last
            // position in snapshot terms, and the last tag's bytes follow it.
            pieceLength = newTag.MetaOffset - (snapshotStart + readCursor);
            bw.Write(snapshot, readCursor, pieceLength);

            bw.Write(oldMeta);
            readCursor += pieceLength;

            pieceLength = TagsList[last].MetaSize;
            bw.Write(snapshot, readCursor, pieceLength);


            // Same end padding as in Write: 1024 bytes past the first 512 boundary at or after the
            // end of the last tag's metadata.
            int align3 = 512 - (int)bw.BaseStream.Position % 512;
            align3 += (align3 == 512 ? 512 : 1024);

            int realPos = (int)bw.BaseStream.Position + align3;
            byte end = 0xCD;
            while (bw.BaseStream.Position < realPos)
                bw.Write(end);
            bw.BaseStream.SetLength(realPos);
            bw.BaseStream.Position = 8;
            bw.Write(realPos);

            //fix header
            bw.BaseStream.Position = 16;
            bw.Write(Map.Header.IndexOffset);
            bw.Write(Map.Header.IndexSize);

            // MetaSize grows to reach the new file end from the MetaStart that moved with the index
            // (by metaShift), and NonRawSize grows by the same amount.
            int shift = realPos - (Map.Header.MetaStart + metaShift) - Map.Header.MetaSize; // fix taginfo count afterwards

            bw.Write(Map.Header.MetaSize += shift);
            bw.Write(Map.Header.NonRawSize += shift);

            // FileTableCount is at 704. The four bytes of FileTableOffset are skipped, and
            // FileTableSize and FileTableIndexOffset follow.
            bw.BaseStream.Position = 704;
            bw.Write(Map.Header.FileTableCount);
            bw.BaseStream.Position += 4;
            bw.Write(Map.Header.FileTableSize);
            bw.Write(Map.Header.FileTableIndexOffset);

            //fix taginfocount in index
            bw.BaseStream.Position = Map.Header.IndexOffset + 24;
            bw.Write(Map.Index.TagInfoCount);



            // How far the copy sits from its source, in pre-shift offsets. A source at 0x1000 with
            // the copy at 0x5000 gives 0x4000 to add to the copy's internal pointers.
            int metaDelta = newTag.MetaOffset - tag.MetaOffset;



            //fix tag references
            br.BaseStream.Position = newTag.MetaOffset + metaShift + 4;
            for (int i = 4; i < newTag.MetaSize; i += 4)
            {
                int ptr1 = br.ReadInt32();
                int ptr1_cor = ptr1 - Map.Index.SecondaryMagic;
                // Pointers that fall inside the source tag's range are moved by metaDelta so that
                // the copy points into its own data. After each match the next four bytes are
                // skipped, because the writer steps past them.
                if (ptr1_cor >= tag.MetaOffset && ptr1_cor <= tag.MetaOffset + newTag.MetaSize)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(ptr1 + metaDelta);
                    bw.BaseStream.Position += 4;
                    i += 4;
                }
            }
            // The last tag's metadata moved by the copy's size. Pointers into its old range, which
            // starts at newTag.MetaOffset, get newTag.MetaSize added.
            br.BaseStream.Position = TagsList[last].MetaOffset + metaShift + 4;
            for (int i = 4; i < TagsList[last].MetaSize; i += 4)
            {
                int ptr1 = br.ReadInt32();
                int ptr1_cor = ptr1 - Map.Index.SecondaryMagic;
                if (ptr1_cor >= newTag.MetaOffset && ptr1_cor <= newTag.MetaOffset + TagsList[last].MetaSize)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(ptr1 + newTag.MetaSize);
                    bw.BaseStream.Position += 4;
                    i += 4;
                }
            }

            //fix self references
            br.BaseStream.Position = TagsList[last].MetaOffset + metaShift;
            for (int i = 0; i < TagsList[last].MetaSize; i += 4)
            {
                int ptr1 = br.ReadInt32();
                if (ptr1 == newTag.Identity)
                {
                    bw.BaseStream.Position -= 4;
                    bw.Write(TagsList[last].Identity);
                }
            }

            // Stores the last tag's new identity at 756 bytes into the first tag's shifted
            // metadata.
            bw.BaseStream.Position = TagsList[0].MetaOffset + metaShift + 756;
            bw.Write(TagsList[last].Identity);

            //fix meta
            if (metaShift != 0)
            {
                // Applies metaShift in memory, with the same sbsp and ltmp exception as in Write,
                // and updates the copy as well.
                for (int i = 0; i < TagsList.Length; i++)
                {
                    if (TagsList[i].Type != "sbsp" && TagsList[i].Type != "ltmp")
                        TagsList[i].MetaOffset += metaShift;
                }
                newTag.MetaOffset += metaShift;
                Map.Index.ShiftValuesInApp(metaShift);
            }

            if (ptrShift != 0)
            {
                // The eight pointer pairs and CrazyOffset are moved by ptrShift, not metaShift.
                // CrazyOffset already holds its new value in memory and is only written out at
                // 344.
                br.BaseStream.Position = TagsList[0].MetaOffset + 408;
                for (int i = 0; i < 8; i++)
                {
                    int tagPointer = br.ReadInt32() + ptrShift;
                    int dataPointer = br.ReadInt32() + ptrShift;
                    br.BaseStream.Position -= 8;
                    bw.Write(tagPointer);
                    bw.Write(dataPointer);
                    bw.BaseStream.Position += 20;
                }

                bw.BaseStream.Position = 344;
                bw.Write(Map.Header.CrazyOffset);
                Map.Misc.ShiftBitmapRawPointers(fs, ptrShift, 0);
            }
            if (rawType != RawType.None)
            {
                for (int i = 0; i < raws.Count; i++)
                {
                    // Points each raw field of the copy at its new block, using the declaration
                    // offsets gathered from the source. ShiftRawPointers is then given the total
                    // raw size and the insert offset.
                    bw.BaseStream.Position = newTag.MetaOffset + raws[i].RawOffsetDeclaration;
                    bw.Write(raws[i].NewRawOffset);
                }
                Map.Misc.ShiftRawPointers(fs, off, next);
            }


            // Places the copy in slot last and moves the last tag to the new final slot, matching
            // the order of entries, paths and metadata in the file.
            Tag[] tags2 = new Tag[TagsList.Length + 1];
            TagsList.CopyTo(tags2, 0);
            tags2[tags2.Length - 1] = tags2[last];
            tags2[last] = newTag;
            TagsList = tags2;

            return newTag;
        }
    }
}
