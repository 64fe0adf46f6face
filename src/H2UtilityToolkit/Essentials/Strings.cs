/*
 * Loads and saves a map's string table using the layout given in Map.Header. That layout is an
 * index of Int32 offsets at StringTableIndexOffset, and the string bytes at StringTableOffset.
 * Read fills OffsetsList and StringsList in parallel, so entry i of each describes the same
 * string. Write and WriteAll put strings back at the recorded offsets and never recompute them.
 * The parameterless overloads open Map.FileName themselves; the others use the caller's reader or
 * writer and leave it open.
 */
using System.Extended;

namespace H2UtilityToolkit.Essentials
{
    public class Strings
    {
        private Map __map__;
        private string[] __stringsList__;
        private int[] __offsetsList__;

        protected Map Map { get { return __map__; } set { __map__ = value; } }
        public string[] StringsList { get { return __stringsList__; } set { __stringsList__ = value; } }
        public int[] OffsetsList { get { return __offsetsList__; } set { __offsetsList__ = value; } }

        /// <summary>
        /// This constructor reads nothing, so Read must run before the lists are used.
        /// </summary>
        public Strings(Map map) { this.Map = map; }
        public Strings(Map map, BitReader br)
        {
            this.Map = map;
            Read(br);
        }

        public void Read()
        {
            BitReader br = new BitReader(this.Map.FileName, Endian.Little);
            try { Read(br); }
            finally { br.Close(); }
        }
        public void Read(BitReader br)
        {
            br.BaseStream.Position = this.Map.Header.StringTableIndexOffset;
            this.OffsetsList = new int[this.Map.Header.StringTableCount];
            for (int i = 0; i < this.Map.Header.StringTableCount; i++) this.OffsetsList[i] = br.ReadInt32();

            this.StringsList = new string[this.Map.Header.StringTableCount];
            int i2;
            for (i2 = 0; i2 < this.Map.Header.StringTableCount-1; i2++)
            {
                br.BaseStream.Position = this.Map.Header.StringTableOffset + this.OffsetsList[i2];
                // A string's length is the gap to the next offset; offsets 0 and 12 give a 12-byte
                // read.
                this.StringsList[i2] = br.ReadString(this.OffsetsList[i2 + 1] - this.OffsetsList[i2]);
            }
            // The last string has no next offset, so its length is StringTableSize minus its own
            // offset.
            this.StringsList[i2] = br.ReadString(this.Map.Header.StringTableSize - this.OffsetsList[i2]);
        }

        public void Write(int index)
        {
            BitWriter bw = new BitWriter(this.Map.FileName, Endian.Little);
            Write(bw, index);
            bw.Close();
        }
        public void Write(BitWriter bw, int index)
        {
            // The position comes from OffsetsList, so Read must have run first.
            bw.BaseStream.Position = this.Map.Header.StringTableOffset + this.OffsetsList[index];
            bw.Write(this.StringsList[index]);
        }

        public void WriteAll()
        {
            BitWriter bw = new BitWriter(this.Map.FileName, Endian.Little);
            WriteAll(bw);
            bw.Close();
        }
        public void WriteAll(BitWriter bw)
        {
            for (int i = 0; i < this.Map.Header.StringTableCount; i++) Write(bw, i);
        }
    }
}
