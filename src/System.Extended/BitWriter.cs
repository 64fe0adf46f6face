using System.IO;

namespace System.Extended
{
    /// <summary>
    /// A BinaryWriter that honours an Endian and writes chars as single bytes. Write(string)
    /// writes the chars alone, with no length prefix and no terminator.
    /// </summary>
    public class BitWriter : BinaryWriter
    {
        private Endian __endian__;
        public Endian Endian
        {
            get { return __endian__; }
            set { __endian__ = value; }
        }

        /// <summary>
        /// The file is shared for reading and writing, so a BitReader can be open on it at once.
        /// </summary>
        public BitWriter(string fileName, Endian endian)
            : this(new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite), endian) { }

        public BitWriter(Stream stream, Endian endian)
            : base(stream, BitReader.SingleByte)
        {
            Endian = endian;
        }

        private void WriteOrdered(byte[] data)
        {
            if ((Endian == Endian.Big) == BitConverter.IsLittleEndian)
                Array.Reverse(data);
            base.Write(data);
        }

        public override void Write(short value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(ushort value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(int value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(uint value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(long value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(float value) { WriteOrdered(BitConverter.GetBytes(value)); }
        public override void Write(double value) { WriteOrdered(BitConverter.GetBytes(value)); }

        public override void Write(string value)
        {
            base.Write(BitReader.SingleByte.GetBytes(value));
        }

        /// <summary>
        /// Writes the chars back to front: "scnr" is stored as "rncs".
        /// </summary>
        public void WriteBTFString(string value)
        {
            char[] chars = value.ToCharArray();
            Array.Reverse(chars);
            Write(new string(chars));
        }
    }
}
