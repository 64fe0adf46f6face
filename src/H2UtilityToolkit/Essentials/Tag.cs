/*
 * Holds the identity, type, path and several offset, length and size integers for one tag as plain
 * settable properties, with no checks beyond the type's length rule. Clone gives a separate
 * instance carrying the same values, so edits to the copy leave the source untouched.
 */
using System;

namespace H2UtilityToolkit.Essentials
{
    public class Tag
    {
        private int __identity__;
        private string __type__;
        private string __path__;
        private int __pathOffset__;
        private int __pathLength__;
        private int __rawMetaOffset__;
        private int __metaOffset__;
        private int __metaSize__;

        public int Identity
        {
            get { return __identity__; }
            set { __identity__ = value; }
        }

        public string Type
        {
            get { return __type__; }
            // A value longer than four characters is dropped silently and the previous type stays
            // in place; null and shorter strings are stored as given, so assigning "abcde" changes
            // nothing.
            set { if (value == null || value.Length <= 4) __type__ = value; }
        }

        public string Path
        {
            get { return __path__; }
            set { __path__ = value; }
        }

        public int PathOffset
        {
            get { return __pathOffset__; }
            set { __pathOffset__ = value; }
        }

        public int PathLength
        {
            get { return __pathLength__; }
            set { __pathLength__ = value; }
        }

        public int RawMetaOffset
        {
            get { return __rawMetaOffset__; }
            set { __rawMetaOffset__ = value; }
        }

        public int MetaOffset
        {
            get { return __metaOffset__; }
            set { __metaOffset__ = value; }
        }

        public int MetaSize
        {
            get { return __metaSize__; }
            set { __metaSize__ = value; }
        }

        public Tag Clone()
        {
            // Every field is copied through its property; Type already meets the length rule, so
            // it always carries over unchanged.
            Tag copy = new Tag();
            copy.Identity = Identity;
            copy.Type = Type;
            copy.Path = Path;
            copy.PathOffset = PathOffset;
            copy.PathLength = PathLength;
            copy.RawMetaOffset = RawMetaOffset;
            copy.MetaOffset = MetaOffset;
            copy.MetaSize = MetaSize;

            return copy;
        }
    }
}
