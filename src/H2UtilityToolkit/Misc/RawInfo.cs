/*
 * Plain fields for one raw block: offsets, size and RawLocation; no behavior.
 */
using H2UtilityToolkit.Essentials;

namespace H2UtilityToolkit.Misc
{
    public class RawInfo
    {
        public int RawOffsetDeclaration;
        public int RawOffset, RawSize;
        public RawLocation RawLocation;
        public int NewRawOffset;
    }
}
