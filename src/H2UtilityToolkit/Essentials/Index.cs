using System.Extended;

namespace H2UtilityToolkit.Essentials
{
    /// <summary>
    /// The tag index at Header.IndexOffset: the magics that turn stored pointers into file
    /// offsets, the scenario and globals ids, and where the 16-byte tag infos begin.
    /// </summary>
    public class Index
    {
        private Map __map__;
        private int __primaryMagic__, __tagTypeCount__, __tagInfoIndexOffset__, __scenariosID__, __globalsID__;
        private int __tagInfoCount__, __secondaryMagic__;

        protected Map Map { get { return __map__; } set { __map__ = value; } }
        public int PrimaryMagic { get { return __primaryMagic__; } set { __primaryMagic__ = value; } }
        public int TagTypeCount { get { return __tagTypeCount__; } set { __tagTypeCount__ = value; } }
        public int TagInfoIndexOffset { get { return __tagInfoIndexOffset__; } set { __tagInfoIndexOffset__ = value; } }
        public int ScenariosID { get { return __scenariosID__; } set { __scenariosID__ = value; } }
        public int GlobalsID { get { return __globalsID__; } set { __globalsID__ = value; } }
        public int TagInfoCount { get { return __tagInfoCount__; } set { __tagInfoCount__ = value; } }
        /// <summary>
        /// A tag's stored meta offset minus SecondaryMagic is its file offset.
        /// </summary>
        public int SecondaryMagic { get { return __secondaryMagic__; } set { __secondaryMagic__ = value; } }

        public Index(Map map, BitReader br)
        {
            Map = map;
            Read(br);
        }

        public void Read(BitReader br)
        {
            br.BaseStream.Position = Map.Header.IndexOffset;
            PrimaryMagic = br.ReadInt32() - (Map.Header.IndexOffset + 32);
            TagTypeCount = br.ReadInt32();
            TagInfoIndexOffset = br.ReadInt32() - PrimaryMagic;
            ScenariosID = br.ReadInt32();
            GlobalsID = br.ReadInt32();
            br.BaseStream.Position += 4;
            TagInfoCount = br.ReadInt32();

            // The first tag's meta starts the meta block.
            br.BaseStream.Position = TagInfoIndexOffset + 8;
            SecondaryMagic = br.ReadInt32() - Map.Header.MetaStart;
        }

        /// <summary>
        /// Follows a move of the index and of everything after it by shift bytes, once the file
        /// and Header.IndexOffset already hold it: stored pointers keep their values, so both magics
        /// fall by shift while the offsets they give rise by it.
        /// </summary>
        public void ShiftValuesInApp(int shift)
        {
            PrimaryMagic -= shift;
            SecondaryMagic -= shift;
            TagInfoIndexOffset += shift;
            Map.Header.MetaStart += shift;
        }
    }
}
