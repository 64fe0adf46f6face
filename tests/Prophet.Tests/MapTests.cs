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
        static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "prophet_" + Guid.NewGuid().ToString("N") + name); }
        static Map Load(string file) { Map map = new Map(); map.Load(file); return map; }
        static byte[] Bytes(string file, long pos, int n) { byte[] b = new byte[n]; Array.Copy(File.ReadAllBytes(file), pos, b, 0, n); return b; }
        static int I32(string file, long pos) { return BitConverter.ToInt32(Bytes(file, pos, 4), 0); }
        static byte[] Meta(Map map, int i) { return Bytes(map.FileName, map.Tags.TagsList[i].MetaOffset, map.Tags.TagsList[i].MetaSize); }
        static int Raw(Map map, int bitm, int n) { return I32(map.FileName, I32(map.FileName, map.Tags.TagsList[bitm].MetaOffset + 72) - map.Index.SecondaryMagic + n * 116 + 28); }

        [Fact]
        public void LoadReadsHeaderIndexTagsStringsAndBspDeclarations()
        {
            string file = B.Build(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.map"));
            B.BuildSharedMap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shared.map"));
            using (Map map = Load(file))
            {
                Assert.True(map.Loaded);
                Assert.Equal(B.IndexOffset, map.Header.IndexOffset);
                Assert.Equal(B.MetaStart, map.Header.MetaStart);
                Assert.Equal(new FileInfo(file).Length, map.Header.MetaStart + map.Header.MetaSize);
                Assert.Equal(B.SecondaryMagic, map.Index.SecondaryMagic);
                Assert.Equal(B.Id(B.Scenario), map.Index.ScenariosID);
                Assert.Equal(B.TagCount, map.Tags.TagsList.Length);
                for (int i = 0; i < B.TagCount; i++)
                {
                    Assert.Equal(B.Classes[i], map.Tags.TagsList[i].Type);
                    Assert.Equal(B.Id(i), map.Tags.TagsList[i].Identity);
                    Assert.Equal(B.Paths[i], map.Tags.TagsList[i].Path);
                    if (i != B.Bsp && i != B.Lightmap)
                    {
                        Assert.Equal(B.MetaOffset[i], map.Tags.TagsList[i].MetaOffset);
                        Assert.Equal(B.MetaSize[i], map.Tags.TagsList[i].MetaSize);
                    }
                }
                Assert.Equal(B.Strings, map.Strings.StringsList.Select(s => s.TrimEnd('\0')));
                var d = map.SBSP.BSPDeclarations.Single();
                Assert.Equal(B.BspMetaOffset, d.MetaOffset);
                Assert.Equal(B.LightmapMetaOffset, d.Lightmap.MetaOffset);
                Assert.Equal(B.BspMetaOffset, map.Tags.TagsList[B.Bsp].MetaOffset);
                Assert.Equal(B.BspMetaOffset + B.BspMetaSize - B.LightmapMetaOffset, map.Tags.TagsList[B.Lightmap].MetaSize);
            }
            string text = Temp(".txt");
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
            string longPath = "shaders\\test\\" + new string('x', 600);
            using (Map map = Load(file))
            {
                map.Tags.TagsList[B.ShadOpaque].Path = "shaders\\test\\OPAQUE";
                map.Tags.Write(B.ShadOpaque);
                byte[] same = File.ReadAllBytes(file);
                Assert.Equal(o.Length, same.Length);
                Assert.Equal(6, o.Zip(same, (a, b) => a != b).Count(x => x));
                map.Tags.TagsList[B.ShadAlphaTest].Path = longPath;
                map.Tags.Write(B.ShadAlphaTest);
            }
            using (Map m = Load(file))
            {
                int shift = m.Header.IndexOffset - B.IndexOffset;
                Assert.True(shift > 0 && shift % 512 == 0);
                Assert.Equal(new FileInfo(file).Length, m.Header.MetaStart + m.Header.MetaSize);
                Assert.Equal("crazy", new string(Bytes(file, m.Header.CrazyOffset, 5).Select(x => (char)x).ToArray()));
                for (int i = 0; i < B.TagCount; i++)
                {
                    Tag t = m.Tags.TagsList[i];
                    Assert.Equal(i == B.ShadOpaque ? "shaders\\test\\OPAQUE" : i == B.ShadAlphaTest ? longPath : B.Paths[i], t.Path);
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
                Assert.Equal(B.Paths[B.StemOpaque] + "2", map.Tags.Append(B.StemOpaque, false, false).Path);
                Assert.Equal(B.Paths[B.StemOpaque] + "3", map.Tags.Append(B.StemOpaque, false, false).Path);
                Assert.Equal(B.Paths[B.BitmArgb] + "2", map.Tags.Append(B.BitmArgb, true, false).Path);
            }
            using (Map m = Load(file))
            {
                Assert.Equal(new FileInfo(file).Length, m.Header.MetaStart + m.Header.MetaSize);
                Assert.Equal(B.TagCount + 3, m.Tags.TagsList.Length);
                for (int i = 0; i < 3; i++)
                {
                    Tag c = m.Tags.TagsList[B.Last + i], src = m.Tags.TagsList[i < 2 ? B.StemOpaque : B.BitmArgb];
                    Assert.Equal(src.Type, c.Type);
                    Assert.Equal(B.Id(B.Last) + i * 0x10001, c.Identity);
                    Assert.Equal(src.Path + (i == 1 ? "3" : "2"), c.Path);
                    if (i < 2) Assert.Equal(Meta(m, B.StemOpaque), Meta(m, B.Last + i));
                }
                // The bitmap copy has its own raw data, equal to the source's.
                Assert.NotEqual(Raw(m, B.BitmArgb, 0), Raw(m, B.Last + 2, 0));
                Assert.Equal(o.Skip(B.BitmapRaw[B.BitmArgb]).Take(64), Bytes(file, Raw(m, B.Last + 2, 0), 64));
                foreach (int b in new[] { B.BitmArgb, B.BitmDxt1, B.BitmLightmap })
                    Assert.Equal(o.Skip(B.BitmapRaw[b]).Take(16), Bytes(file, Raw(m, b, 0), 16));
                Tag last = m.Tags.TagsList[B.TagCount + 2];
                int id = B.Id(B.Last) + 3 * 0x10001;
                Assert.Equal(B.Paths[B.Last], last.Path);
                Assert.Equal(id, last.Identity);
                Assert.Equal(id, I32(file, m.Tags.TagsList[B.Globals].MetaOffset + 756));
                byte[] meta = Meta(m, B.TagCount + 2);
                Assert.Equal(last.MetaOffset + 16, BitConverter.ToInt32(meta, 4) - m.Index.SecondaryMagic);
                Assert.Equal(id, BitConverter.ToInt32(meta, 8));
                Assert.Equal(o.Skip(B.MetaOffset[B.Last] + 16).Take(32), meta.Skip(16));
            }
        }
    }
}
