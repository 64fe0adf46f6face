using System.IO;
using System.Text;

namespace System.Extended
{
    /// <summary>
    /// A BinaryReader that honours an Endian and reads chars as single bytes (Latin-1), so that
    /// every byte value, 0xFF included, comes back as the char of the same number.
    /// </summary>
    public class BitReader : BinaryReader
    {
        internal static readonly Encoding SingleByte = Encoding.GetEncoding(28591);

        private Endian __endian__;
        public Endian Endian
        {
            get { return __endian__; }
            set { __endian__ = value; }
        }

        /// <summary>
        /// The file is shared for reading and writing, so a BitWriter can be open on it at once.
        /// </summary>
        public BitReader(string fileName, Endian endian)
            : this(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), endian) { }

        public BitReader(Stream stream, Endian endian)
            : base(stream, SingleByte)
        {
            Endian = endian;
        }

        private byte[] ReadOrdered(int count)
        {
            byte[] data = ReadBytes(count);
            if (data.Length < count)
                throw new EndOfStreamException();
            if ((Endian == Endian.Big) == BitConverter.IsLittleEndian)
                Array.Reverse(data);
            return data;
        }

        public override short ReadInt16() { return BitConverter.ToInt16(ReadOrdered(2), 0); }
        public override ushort ReadUInt16() { return BitConverter.ToUInt16(ReadOrdered(2), 0); }
        public override int ReadInt32() { return BitConverter.ToInt32(ReadOrdered(4), 0); }
        public override uint ReadUInt32() { return BitConverter.ToUInt32(ReadOrdered(4), 0); }
        public override long ReadInt64() { return BitConverter.ToInt64(ReadOrdered(8), 0); }
        public override float ReadSingle() { return BitConverter.ToSingle(ReadOrdered(4), 0); }
        public override double ReadDouble() { return BitConverter.ToDouble(ReadOrdered(8), 0); }

        /// <summary>
        /// Reads length one-byte chars.
        /// </summary>
        public string ReadString(int length)
        {
            byte[] data = ReadBytes(length);
            return SingleByte.GetString(data);
        }

        /// <summary>
        /// Reads length one-byte chars stored back to front: "rncs" reads "scnr".
        /// </summary>
        public string ReadBTFString(int length)
        {
            char[] chars = ReadString(length).ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Reads one-byte chars up to a zero byte (or the end of the stream); the zero is consumed.
        /// </summary>
        public string ReadCString()
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = BaseStream.ReadByte()) > 0)
                sb.Append((char)b);
            return sb.ToString();
        }
    }
}
