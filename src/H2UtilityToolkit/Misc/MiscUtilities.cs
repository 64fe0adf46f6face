/*
 * Locates and relocates raw data blocks that tags point into. ParsePointer splits a raw offset
 * into two location bits and a 30-bit offset, and GetRawType maps a four-character tag type to a
 * RawType. GetNextAvailableInjectOffset walks every tag of one raw type through its meta, turning
 * memory pointers into file offsets with SecondaryMagic or a BSP's own Magic. It returns where
 * space begins after the internal block with the largest start offset. ShiftRawPointers and
 * ShiftBitmapRawPointers repeat those meta walks on a caller's FileStream and add a shift in place
 * to each internal offset at or above a threshold.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Extended;
using H2UtilityToolkit.Essentials;

namespace H2UtilityToolkit.Misc
{
    public class MiscUtilities
    {
        private Map __map__;
        /// <summary>
        /// This Map supplies the tag list, SecondaryMagic, SBSP declarations and the Misc helper
        /// used below, and every method dereferences them. The map's tags and index must therefore
        /// be loaded before any call.
        /// </summary>
        public Map Map { get { return __map__; } set { __map__ = value; } }

        public MiscUtilities(Map map) { this.Map = map; }

        /// <summary>
        /// Splits a raw offset in place: bits 30 and 31 pick the location and are then cleared from
        /// ptr, leaving a 30-bit offset. For example 0x80001200 gives Shared with ptr 0x1200, while
        /// 0x00004000 gives Internal with ptr unchanged. Every caller in this class acts only on
        /// Internal results.
        /// </summary>
        public void ParsePointer(ref int ptr, out RawLocation rawLoc)
        {
            // An int ANDed with a uint constant promotes both to long, so a negative ptr is
            // sign-extended first. The mask still keeps only bits 30 and 31, giving one of the
            // four positive case constants.
            long locationBits = ptr & 0xC0000000;
            ptr &= 0x3FFFFFFF;
            switch (locationBits)
            {
                case 0x40000000:
                    rawLoc = RawLocation.MainMenu;
                    break;
                case 0x80000000:
                    rawLoc = RawLocation.Shared;
                    break;
                case 0xC0000000:
                    rawLoc = RawLocation.Single_Player_Shared;
                    break;
                // Both location bits are clear, so the offset is a position in this map's own
                // file.
                default:
                    rawLoc = RawLocation.Internal;
                    break;
            }
        }
        /// <summary>
        /// Maps a tag type to the RawType used by GetNextAvailableInjectOffset. The string switch
        /// is exact and case-sensitive, so SND! would not match snd!.
        /// </summary>
        public RawType GetRawType(string type)
        {
            switch (type)
            {
                case "snd!":
                    return RawType.Sound;
                case "mode":
                    return RawType.Model;
                case "sbsp":
                    return RawType.BSP;
                case "ltmp":
                    return RawType.Lightmap;
                case "weat":
                    return RawType.Weather;
                case "DECR":
                    return RawType.Decorator;
                case "PRTM":
                    return RawType.ParticleModel;
                case "ugh!":
                    return RawType.CoconutsModel;
                case "jmad":
                    return RawType.Animation;
                case "bitm":
                    return RawType.Bitmap;
                // Any other type, including null, yields None, which makes
                // GetNextAvailableInjectOffset return 0x800 without scanning.
                default:
                    return RawType.None;
            }
        }
        /// <summary>
        /// Returns the first offset after the internal raw block with the largest start offset
        /// among tags of rawType, padding that block's size up to a multiple of 512. Each case
        /// reads offset and size pairs from the type's meta and skips pairs whose offset is -1 or
        /// size is 0. It strips location bits and keeps only Internal offsets above the running
        /// maximum. The stream position of br is left wherever the last read ended.
        /// </summary>
        public int GetNextAvailableInjectOffset(BitReader br, RawType rawType)
        {
            // 0x800 is the floor, so only blocks starting beyond it can win. Because ptr and
            // ptrSize change together, ptr still equal to 0x800 after a scan means nothing was
            // found and ptrSize is still 0.
            int ptr = 0x800, ptrSize = 0;
            switch (rawType)
            {
                // Sound raw is reached indirectly: each snd! tag gives an index into tables held
                // by one named ugh! tag, and those tables lead to permutation entries holding
                // offset and size. Every fallback chain ends here, and this case always returns.
                case RawType.Sound:
                    {
                        // The ugh! tag is found by type and exact name once, then reused for every
                        // snd! tag in the loop.
                        Tag coconuts = this.Map.Tags.TagsList[this.Map.Tags.IndexOf("ugh!", "i've got a lovely bunch of coconuts")];
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "snd!")
                            {
                                br.BaseStream.Position = Map.Tags.TagsList[i].MetaOffset + 8;
                                // The Int16 at +8 of the sound meta is this sound's index into the
                                // 12-byte table reached from the ugh! tag.
                                int soundBnk = br.ReadInt16();
                                int soundCnt = br.ReadByte();

                                br.BaseStream.Position = coconuts.MetaOffset + 32 + 4;
                                // The ugh! meta holds memory pointers at +36, +44 and +68;
                                // subtracting SecondaryMagic turns each into a file offset.
                                int promotionsPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                // Entry soundBnk of the 12-byte table holds, at +8, an Int16 index
                                // into the 16-byte table read next.
                                br.BaseStream.Position = promotionsPtr + soundBnk * 12 + 8;
                                int bnkOff = br.ReadInt16();
                                int bnkCnt = br.ReadInt16();

                                br.BaseStream.Position = coconuts.MetaOffset + 40 + 4;
                                int bankPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                // In that 16-byte entry, the Int16 at +12 is the first permutation
                                // index and the following Int16 is the permutation count.
                                br.BaseStream.Position = bankPtr + bnkOff * 16 + 12;
                                int permutationOff = br.ReadInt16();
                                int permutationCnt = br.ReadInt16();

                                br.BaseStream.Position = coconuts.MetaOffset + 64 + 4;
                                int permutationPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;

                                for (int j = 0; j < permutationCnt; j++)
                                {
                                    // Permutations are 12-byte entries starting at index
                                    // permutationOff, each beginning with an Int32 offset and then
                                    // an Int32 size. For permutationOff 3 and j 1 the read is at
                                    // permutationPtr + 48.
                                    br.BaseStream.Position = permutationPtr + permutationOff * 12 + j * 12;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    
                                    // An offset of -1 means no raw data and a size of 0 means an
                                    // empty block; neither can mark the end of used space.
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        // Location bits are stripped before the comparison, so
                                        // 0x40005000 becomes 0x5000 but is then dropped as
                                        // MainMenu.
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                        // Only Internal offsets count toward this file's end;
                                        // MainMenu, Shared and Single_Player_Shared entries are
                                        // ignored.
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            // The test is strictly greater, so on a tie the first
                                            // block found is kept, and ptrSize always belongs to
                                            // the block in ptr.
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The block's size is rounded up to 512 and added to ptr; the outer % 512
                        // makes an already aligned size add no padding. With ptr 0x5000 and size
                        // 0x300, 0x300 % 512 is 256, the padding is 256 and the result is 0x5400.
                        // A size of 0x400 also gives 0x5400. The result is 512-aligned only when
                        // ptr is.
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                // Model raw sits in two blocks of the mode meta, and both feed the same running
                // maximum.
                case RawType.Model:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "mode")
                            {
                                // +36 holds a count followed by a memory pointer; entries are 92
                                // bytes with offset and size at +56.
                                br.BaseStream.Position = Map.Tags.TagsList[i].MetaOffset + 36;
                                int regionCnt = br.ReadInt32();
                                int regionPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < regionCnt; j++)
                                {
                                    br.BaseStream.Position = regionPtr + j * 92 + 56;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                                // The second block is at +116, with 88-byte entries holding offset
                                // and size at +52.
                                br.BaseStream.Position = Map.Tags.TagsList[i].MetaOffset + 116;
                                regionCnt = br.ReadInt32();
                                regionPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < regionCnt; j++)
                                {
                                    br.BaseStream.Position = regionPtr + j * 88 + 52;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // No internal block above 0x800 was found, so the search moves to another
                        // raw type. The chain runs Bitmap, Animation, CoconutsModel,
                        // ParticleModel, Decorator, Weather, Lightmap, BSP, Model, Sound. Each
                        // jump starts with ptr 0x800 and ptrSize 0, so the next case scans fresh,
                        // and if Sound also finds nothing, 0x800 is returned.
                        if (ptr == 0x800) goto case RawType.Sound;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                // BSP meta is read through the map's SBSP declarations, which supply the meta's
                // file offset and its own Magic. SecondaryMagic is not used for these pointers.
                case RawType.BSP:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "sbsp")
                            {
                                // Tags for which IndexOfSBSP returns -1 are skipped without any
                                // read.
                                int index = this.Map.SBSP.IndexOfSBSP(this.Map.Tags.TagsList[i].Identity);
                                if (index == -1) continue;

                                // This block is at +172, with 176-byte entries holding offset and
                                // size at +40.
                                br.BaseStream.Position = this.Map.SBSP.BSPDeclarations[index].MetaOffset + 172;
                                int uintSecs = br.ReadInt32();
                                int uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                for (int j = 0; j < uintSecs; j++)
                                {
                                    br.BaseStream.Position = uintSecsOffs + j * 176 + 40;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal) 
                                        { 
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            } 
                                        }
                                    }
                                }
                                // This block is at +328, with 200-byte entries holding offset and
                                // size at +40.
                                br.BaseStream.Position = this.Map.SBSP.BSPDeclarations[index].MetaOffset + 328;
                                uintSecs = br.ReadInt32();
                                uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                for (int j = 0; j < uintSecs; j++)
                                {
                                    br.BaseStream.Position = uintSecsOffs + j * 200 + 40;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }

                                //I have no idea what this vertex buffer is but it's really odd.
                                br.BaseStream.Position = this.Map.SBSP.BSPDeclarations[index].MetaOffset + 580;
                                uintSecs = br.ReadInt32();
                                uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                // Only the first element of the block at +580 is followed. Its +16
                                // holds the count and pointer of 44-byte entries whose offset and
                                // size sit at +0 and +4. An empty block has no first element.
                                if (uintSecs != 0)
                                {
                                    br.BaseStream.Position = uintSecsOffs + 16;
                                    uintSecs = br.ReadInt32();
                                    uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                }
                                // If the +580 block was empty, uintSecs is still 0 here and this
                                // loop does nothing.
                                for (int k = 0; k < uintSecs; k++)
                                {
                                    br.BaseStream.Position = uintSecsOffs + k * 44;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                                // This block is at +548, with 172-byte entries holding offset and
                                // size at +16.
                                br.BaseStream.Position = this.Map.SBSP.BSPDeclarations[index].MetaOffset + 548;
                                uintSecs = br.ReadInt32();
                                uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                for (int k = 0; k < uintSecs; k++)
                                {
                                    br.BaseStream.Position = uintSecsOffs + k * 172 + 16;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.Model;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                // A lightmap also needs a BSP declaration, looked up by the ltmp tag's own
                // identity. That declaration's Magic converts the lightmap's pointers.
                case RawType.Lightmap:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "ltmp")
                            {
                                int index = this.Map.SBSP.IndexOfSBSP(this.Map.Tags.TagsList[i].Identity);
                                if (index == -1) continue;

                                // Reads the pointer at +132 of the ltmp meta and moves 64 bytes
                                // into the element it points to, so only that first element's
                                // block is followed.
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 128 + 4;
                                br.BaseStream.Position = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic + 64;
                                int uintSecs = br.ReadInt32();
                                // These are 56-byte entries with offset and size at +12.
                                int uintSecsOffs = br.ReadInt32() - this.Map.SBSP.BSPDeclarations[index].Magic;
                                for (int j = 0; j < uintSecs; j++)
                                {
                                    br.BaseStream.Position = uintSecsOffs + j * 56 + 12;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.BSP;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                case RawType.Weather:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "weat")
                            {
                                // Weather meta begins directly with a count and a pointer; entries
                                // are 140 bytes with offset and size at +64.
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset;
                                int entryCount = br.ReadInt32();
                                int entryPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < entryCount; j++)
                                {
                                    br.BaseStream.Position = entryPtr + j * 140 + 64;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.Lightmap;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                case RawType.Decorator:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "DECR")
                            {
                                // Each decorator tag holds a single offset and size pair at +56,
                                // so there is no inner loop.
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 56;
                                int rawOffset = br.ReadInt32();
                                int rawSize = br.ReadInt32();
                                if (rawOffset != -1 && rawSize != 0)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset > ptr)
                                        {
                                            ptr = rawOffset;
                                            ptrSize = rawSize;
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.Weather;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                case RawType.ParticleModel:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "PRTM")
                            {
                                // Particle model tags likewise hold one pair, at +160.
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 160;
                                int rawOffset = br.ReadInt32();
                                int rawSize = br.ReadInt32();
                                if (rawOffset != -1 && rawSize != 0)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset > ptr)
                                        {
                                            ptr = rawOffset;
                                            ptrSize = rawSize;
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.Decorator;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                case RawType.CoconutsModel:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "ugh!")
                            {
                                // +80 holds a count and a pointer; entries are 44 bytes with
                                // offset and size at +8.
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 80;
                                int soundRefs = br.ReadInt32();
                                int soundPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < soundRefs; j++)
                                {
                                    br.BaseStream.Position = soundPtr + j * 44 + 8;
                                    int rawOffset = br.ReadInt32();
                                    int rawSize = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.ParticleModel;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                case RawType.Animation:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "jmad")
                            {
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 172;
                                int entryCount = br.ReadInt32();
                                int entryPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < entryCount; j++)
                                {
                                    // In these 20-byte entries the size comes before the offset,
                                    // at +4 and +8, so the two reads are in reverse order compared
                                    // with the other cases.
                                    br.BaseStream.Position = entryPtr + j * 20 + 4;
                                    int rawSize = br.ReadInt32();
                                    int rawOffset = br.ReadInt32();
                                    if (rawOffset != -1 && rawSize != 0)
                                    {
                                        RawLocation rawLocation;
                                        Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                        if (rawLocation == RawLocation.Internal)
                                        {
                                            if (rawOffset > ptr)
                                            {
                                                ptr = rawOffset;
                                                ptrSize = rawSize;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.CoconutsModel;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                // Each 116-byte bitmap entry carries six offset slots and six matching size slots,
                // and all six pairs are checked.
                case RawType.Bitmap:
                    {
                        for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "bitm")
                            {
                                br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 68;
                                int bitmCount = br.ReadInt32();
                                int bitmOffset = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                                for (int j = 0; j < bitmCount; j++)
                                {
                                    for (int k = 0; k < 6; k++)
                                    {
                                        // The offset slots sit at +28, +32 and so on up to +48 of
                                        // the entry.
                                        br.BaseStream.Position = bitmOffset + j * 116 + 28 + k * 4;
                                        int rawOffset = br.ReadInt32();
                                        // After the read the stream is 4 bytes past the offset
                                        // slot, so 20 more reaches its size 24 bytes later. For k
                                        // 2 the offset is at +36 and the size at +60.
                                        br.BaseStream.Position += 20;
                                        int rawSize = br.ReadInt32();
                                        if (rawOffset != -1 && rawSize != 0)
                                        {
                                            RawLocation rawLocation;
                                            Map.Misc.ParsePointer(ref rawOffset, out rawLocation);
                                            if (rawLocation == RawLocation.Internal)
                                            {
                                                if (rawOffset > ptr)
                                                {
                                                    ptr = rawOffset;
                                                    ptrSize = rawSize;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (ptr == 0x800) goto case RawType.Animation;
                        return ptr + ptrSize + (512 - (ptrSize % 512)) % 512;
                    }
                // RawType.None and any other value skip the scan and return the 0x800 floor.
                default:
                    return 0x800;
            }
        }
        /// <summary>
        /// Adds shift to every Internal raw offset at or above minOffset in snd!, mode, weat, DECR,
        /// PRTM, ugh! and jmad tags, writing each new value back into the meta on fs. Other tag
        /// types fall through the switch untouched, and bitm has no case here. Sizes are never read
        /// or changed, and a negative shift moves offsets down the same way.
        /// </summary>
        public void ShiftRawPointers(FileStream fs, int shift, int minOffset)
        {
            // Both wrappers are built on fs, and the in-place rewrite relies on their BaseStream
            // positions moving together. None of fs, br or bw is closed here.
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);

            // SBSP.ShiftPointers gets the same stream, shift and threshold before any tag is
            // visited.
            this.Map.SBSP.ShiftPointers(fs, shift, minOffset);
            for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
            {
                switch (this.Map.Tags.TagsList[i].Type)
                {
                    case "snd!":
                        {
                            // The named ugh! tag is looked up again for each snd! tag, and the
                            // table walk matches the Sound scan in GetNextAvailableInjectOffset.
                            Tag coconuts = this.Map.Tags.TagsList[this.Map.Tags.IndexOf("ugh!", "i've got a lovely bunch of coconuts")];
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 8;
                            int soundBnk = br.ReadInt16();
                            int soundCnt = br.ReadByte();

                            br.BaseStream.Position = coconuts.MetaOffset + 32 + 4;
                            int promotionsPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            br.BaseStream.Position = promotionsPtr + soundBnk * 12 + 8;
                            int bnkOff = br.ReadInt16();
                            int bnkCnt = br.ReadInt16();

                            br.BaseStream.Position = coconuts.MetaOffset + 40 + 4;
                            int bankPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            br.BaseStream.Position = bankPtr + bnkOff * 16 + 12;
                            int permutationOff = br.ReadInt16();
                            int permutationCnt = br.ReadInt16();

                            br.BaseStream.Position = coconuts.MetaOffset + 64 + 4;
                            int permutationPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            // PERMS
                            for (int j = 0; j < permutationCnt; j++)
                            {
                                br.BaseStream.Position = permutationPtr + permutationOff * 12 + j * 12;
                                // Only the offset is read; the size that follows is not needed for
                                // a shift.
                                int rawOffset = br.ReadInt32();

                                // Unlike the scan, a zero size does not exclude an entry here;
                                // only -1 does.
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        // The threshold is inclusive: with minOffset 0x20000 and
                                        // shift 0x1000, 0x20000 becomes 0x21000 while 0x1FFFF
                                        // stays.
                                        if (rawOffset >= minOffset)
                                        {
                                            // ReadInt32 left the stream 4 bytes past the field, so
                                            // stepping back makes the write overwrite that same
                                            // Int32. An Internal offset has both location bits
                                            // clear, so the sum is written with no bits to
                                            // restore.
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    // Same two blocks and strides as the Model scan: 92-byte entries with the
                    // offset at +56 from the +36 block, and 88-byte entries with the offset at +52
                    // from the +116 block.
                    case "mode":
                        {
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 36;
                            int regionCnt = br.ReadInt32();
                            int regionPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            for (int j = 0; j < regionCnt; j++)
                            {
                                br.BaseStream.Position = regionPtr + j * 92 + 56;
                                int rawOffset = br.ReadInt32();
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset >= minOffset)
                                        {
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 116;
                            regionCnt = br.ReadInt32();
                            regionPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            for (int j = 0; j < regionCnt; j++)
                            {
                                br.BaseStream.Position = regionPtr + j * 88 + 52;
                                int rawOffset = br.ReadInt32();
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset >= minOffset)
                                        {
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case "weat":
                        {
                            // Count and pointer sit at meta +0, with a 140-byte stride and the
                            // offset at +64, as in the Weather scan.
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset;
                            int entryCount = br.ReadInt32();
                            int entryPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            for (int j = 0; j < entryCount; j++)
                            {
                                br.BaseStream.Position = entryPtr + j * 140 + 64;
                                int rawOffset = br.ReadInt32();
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset >= minOffset)
                                        {
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case "DECR":
                        {
                            // The single offset field is at +56, as in the Decorator scan.
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 56;
                            int rawOffset = br.ReadInt32();
                            if (rawOffset != -1)
                            {
                                RawLocation rawLocation;
                                Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                if (rawLocation == RawLocation.Internal)
                                {
                                    if (rawOffset >= minOffset)
                                    {
                                        bw.BaseStream.Position -= 4;
                                        bw.Write(rawOffset + shift);
                                    }
                                }
                            }
                            break;
                        }
                    case "PRTM":
                        {
                            // The single offset field is at +160, as in the ParticleModel scan.
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 160;
                            int rawOffset = br.ReadInt32();
                            if (rawOffset != -1)
                            {
                                RawLocation rawLocation;
                                Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                if (rawLocation == RawLocation.Internal)
                                {
                                    if (rawOffset >= minOffset)
                                    {
                                        bw.BaseStream.Position -= 4;
                                        bw.Write(rawOffset + shift);
                                    }
                                }
                            }
                            break;
                        }
                    case "ugh!":
                        {
                            // Count and pointer sit at +80, with a 44-byte stride and the offset
                            // at +8, as in the CoconutsModel scan.
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 80;
                            int soundRefs = br.ReadInt32();
                            int soundPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            for (int j = 0; j < soundRefs; j++)
                            {
                                br.BaseStream.Position = soundPtr + j * 44 + 8;
                                int rawOffset = br.ReadInt32();
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset >= minOffset)
                                        {
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case "jmad":
                        {
                            br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 172;
                            int entryCount = br.ReadInt32();
                            int entryPtr = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                            for (int j = 0; j < entryCount; j++)
                            {
                                // The offset is the second Int32 of each 20-byte entry, after the
                                // size at +4, hence +4 + 4.
                                br.BaseStream.Position = entryPtr + j * 20 + 4 + 4;
                                int rawOffset = br.ReadInt32();
                                if (rawOffset != -1)
                                {
                                    RawLocation rawLocation;
                                    Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                    if (rawLocation == RawLocation.Internal)
                                    {
                                        if (rawOffset >= minOffset)
                                        {
                                            bw.BaseStream.Position -= 4;
                                            bw.Write(rawOffset + shift);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                }
            }
        }
        /// <summary>
        /// Applies the same inclusive threshold and shift to the six offset slots of every bitmap
        /// entry, rewriting them in place on fs without touching sizes. ShiftRawPointers has no
        /// bitm case, so this method is where bitmap offsets are shifted. As there, fs is left
        /// open.
        /// </summary>
        public void ShiftBitmapRawPointers(FileStream fs, int shift, int minOffset)
        {
            BitReader br = new BitReader(fs, Endian.Little);
            BitWriter bw = new BitWriter(fs, Endian.Little);
            for (int i = 0; i < this.Map.Tags.TagsList.Length; i++)
            {
                if (Map.Tags.TagsList[i].Type == "bitm")
                {
                    br.BaseStream.Position = this.Map.Tags.TagsList[i].MetaOffset + 68;
                    int bitmCount = br.ReadInt32();
                    // SecondaryMagic turns the bitmap block's memory pointer into a file offset.
                    int bitmOffset = br.ReadInt32() - this.Map.Index.SecondaryMagic;
                    for (int j = 0; j < bitmCount; j++)
                    {
                        for (int k = 0; k < 6; k++)
                        {
                            // The slots are at +28 through +48 of each 116-byte entry, as in the
                            // Bitmap scan. The step back of 4 after the read lands on the slot
                            // just read.
                            br.BaseStream.Position = bitmOffset + j * 116 + 28 + k * 4;
                            int rawOffset = br.ReadInt32();
                            if (rawOffset != -1)
                            {
                                RawLocation rawLocation;
                                Map.Misc.ParsePointer(ref rawOffset, out rawLocation);

                                if (rawLocation == RawLocation.Internal)
                                {
                                    if (rawOffset >= minOffset)
                                    {
                                        bw.BaseStream.Position -= 4;
                                        bw.Write(rawOffset + shift);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
