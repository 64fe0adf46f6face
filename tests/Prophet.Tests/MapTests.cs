/*
 * Exercises the map loader and its writers against map files made by MapBuilder (aliased B), whose
 * constants give each expected offset, size, identity, path and string. Most tests build a fresh
 * map in the temporary directory and load it. They then edit it through Tags, Strings, Misc, SBSP,
 * Index or a lightmap, and reload or reread the file to compare it byte for byte or field by field
 * with the builder's values. The static helpers reread the file from disk on every call, so they
 * see what the last write left. Raw follows a bitmap tag's meta to one of its entries' raw
 * offsets.
 */
using System;
using System.IO;
using System.Linq;
using H2UtilityToolkit;
using H2UtilityToolkit.Misc;
using System.Extended;
using H2UtilityToolkit.Essentials;
using Xunit;
using B = Prophet.Tests.MapBuilder;

namespace Prophet.Tests
{
    public class MapTests
    {
        /// <summary>
        /// A new GUID in each name keeps each call's file apart; name ends the file name, for
        /// example ".map".
        /// </summary>
        static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "prophet_" + Guid.NewGuid().ToString("N") + name); }
        static Map Load(string file) { Map map = new Map(); map.Load(file); return map; }
        /// <summary>
        /// Reads the whole file on each call and copies n bytes from pos; a pos or n past the end
        /// makes Array.Copy throw.
        /// </summary>
        static byte[] Bytes(string file, long pos, int n) { byte[] b = new byte[n]; Array.Copy(File.ReadAllBytes(file), pos, b, 0, n); return b; }
        /// <summary>
        /// BitConverter reads the 4 bytes at pos in the machine's byte order.
        /// </summary>
        static int I32(string file, long pos) { return BitConverter.ToInt32(Bytes(file, pos, 4), 0); }
        /// <summary>
        /// Uses the tag's current MetaOffset and MetaSize, so after a shift it reads the meta where
        /// it now lies.
        /// </summary>
        static byte[] Meta(Map map, int i) { return Bytes(map.FileName, map.Tags.TagsList[i].MetaOffset, map.Tags.TagsList[i].MetaSize); }
        /// <summary>
        /// Reads the int at meta + 72 as a pointer and subtracts SecondaryMagic to get the file
        /// offset of the bitmap entries. It then steps n entries of 116 bytes and returns the int
        /// at +28 of that entry, the raw offset; n = 1 reads 116 bytes further on than n = 0.
        /// </summary>
        static int Raw(Map map, int bitm, int n) { return I32(map.FileName, I32(map.FileName, map.Tags.TagsList[bitm].MetaOffset + 72) - map.Index.SecondaryMagic + n * 116 + 28); }

        [Fact]
        public void LoadReadsHeaderIndexTagsStringsAndBspDeclarations()
        {
            string file = B.SaveSample();
            using (Map map = Load(file))
            {
                Assert.True(map.Loaded);
                Assert.Equal(B.IndexOffset, map.Header.IndexOffset);
                Assert.Equal(B.MetaStart, map.Header.MetaStart);
                // The meta runs to the end of the file: MetaStart plus MetaSize equals the file
                // length. The writing tests check this rule again after the file grows.
                Assert.Equal(new FileInfo(file).Length, map.Header.MetaStart + map.Header.MetaSize);
                Assert.Equal(B.SecondaryMagic, map.Index.SecondaryMagic);
                Assert.Equal(B.Id(B.Scenario), map.Index.ScenariosID);
                Assert.Equal(B.TagCount, map.Tags.TagsList.Length);
                for (int i = 0; i < B.TagCount; i++)
                {
                    Assert.Equal(B.Classes[i], map.Tags.TagsList[i].Type);
                    Assert.Equal(B.Id(i), map.Tags.TagsList[i].Identity);
                    Assert.Equal(B.Paths[i], map.Tags.TagsList[i].Path);
                    // The sbsp and ltmp offsets and sizes come from the BSP declaration rather
                    // than the builder's MetaOffset table, so they are checked after the loop.
                    if (i != B.Bsp && i != B.Lightmap)
                    {
                        Assert.Equal(B.MetaOffset[i], map.Tags.TagsList[i].MetaOffset);
                        Assert.Equal(B.MetaSize[i], map.Tags.TagsList[i].MetaSize);
                    }
                }
                // StringsList entries keep their trailing NUL (see StringsWriteBackInPlace), so
                // they are trimmed before comparing.
                Assert.Equal(B.Strings, map.Strings.StringsList.Select(s => s.TrimEnd('\0')));
                // Single() also checks that exactly one BSP declaration was read.
                var d = map.SBSP.BSPDeclarations.Single();
                Assert.Equal(B.BspMetaOffset, d.MetaOffset);
                Assert.Equal(B.LightmapMetaOffset, d.Lightmap.MetaOffset);
                Assert.Equal(B.BspMetaOffset, map.Tags.TagsList[B.Bsp].MetaOffset);
                // The lightmap's size runs from its own offset to the end of the BSP meta, so it
                // lies inside that block. For example, a BSP at 1000 of size 600 with its lightmap
                // at 1400 gives 1000 + 600 - 1400 = 200.
                Assert.Equal(B.BspMetaOffset + B.BspMetaSize - B.LightmapMetaOffset, map.Tags.TagsList[B.Lightmap].MetaSize);
            }
            string text = Temp(".txt");
            // A short text file is not a map: loading it must throw and leave Loaded false.
            File.WriteAllText(text, "not a map");
            using (Map map = new Map())
            {
                Assert.ThrowsAny<Exception>(() => map.Load(text));
                Assert.False(map.Loaded);
            }
        }

        [Fact]
        public void TagsWriteKeepsOtherTagsWithSameAndOtherPathLength()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            // Long enough that writing it moves the index, which the shift check after the reload
            // proves.
            string longPath = "shaders\\test\\" + new string('x', 600);
            using (Map map = Load(file))
            {
                map.Tags.TagsList[B.ShadOpaque].Path = "shaders\\test\\OPAQUE";
                map.Tags.Write(B.ShadOpaque);
                byte[] same = File.ReadAllBytes(file);
                Assert.Equal(o.Length, same.Length);
                // A path of the same length is written in place: the file keeps its length and
                // only 6 bytes differ.
                Assert.Equal(6, o.Zip(same, (a, b) => a != b).Count(x => x));
                map.Tags.TagsList[B.ShadAlphaTest].Path = longPath;
                map.Tags.Write(B.ShadAlphaTest);
            }
            using (Map m = Load(file))
            {
                // How far the index moved; the longer path pushes it on in whole 512-byte steps.
                int shift = m.Header.IndexOffset - B.IndexOffset;
                Assert.True(shift > 0 && shift % 512 == 0);
                Assert.Equal(new FileInfo(file).Length, m.Header.MetaStart + m.Header.MetaSize);
                // The header's CrazyOffset still finds the 5-byte marker after everything behind
                // the paths moved.
                Assert.Equal("crazy", new string(Bytes(file, m.Header.CrazyOffset, 5).Select(x => (char)x).ToArray()));
                for (int i = 0; i < B.TagCount; i++)
                {
                    Tag t = m.Tags.TagsList[i];
                    Assert.Equal(i == B.ShadOpaque ? "shaders\\test\\OPAQUE" : i == B.ShadAlphaTest ? longPath : B.Paths[i], t.Path);
                    // The globals meta holds 16 offsets into the builder's id block, two ints per
                    // 28-byte element, and each must have moved by shift. For k = 3 the int at
                    // meta + 408 + 28 + 4 must be IdBlockOffset + 96 + shift.
                    if (i == B.Globals)
                        for (int k = 0; k < 16; k++)
                            Assert.Equal(B.IdBlockOffset + 32 * k + shift, I32(file, t.MetaOffset + 408 + k / 2 * 28 + k % 2 * 4));
                    else if (i == B.BitmShared)
                        Assert.Equal(B.SharedPointer, Raw(m, i, 0));
                    else if (B.Classes[i] == "bitm")
                        Assert.Equal(o.Skip(B.BitmapRaw[i]).Take(16), Bytes(file, Raw(m, i, 0), 16));
                    else
                        Assert.Equal(o.Skip(i == B.Bsp ? B.BspMetaOffset : i == B.Lightmap ? B.LightmapMetaOffset : B.MetaOffset[i]).Take(t.MetaSize), Meta(m, i));
                }
            }
        }

        [Fact]
        public void TagsAppendCopiesTagAndKeepsLastTag()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            using (Map map = Load(file))
            {
                // Append returns the new tag, and its path gets the first free numeric suffix, so
                // a second copy of the same source gets 3 rather than 2.
                Assert.Equal(B.Paths[B.StemOpaque] + "2", map.Tags.Append(B.StemOpaque, false, false).Path);
                Assert.Equal(B.Paths[B.StemOpaque] + "3", map.Tags.Append(B.StemOpaque, false, false).Path);
                // With the second argument true, the bitmap's raw data is copied too, as the
                // checks on the copy's raw offset show.
                Assert.Equal(B.Paths[B.BitmArgb] + "2", map.Tags.Append(B.BitmArgb, true, false).Path);
            }
            using (Map m = Load(file))
            {
                Assert.Equal(new FileInfo(file).Length, m.Header.MetaStart + m.Header.MetaSize);
                // The three copies go in before the original last tag, which stays last at index
                // TagCount + 2.
                Assert.Equal(B.TagCount + 3, m.Tags.TagsList.Length);
                for (int i = 0; i < 3; i++)
                {
                    Tag c = m.Tags.TagsList[B.Last + i], src = m.Tags.TagsList[i < 2 ? B.StemOpaque : B.BitmArgb];
                    Assert.Equal(src.Type, c.Type);
                    // Each copy takes the identity that the builder's Id gives for its index.
                    Assert.Equal(B.Id(B.Last + i), c.Identity);
                    Assert.Equal(src.Path + (i == 1 ? "3" : "2"), c.Path);
                    // Only the stem copies are compared whole; the bitmap copy's meta holds a
                    // different raw offset from its source.
                    if (i < 2) Assert.Equal(Meta(m, B.StemOpaque), Meta(m, B.Last + i));
                }
                // The bitmap copy has its own raw data, equal to the source's.
                Assert.NotEqual(Raw(m, B.BitmArgb, 0), Raw(m, B.Last + 2, 0));
                Assert.Equal(o.Skip(B.BitmapRaw[B.BitmArgb]).Take(64), Bytes(file, Raw(m, B.Last + 2, 0), 64));
                // Copying raw data must not disturb the raw data of the bitmaps already there.
                foreach (int b in new[] { B.BitmArgb, B.BitmDxt1, B.BitmLightmap })
                    Assert.Equal(o.Skip(B.BitmapRaw[b]).Take(16), Bytes(file, Raw(m, b, 0), 16));
                // The last tag moved three entries up and takes the identity of its new index, and
                // globals at meta + 756 is rewritten to match.
                Tag last = m.Tags.TagsList[B.TagCount + 2];
                int id = B.Id(B.Last + 3);
                Assert.Equal(B.Paths[B.Last], last.Path);
                Assert.Equal(id, last.Identity);
                Assert.Equal(id, I32(file, m.Tags.TagsList[B.Globals].MetaOffset + 756));
                byte[] meta = Meta(m, B.TagCount + 2);
                // The moved tag's pointers are rebased: the int at 4, minus SecondaryMagic, points
                // 16 bytes into its new meta, and the int at 8 is its new identity. The bytes
                // after 16 are copied unchanged.
                Assert.Equal(last.MetaOffset + 16, BitConverter.ToInt32(meta, 4) - m.Index.SecondaryMagic);
                Assert.Equal(id, BitConverter.ToInt32(meta, 8));
                Assert.Equal(o.Skip(B.MetaOffset[B.Last] + 16).Take(32), meta.Skip(16));
            }
        }

        [Fact]
        public void StringsWriteBackInPlace()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            using (Map map = Load(file))
            {
                // Writing every string back unchanged must leave the file byte-identical.
                map.Strings.WriteAll();
                Assert.Equal(o, File.ReadAllBytes(file));
                // Only index 5 changes; the reload shows index 2 as it was, and each entry is read
                // with its NUL.
                map.Strings.StringsList[5] = "TEST_MATERIAL";
                map.Strings.Write(5);
            }
            using (Map m = Load(file))
                Assert.Equal(new[] { "bump_map\0", "TEST_MATERIAL\0" }, new[] { m.Strings.StringsList[2], m.Strings.StringsList[5] });
        }

        [Fact]
        public void PreferencesSurviveWriteAndReadAndFallBackToDefaults()
        {
            using (Map map = new Map())
            {
                Preferences p = map.Prefs;
                // FileName lies beside the exe (here the test host's): point it at a temporary file.
                Assert.Equal(System.Windows.Forms.Application.StartupPath, Path.GetDirectoryName(p.FileName.Replace('\\', '/')));
                string file = Temp(".cfg");
                // FileName is a public field, found by GetField without binding flags. It is set
                // by reflection on both instances so neither reads or writes the file beside the
                // exe.
                var field = typeof(Preferences).GetField("FileName");
                field.SetValue(p, file);
                p.MainMenuFileName = "a.map"; p.MPSharedFilename = ""; p.SPSharedFileName = "c.map";
                p.BSP_LoadShaders = false; p.BSP_LoadLightmaps = true; p.Perms_Load = false; p.Perms_LoadShaders = true; p.Perms_LoadLightmaps = false;
                p.Write();
                // A second instance reads what the first wrote, so the values come from the file
                // and not from the object.
                Preferences q = new Preferences(map);
                field.SetValue(q, file);
                q.Read();
                Assert.Equal(new object[] { "a.map", "", "c.map", false, true, false, true, false },
                    new object[] { q.MainMenuFileName, q.MPSharedFilename, q.SPSharedFileName, q.BSP_LoadShaders, q.BSP_LoadLightmaps, q.Perms_Load, q.Perms_LoadShaders, q.Perms_LoadLightmaps });
                // A 5-byte file and a missing file both make Read fall back to the defaults: empty
                // file names and every flag true.
                foreach (bool truncated in new[] { true, false })
                {
                    if (truncated) File.WriteAllBytes(file, new byte[] { (byte)'a', 0, 0, 0, 1 }); else File.Delete(file);
                    q.Read();
                    Assert.Equal(new object[] { "", "", "", true, true, true, true, true },
                        new object[] { q.MainMenuFileName, q.MPSharedFilename, q.SPSharedFileName, q.BSP_LoadShaders, q.BSP_LoadLightmaps, q.Perms_Load, q.Perms_LoadShaders, q.Perms_LoadLightmaps });
                }
            }
        }

        [Fact]
        public void MiscUtilitiesParseFindAndShiftRawPointers()
        {
            string file = B.Build(Temp(".map"));
            using (Map map = Load(file))
            {
                MiscUtilities misc = map.Misc;
                // The top two bits of each pointer select the location and ParsePointer clears
                // them. For example, 0x80001200 gives location 2 and pointer 0x1200, so each
                // entry's index equals its location.
                int[] ptrs = { 0x800, 0x40000010, unchecked((int)0x80001200), unchecked((int)0xC0000020) };
                for (int i = 0; i < 4; i++)
                {
                    int ptr = ptrs[i];
                    misc.ParsePointer(ref ptr, out RawLocation loc);
                    Assert.Equal((RawLocation)i, loc);
                    Assert.Equal(ptrs[i] & 0x3FFFFFFF, ptr);
                }
                // Matching is case-sensitive: BITM gives None, as shad does.
                Assert.Equal("Bitmap BSP Lightmap None None", string.Join(" ", new[] { "bitm", "sbsp", "ltmp", "BITM", "shad" }.Select(misc.GetRawType)));
                using (BitReader br = new BitReader(file, Endian.Little))
                {
                    // For bitmaps the next free spot is where the bitmap raw data ends; for BSPs
                    // it is 512 bytes past the perm raw chunk's offset.
                    Assert.Equal(B.BitmapRawEnd, misc.GetNextAvailableInjectOffset(br, RawType.Bitmap));
                    Assert.Equal(B.PermRawOffset + 512, misc.GetNextAvailableInjectOffset(br, RawType.BSP));
                    // No lightmap raw data: the search falls through to the BSP's.
                    Assert.Equal(B.PermRawOffset + 512, misc.GetNextAvailableInjectOffset(br, RawType.Lightmap));
                    Assert.Equal(0x800, misc.GetNextAvailableInjectOffset(br, RawType.None));
                }
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Both shifts include the start offset itself: the perm chunk at PermRawOffset
                    // moves by 512, and BitmDxt1's raw, which is the start, moves by 1024.
                    misc.ShiftRawPointers(fs, 512, B.PermRawOffset);
                    misc.ShiftBitmapRawPointers(fs, 1024, B.BitmapRaw[B.BitmDxt1]);
                }
                // Pointers below the start and pointers into the shared map keep their values, and
                // so does the BSP declaration's meta offset.
                Assert.Equal(new[] { B.BspRawOffset, B.PermRawOffset + 512, B.SharedClusterPointer, B.BspMetaOffset },
                    new[] { B.BspChunkEntry + 40, B.PermChunkEntry + 40, B.ClusterRawEntry, B.Declaration }.Select(p => I32(file, p)));
                // BitmLightmap's second entry (n = 1) is shifted too, and the int 4 bytes after
                // BitmArgb's raw offset reads -1 after the shifts.
                Assert.Equal(new[] { B.BitmapRaw[B.BitmArgb], B.BitmapRaw[B.BitmDxt1] + 1024, B.SharedPointer, B.BitmapRaw[B.BitmLightmap] + 1024, B.LightmapBumpRaw + 1024, -1 },
                    new[] { Raw(map, B.BitmArgb, 0), Raw(map, B.BitmDxt1, 0), Raw(map, B.BitmShared, 0), Raw(map, B.BitmLightmap, 0), Raw(map, B.BitmLightmap, 1), I32(file, B.BitmapEntries[B.BitmArgb] + 32) });
            }
        }

        [Fact]
        public void TagsAppendOfABspWithRawAndPastTheIndexSlackKeepsEveryTag()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            using (Map map = Load(file))
            {
                // Nothing is injected for a sbsp's raw data.
                Assert.Equal(B.Paths[B.Bsp] + "2", map.Tags.Append(B.Bsp, true, false).Path);
                // The index's slack (144 bytes) holds eight more entries; the ninth grows it.
                for (int i = 0; i < 9; i++) map.Tags.Append(B.StemOpaque, false, false);
            }
            using (Map m = Load(file))
            {
                Assert.Equal(new FileInfo(file).Length, m.Header.MetaStart + m.Header.MetaSize);
                Assert.Equal(B.Strings, m.Strings.StringsList.Select(s => s.TrimEnd('\0')));
                // Copies sit before the original last tag in append order: the sbsp copy, then
                // stem copies suffixed 2 to 10 (Range(2, 9)), then the last tag.
                Assert.Equal(B.Paths.Take(B.Last).Concat(new[] { B.Paths[B.Bsp] + "2" }).Concat(Enumerable.Range(2, 9).Select(k => B.Paths[B.StemOpaque] + k)).Concat(new[] { B.Paths[B.Last] }),
                    m.Tags.TagsList.Select(t => t.Path));
                // Tags from StemOpaque to ShadTransparent must match the original bytes after the
                // index grew and the metas moved.
                for (int i = B.StemOpaque; i <= B.ShadTransparent; i++)
                    Assert.Equal(o.Skip(B.MetaOffset[i]).Take(B.MetaSize[i]), Meta(m, i));
                for (int i = 1; i < 10; i++)
                    Assert.Equal(Meta(m, B.StemOpaque), Meta(m, B.Last + i));
            }
        }

        [Fact]
        public void ABspWithoutClustersOrLightmapLoadsAndItsRawPointersShift()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            // An empty cluster block (count and pointer 0) and no lightmap (pointer 0).
            foreach (int p in new[] { B.BspMetaOffset + 580, B.BspMetaOffset + 584, B.BspMetaOffset + 8 }) Array.Clear(o, p, 4);
            File.WriteAllBytes(file, o);
            using (Map map = Load(file))
            {
                // The zeroed lightmap pointer reads as lightmap offset 0.
                Assert.Equal(0, map.SBSP.BSPDeclarations[0].Lightmap.MetaOffset);
                using (BitReader br = new BitReader(file, Endian.Little))
                    Assert.Equal(B.PermRawOffset + 512, map.Misc.GetNextAvailableInjectOffset(br, RawType.BSP));
                map.SBSP.BSPIndex = 0;
                // The chunk mesh is still built, and with no lightmap the BSP lightmap bitmaps
                // stay null.
                map.SBSP.LoadForRender();
                Assert.NotNull(map.SBSP.RawBSPChunks[0].Mesh);
                Assert.Null(map.SBSP.BSPLtmpBitmaps);
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    map.Misc.ShiftRawPointers(fs, 512, B.PermRawOffset);
                byte[] after = File.ReadAllBytes(file);
                Assert.Equal(B.PermRawOffset + 512, I32(file, B.PermChunkEntry + 40));
                // Only the 4 bytes of the perm chunk's raw pointer may change; the zeroed fields
                // must come through the shift as they were.
                Assert.Equal(o.Select((x, i) => i >= B.PermChunkEntry + 40 && i < B.PermChunkEntry + 44 ? after[i] : x), after);
            }
        }

        [Fact]
        public void SbspShiftPointersFollowsMovedBspMeta()
        {
            string file = B.Build(Temp(".map"));
            using (Map map = Load(file))
            {
                // 512 bytes go in before the BSP meta, as when Tags.Append injects raw data there,
                // and the tags' offsets follow them.
                byte[] o = File.ReadAllBytes(file);
                // The file now has 512 zero bytes at BspMetaOffset, so everything from the BSP
                // meta on lies 512 bytes later.
                File.WriteAllBytes(file, o.Take(B.BspMetaOffset).Concat(new byte[512]).Concat(o.Skip(B.BspMetaOffset)).ToArray());
                foreach (Tag t in map.Tags.TagsList)
                    if (t.Type != "sbsp" && t.Type != "ltmp") t.MetaOffset += 512;
                map.Index.ShiftValuesInApp(512);
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    map.SBSP.ShiftPointers(fs, 512, B.BspMetaOffset);
                var d = map.SBSP.BSPDeclarations[0];
                // The declaration, both tag offsets and both chunk entries' raw pointers end up
                // 512 larger. The entries are read at their old offset + 40 + 512 = 552.
                Assert.Equal(new[] { B.BspMetaOffset, B.LightmapMetaOffset, B.BspMetaOffset, B.LightmapMetaOffset, B.BspMetaOffset, B.BspRawOffset, B.PermRawOffset }.Select(x => x + 512),
                    new[] { d.MetaOffset, d.Lightmap.MetaOffset, map.Tags.TagsList[B.Bsp].MetaOffset, map.Tags.TagsList[B.Lightmap].MetaOffset,
                        I32(file, B.Declaration + 512), I32(file, B.BspChunkEntry + 552), I32(file, B.PermChunkEntry + 552) });
                // The cluster's shared pointer points into another file and keeps its value.
                Assert.Equal(B.SharedClusterPointer, I32(file, B.ClusterRawEntry + 512));
            }
        }

        [Fact]
        public void LightmapWritePalettesWritesWhatLoadForRenderRead()
        {
            string file = B.Build(Temp(".map"));
            byte[] o = File.ReadAllBytes(file);
            using (Map map = Load(file))
            {
                map.Prefs.BSP_LoadLightmaps = true;
                map.SBSP.BSPIndex = 0;
                map.SBSP.LoadForRender();
                var lm = map.SBSP.BSPDeclarations[0].Lightmap;
                // LoadForRender with lightmaps on records where the palettes start in the file.
                Assert.Equal(B.PalettesOffset, lm.PalettesOffset);
                var c = lm.Palettes[1][37];
                // Colours are compared as ARGB ints built from the four channels.
                Assert.Equal(B.PaletteColor(1, 37), c.A << 24 | c.R << 16 | c.G << 8 | c.B);
                lm.Palettes[1][37].G = 7;
                lm.WritePalettes(file);
                // Palette 1 starts 1024 bytes in (256 colours of 4 bytes), entry 37 is 148 bytes
                // further, and G is its byte 1. Only that byte may differ from the original file.
                o[B.PalettesOffset + 1024 + 37 * 4 + 1] = 7;
                Assert.Equal(o, File.ReadAllBytes(file));
            }
        }
    }
}
