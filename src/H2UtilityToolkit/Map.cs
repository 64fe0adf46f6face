using System;
using System.Extended;
using H2UtilityToolkit.Essentials;
using H2UtilityToolkit.Misc;
using H2UtilityToolkit.Structures;
using MDXUtilityToolkit;

namespace H2UtilityToolkit
{
    /// <summary>
    /// One open map file: its header, index, tags, strings and BSPs, with the preferences, the
    /// raw-data helpers and the Direct3D framework that shows it.
    /// </summary>
    public class Map : IDisposable
    {
        private string __fileName__;
        private bool __loaded__;
        private Header __header__;
        private Index __index__;
        private Tags __tags__;
        private Strings __strings__;
        private MiscUtilities __misc__;
        private Preferences __prefs__;
        private Sbsp __sbsp__;
        private MDXFramework __mdxFrameWork__;

        public string FileName { get { return __fileName__; } set { __fileName__ = value; } }
        public bool Loaded { get { return __loaded__; } set { __loaded__ = value; } }
        public Header Header { get { return __header__; } set { __header__ = value; } }
        public Index Index { get { return __index__; } set { __index__ = value; } }
        public Tags Tags { get { return __tags__; } set { __tags__ = value; } }
        public Strings Strings { get { return __strings__; } set { __strings__ = value; } }
        public MiscUtilities Misc { get { return __misc__; } set { __misc__ = value; } }
        public Preferences Prefs { get { return __prefs__; } set { __prefs__ = value; } }
        public Sbsp SBSP { get { return __sbsp__; } set { __sbsp__ = value; } }
        public MDXFramework MDXFrameWork { get { return __mdxFrameWork__; } set { __mdxFrameWork__ = value; } }

        public Map()
        {
            MDXFrameWork = new MDXFramework(this);
            Prefs = new Preferences(this);
            Misc = new MiscUtilities(this);
        }

        /// <summary>
        /// Reads the header, index, tags with their paths, the string table and the BSP
        /// declarations. A file that is not a map throws, and Loaded stays false.
        /// </summary>
        public void Load(string fileName)
        {
            Loaded = false;
            if (SBSP != null && SBSP.LoadedForRender)
                SBSP.Unload();
            FileName = fileName;
            BitReader br = new BitReader(fileName, Endian.Little);
            try
            {
                Header = new Header(br);
                Index = new Index(this, br);
                Tags = new Tags(this, br);
                Strings = new Strings(this, br);
                SBSP = new Sbsp(this, Index.ScenariosID, br);
            }
            finally
            {
                br.Close();
            }
            Loaded = true;
        }

        public void Dispose()
        {
            MDXFrameWork.Dispose();
        }
    }
}
