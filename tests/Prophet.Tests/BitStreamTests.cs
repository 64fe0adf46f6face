/*
 * Checks the byte layout that BitWriter produces and BitReader reads back: class strings stored
 * back to front, strings as single bytes with no prefix, and integers in little or big endian
 * order. It also checks that a reader and a writer can be open on the same file at once, with a
 * value written by one visible to the other.
 */
using System.Extended;
using System.IO;
using Xunit;

namespace Prophet.Tests
{
    public class BitStreamTests
    {
        [Fact]
        public void StringsAreSingleBytesWithoutPrefixAndClassesBackToFront()
        {
            MemoryStream ms = new MemoryStream();
            BitWriter bw = new BitWriter(ms, Endian.Little);
            bw.WriteBTFString("scnr");
            bw.Write("ÿÿ");
            bw.Write((byte)0);
            bw.Write(0x01020304);
            // The zero byte after FF FF is written by hand, because Write(string) gives one byte
            // per character and no length prefix; ReadCString stops at that zero and consumes it,
            // so the following ReadInt32 starts at 04 and reads 0x01020304.
            Assert.Equal(new byte[] { (byte)'r', (byte)'n', (byte)'c', (byte)'s', 0xFF, 0xFF, 0, 4, 3, 2, 1 }, ms.ToArray());

            ms.Position = 0;
            BitReader br = new BitReader(ms, Endian.Little);
            Assert.Equal("scnr", br.ReadBTFString(4));
            Assert.Equal("ÿÿ", br.ReadCString());
            Assert.Equal(0x01020304, br.ReadInt32());
        }

        [Fact]
        public void BigEndianReversesMultiByteValues()
        {
            MemoryStream ms = new MemoryStream();
            new BitWriter(ms, Endian.Big).Write((short)0x0102);
            Assert.Equal(new byte[] { 1, 2 }, ms.ToArray());
            ms.Position = 0;
            Assert.Equal(0x0102, new BitReader(ms, Endian.Big).ReadInt16());
        }

        [Fact]
        public void ReaderAndWriterShareOneFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[8]);
            BitReader br = new BitReader(path, Endian.Little);
            BitWriter bw = new BitWriter(path, Endian.Little);
            bw.BaseStream.Position = 4;
            bw.Write(7);
            // Flush sends the 7 to the file before the reader looks at offset 4, which it reads
            // through its own stream.
            bw.Flush();
            br.BaseStream.Position = 4;
            Assert.Equal(7, br.ReadInt32());
            bw.Close();
            br.Close();
            File.Delete(path);
        }
    }
}
