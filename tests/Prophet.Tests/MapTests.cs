using System;
using System.IO;
using System.Linq;
using H2UtilityToolkit;
using Xunit;
using B = Prophet.Tests.MapBuilder;

namespace Prophet.Tests
{
    public class MapTests
    {
        static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "prophet_" + Guid.NewGuid().ToString("N") + name); }
        static Map Load(string file) { Map map = new Map(); map.Load(file); return map; }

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
        }
    }
}
