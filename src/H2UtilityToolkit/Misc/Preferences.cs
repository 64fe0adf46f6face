/*
 * Stores the tool's map-loading options and the paths of three external map files, saves them to a
 * small little-endian binary file and asks the user for map paths it does not have yet. Read loads
 * the file or falls back to defaults, and Write saves the same fields in the same order, so the
 * two must stay in step. GetRawStream opens the file behind a RawLocation and, when no path is
 * stored yet, prompts through QueryForExternalMap. The Queried flags remember a cancelled prompt
 * so it is not shown again until ResetQueryStates clears them. The Regardless variants prompt
 * without reading or setting those flags.
 */
using System;
using System.Extended;
using System.IO;
using System.Windows.Forms;

namespace H2UtilityToolkit.Misc
{
    public class Preferences
    {
        /// <summary>
        /// Full path of the settings file, fixed once in the constructor.
        /// </summary>
        public readonly string FileName;
        /// <summary>
        /// Map that owns these preferences; its FileName is the answer for RawLocation.Internal
        /// requests.
        /// </summary>
        private Map __map__;
        private string __mainMenuFileName__;
        private string __sPSharedFileName__;
        private string __mPSharedFilename__;
        /// <summary>
        /// Set when the user cancels the prompt for that map, so QueryForExternalMap returns an
        /// empty string instead of asking again; ResetQueryStates clears all three.
        /// </summary>
        private bool __mainMenuQueried__;
        private bool __sPSharedQueried__;
        private bool __mPSharedQueried__;
        /// <summary>
        /// Loading options; Read sets all five to true when the settings file is absent or
        /// unreadable.
        /// </summary>
        private bool __bSP_LoadShaders__;
        private bool __bSP_LoadLightmaps__;
        private bool __perms_Load__;
        private bool __perms_LoadShaders__;
        private bool __perms_LoadLightmaps__;

        public Map Map
        {
            get { return __map__; }
            set { __map__ = value; }
        }
        public string MainMenuFileName
        {
            get { return __mainMenuFileName__; }
            set { __mainMenuFileName__ = value; }
        }
        public string SPSharedFileName
        {
            get { return __sPSharedFileName__; }
            set { __sPSharedFileName__ = value; }
        }
        public string MPSharedFilename
        {
            get { return __mPSharedFilename__; }
            set { __mPSharedFilename__ = value; }
        }
        public bool MainMenuQueried
        {
            get { return __mainMenuQueried__; }
            set { __mainMenuQueried__ = value; }
        }
        public bool SPSharedQueried
        {
            get { return __sPSharedQueried__; }
            set { __sPSharedQueried__ = value; }
        }
        public bool MPSharedQueried
        {
            get { return __mPSharedQueried__; }
            set { __mPSharedQueried__ = value; }
        }
        public bool BSP_LoadShaders
        {
            get { return __bSP_LoadShaders__; }
            set { __bSP_LoadShaders__ = value; }
        }
        public bool BSP_LoadLightmaps
        {
            get { return __bSP_LoadLightmaps__; }
            set { __bSP_LoadLightmaps__ = value; }
        }
        public bool Perms_Load
        {
            get { return __perms_Load__; }
            set { __perms_Load__ = value; }
        }
        public bool Perms_LoadShaders
        {
            get { return __perms_LoadShaders__; }
            set { __perms_LoadShaders__ = value; }
        }
        public bool Perms_LoadLightmaps
        {
            get { return __perms_LoadLightmaps__; }
            set { __perms_LoadLightmaps__ = value; }
        }

        /// <summary>
        /// Only fixes the path of Prefs.cfg in the startup folder; nothing is loaded until Read is
        /// called. Until then the strings are null and the five options are false, not the true
        /// defaults that Read uses.
        /// </summary>
        public Preferences(Map map)
        {
            Map = map;
            FileName = Application.StartupPath + "\\Prefs.cfg";
        }

        /// <summary>
        /// Fields are read in the exact order Write emits them: the main menu, MP shared and SP
        /// shared paths, then the five booleans. Any exception, including one from a truncated
        /// file, lands in the empty catch and falls through to the defaults, which overwrite
        /// whatever was read before the failure.
        /// </summary>
        public void Read()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    using (BitReader Reader = new BitReader(FileName, Endian.Little))
                    {
                        MainMenuFileName = Reader.ReadCString();
                        MPSharedFilename = Reader.ReadCString();
                        SPSharedFileName = Reader.ReadCString();
                        BSP_LoadShaders = Reader.ReadBoolean();
                        BSP_LoadLightmaps = Reader.ReadBoolean();
                        Perms_Load = Reader.ReadBoolean();
                        Perms_LoadShaders = Reader.ReadBoolean();
                        Perms_LoadLightmaps = Reader.ReadBoolean();

                        Reader.Close();
                    }

                    // Returning here is what skips the defaults below after a successful read.
                    return;
                }
            }
            catch { }

            // Reached when the file is missing or reading threw.
            MainMenuFileName = String.Empty;
            MPSharedFilename = String.Empty;
            SPSharedFileName = String.Empty;
            BSP_LoadShaders = true;
            BSP_LoadLightmaps = true;
            Perms_Load = true;
            Perms_LoadShaders = true;
            Perms_LoadLightmaps = true;
        }
        /// <summary>
        /// Produces the layout that Read expects. FileMode.Create truncates an existing file, and
        /// every exception is swallowed, so callers get no sign of a failed save.
        /// </summary>
        public void Write()
        {
            try
            {
                BitWriter Writer = new BitWriter(
                                       new FileStream(
                                           FileName,
                                           FileMode.Create,
                                           FileAccess.ReadWrite,
                                           FileShare.ReadWrite),
                                       Endian.Little);
                // Written after each path, and on its own for a null or empty path, so every path
                // slot ends in a zero byte and the three strings stay separable when Read parses
                // them.
                byte Null = 0;

                if (!String.IsNullOrEmpty(MainMenuFileName))
                    Writer.Write(MainMenuFileName);
                Writer.Write(Null);

                if (!String.IsNullOrEmpty(MPSharedFilename))
                    Writer.Write(MPSharedFilename);
                Writer.Write(Null);

                if (!String.IsNullOrEmpty(SPSharedFileName))
                    Writer.Write(SPSharedFileName);
                Writer.Write(Null);

                // The five flags follow the strings in the same order Read consumes them.
                Writer.Write(BSP_LoadShaders);
                Writer.Write(BSP_LoadLightmaps);
                Writer.Write(Perms_Load);
                Writer.Write(Perms_LoadShaders);
                Writer.Write(Perms_LoadLightmaps);
                Writer.Close();
            }
            catch { }
        }

        /// <summary>
        /// Clears the cancel memory so the next QueryForExternalMap call prompts again for every
        /// external map.
        /// </summary>
        public void ResetQueryStates()
        {
            MainMenuQueried = false;
            SPSharedQueried = false;
            MPSharedQueried = false;
        }
        /// <summary>
        /// Returns the path to use for rawLoc, or an empty string when the user cancels now or
        /// cancelled earlier. Internal never prompts and answers with the owning map's file. A
        /// chosen path is also stored in the matching property, and a cancel sets the matching
        /// Queried flag so later calls return empty without showing a dialog.
        /// </summary>
        public String QueryForExternalMap(RawLocation rawLoc)
        {
            switch(rawLoc)
            {
                case RawLocation.Internal: return Map.FileName;
                case RawLocation.MainMenu: if (MainMenuQueried) return String.Empty; break;
                case RawLocation.Shared: if (MPSharedQueried) return String.Empty; break;
                case RawLocation.Single_Player_Shared: if (SPSharedQueried) return String.Empty; break;
            }
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // The title comes from the lowered enum name; for example, Single_Player_Shared
                // gives "single_player_shared.map" needed.
                ofd.Title = string.Format("\"{0}.map\" needed", rawLoc.ToString().ToLower());
                ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.Cancel)
                {
                    switch(rawLoc)
                    {
                        case RawLocation.MainMenu: MainMenuQueried = true; break;
                        case RawLocation.Shared: MPSharedQueried = true; break;
                        case RawLocation.Single_Player_Shared: SPSharedQueried = true; break;
                    }
                    return String.Empty;
                }
                switch(rawLoc)
                {
                    case RawLocation.MainMenu: MainMenuFileName = ofd.FileName; break;
                    case RawLocation.Shared: MPSharedFilename = ofd.FileName; break;
                    case RawLocation.Single_Player_Shared: SPSharedFileName = ofd.FileName; break;
                }
                return ofd.FileName;
            }
        }
        /// <summary>
        /// Same as QueryForExternalMap, but for external maps it always shows the dialog: it
        /// ignores the Queried flags and does not set them on cancel.
        /// </summary>
        public String QueryForExternalMapRegardless(RawLocation rawLoc)
        {
            if (rawLoc == RawLocation.Internal) return Map.FileName;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = string.Format("\"{0}.map\" needed", rawLoc.ToString().ToLower());
                ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                if (ofd.ShowDialog() != DialogResult.Cancel)
                {
                    switch (rawLoc)
                    {
                        case RawLocation.MainMenu: MainMenuFileName = ofd.FileName; break;
                        case RawLocation.Shared: MPSharedFilename = ofd.FileName; break;
                        case RawLocation.Single_Player_Shared: SPSharedFileName = ofd.FileName; break;
                    }
                    return ofd.FileName;
                }
                return String.Empty;
            }
        }
        /// <summary>
        /// Resolves rawLoc to a path, prompting only when the stored path is null or empty, then
        /// opens it read-write with read-write sharing. Returns null when no usable path results,
        /// for example after a cancel, because File.Exists is false for an empty string. The caller
        /// owns the returned stream and must dispose it.
        /// </summary>
        public FileStream GetRawStream(RawLocation rawLoc)
        {
            string mapFileName = String.Empty;
            switch (rawLoc)
            {
                case RawLocation.Internal:
                    mapFileName = Map.FileName;
                    break;
                case RawLocation.MainMenu:
                    // A cancelled prompt stores an empty string here, so the next call asks
                    // QueryForExternalMap again, which then returns empty because of the Queried
                    // flag.
                    if (String.IsNullOrEmpty(MainMenuFileName))
                        MainMenuFileName = QueryForExternalMap(rawLoc);
                    mapFileName = MainMenuFileName;
                    break;
                case RawLocation.Shared:
                    if (String.IsNullOrEmpty(MPSharedFilename))
                        MPSharedFilename = QueryForExternalMap(rawLoc);
                    mapFileName = MPSharedFilename;
                    break;
                case RawLocation.Single_Player_Shared:
                    if (String.IsNullOrEmpty(SPSharedFileName))
                        SPSharedFileName = QueryForExternalMap(rawLoc);
                    mapFileName = SPSharedFileName;
                    break;
            }
            return File.Exists(mapFileName) ?
                new FileStream(mapFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite) : null;
        }
        /// <summary>
        /// Resolves paths the same way as GetRawStream, but an empty path always reopens the dialog
        /// because the Regardless query ignores earlier cancels.
        /// </summary>
        public FileStream GetRawStreamRegardless(RawLocation rawLoc)
        {
            string mapFileName = String.Empty;
            switch (rawLoc)
            {
                case RawLocation.Internal:
                    mapFileName = Map.FileName;
                    break;
                case RawLocation.MainMenu:
                    if (String.IsNullOrEmpty(MainMenuFileName))
                        MainMenuFileName = QueryForExternalMapRegardless(rawLoc);
                    mapFileName = MainMenuFileName;
                    break;
                case RawLocation.Shared:
                    if (String.IsNullOrEmpty(MPSharedFilename))
                        MPSharedFilename = QueryForExternalMapRegardless(rawLoc);
                    mapFileName = MPSharedFilename;
                    break;
                case RawLocation.Single_Player_Shared:
                    if (String.IsNullOrEmpty(SPSharedFileName))
                        SPSharedFileName = QueryForExternalMapRegardless(rawLoc);
                    mapFileName = SPSharedFileName;
                    break;
            }
            return File.Exists(mapFileName) ?
                new FileStream(mapFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite) : null;
        }
    }
}
