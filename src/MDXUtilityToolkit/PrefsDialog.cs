/*
 * Builds a preferences dialog drawn in the 3D scene, whose combo box switches between two pages
 * that share one area: memory options as checkboxes, and three external map paths as edit boxes
 * with browse buttons. Refresh copies the owning map's Prefs into the controls. OK copies the
 * values back and asks the parent to reload when any value changed, while Cancel only returns to
 * the default render page. The dialog follows the device lifecycle: OnCreateDevice hooks handlers,
 * OnResetDevice builds the state block that OnRender depends on and centres the dialog,
 * OnLostDevice releases that block, and OnDestroyDevice unhooks the handlers.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using Prophet;

namespace MDXUtilityToolkit
{
    public class PrefsDialog
    {
        /// <summary>
        /// Owning form; every setting reaches this class through parent.Map, both its Prefs and its
        /// framework.
        /// </summary>
        private Form1 parent;
        private Dialog dialog;

        /// <summary>
        /// Client size of the window, refreshed in Refresh and OnResetDevice and used to centre the
        /// dialog.
        /// </summary>
        private uint windowWidth;
        private uint windowHeight;
        private DeviceSettings globalSettings;
        /// <summary>
        /// Records the fill mode that OnRender captures and reapplies around drawing. It is null
        /// between OnLostDevice and the next OnResetDevice.
        /// </summary>
        private StateBlock state;

        // Game settings / memory options
        ComboBox prefsComboBox;
        // - BSP options
        StaticText BSP_Header;
        /// <summary>
        /// Memory page controls; they start from Prefs and are written back to Prefs only in
        /// OnOkClicked.
        /// </summary>
        Checkbox BSP_LoadShaders;
        Checkbox BSP_LoadLightmaps;
        // - Permutation options
        StaticText Perms_Header;
        Checkbox Perms_Load;
        Checkbox Perms_LoadShaders;
        Checkbox Perms_LoadLightmaps;

        // External Maps
        // - mainmenu.map
        StaticText mainmenuHeader;
        /// <summary>
        /// External map page controls; OnOkClicked stores the edit box text as the path, so a path
        /// typed by hand is taken the same way as one chosen by browsing.
        /// </summary>
        EditBox mainmenuTextBox;
        Button mainmenuButton;
        // - shared.map
        StaticText mpsharedHeader;
        EditBox mpsharedTextBox;
        Button mpsharedButton;
        // - single_player_shared.map
        StaticText spsharedHeader;
        EditBox spsharedTextBox;
        Button spsharedButton;

        /// <summary>
        /// Controls are created at once, but the combo items come later from Refresh, and every
        /// event hook except OK and Cancel comes later from OnCreateDevice.
        /// </summary>
        public PrefsDialog(Form1 sample)
        {
            this.parent = sample;
            this.windowWidth = 800;
            this.windowHeight = 600;

            this.CreateControls();
        }

        private void CreateControls()
        {
            // Create the dialog.
            this.dialog = new Dialog(this.parent.Map.MDXFrameWork);
            this.dialog.IsUsingKeyboardInput = true;

            // Set the font.
            this.dialog.SetFont(1, "Arial", 28, FontWeight.Bold);

            // Set the static text.
            Element e = this.dialog.GetDefaultElement(ControlType.StaticText, 0);
            e.textFormat = DrawTextFormat.Left | DrawTextFormat.VerticalCenter;

            // Add the header.
            StaticText header = this.dialog.AddStatic(-1, "Preferences", 10, 5, 500, 30);
            // Font index 1 is the Arial 28 bold font registered above; the other static texts keep
            // the default font.
            header[0].FontIndex = 1;
            header[0].textFormat = DrawTextFormat.None;

            // Prefs combo box.
            this.prefsComboBox = this.dialog.AddComboBox(-1, 80, 40, 300, 23);

            // Add the BSP options
            this.BSP_Header = this.dialog.AddStatic(0, "BSP", 120, 65, 100, 23);
            // Initial checked states come from Prefs as they stand at construction; Refresh syncs
            // them again later.
            this.BSP_LoadShaders = this.dialog.AddCheckBox(0, "Load Shaders", 130, 90, 105, 23, this.parent.Map.Prefs.BSP_LoadShaders);
            this.BSP_LoadLightmaps = this.dialog.AddCheckBox(0, "Load Lightmaps", 130, 115, 116, 23, this.parent.Map.Prefs.BSP_LoadLightmaps);

            // Add the permutation options
            this.Perms_Header = this.dialog.AddStatic(0, "Permutations", 120, 150, 100, 23);
            this.Perms_Load = this.dialog.AddCheckBox(0, "Load Permutations", 130, 175, 131, 23, this.parent.Map.Prefs.Perms_Load);
            this.Perms_LoadShaders = this.dialog.AddCheckBox(0, "Load Shaders", 130, 200, 105, 23, this.parent.Map.Prefs.Perms_LoadShaders);
            this.Perms_LoadLightmaps = this.dialog.AddCheckBox(0, "Load Lightmaps", 130, 225, 118, 23, this.parent.Map.Prefs.Perms_LoadLightmaps);

            // Memory is the starting page, so its controls start visible and the external map
            // controls are hidden further down.
            SetMemoryOptionsVisibility(true);

            // Add mainmenu.map option
            this.mainmenuHeader = this.dialog.AddStatic(1, "Mainmenu", 120, 74, 70, 23);
            this.mainmenuHeader[0].textFormat = DrawTextFormat.Right | DrawTextFormat.VerticalCenter;
            this.mainmenuTextBox = this.dialog.AddEditBox(1, this.parent.Map.Prefs.MainMenuFileName, 200, 69, 250, 32);
            this.mainmenuButton = this.dialog.AddButton(1, "...", 460, 69, 26, 31);

            // Add shared.map option
            this.mpsharedHeader = this.dialog.AddStatic(1, "MP Shared", 120, 110, 70, 23);
            this.mpsharedHeader[0].textFormat = DrawTextFormat.Right | DrawTextFormat.VerticalCenter;
            this.mpsharedTextBox = this.dialog.AddEditBox(1, this.parent.Map.Prefs.MPSharedFilename, 200, 105, 250, 32);
            this.mpsharedButton = this.dialog.AddButton(1, "...", 460, 105, 26, 31);

            // Add single_player_shared.map option
            this.spsharedHeader = this.dialog.AddStatic(1, "SP Shared", 120, 146, 70, 23);
            this.spsharedHeader[0].textFormat = DrawTextFormat.Right | DrawTextFormat.VerticalCenter;
            this.spsharedTextBox = this.dialog.AddEditBox(1, this.parent.Map.Prefs.SPSharedFileName, 200, 141, 250, 32);
            this.spsharedButton = this.dialog.AddButton(1, "...", 460, 141, 26, 31);

            SetExternalMapVisibility(false);

            Button okButton = this.dialog.AddButton(-1, "OK", 230, 350, 73, 31);
            Button cancelButton = this.dialog.AddButton(-1, "Cancel", 315, 350, 73, 31, System.Windows.Forms.Keys.None, true);

            // OK and Cancel are hooked only here, once; OnCreateDevice and OnDestroyDevice do not
            // touch them.
            okButton.Click += new System.EventHandler(OnOkClicked);
            cancelButton.Click += new System.EventHandler(OnCancelClicked);
        }

        /// <summary>
        /// Shows or hides every memory page control; callers pair it with SetExternalMapVisibility
        /// given the opposite value.
        /// </summary>
        private void SetMemoryOptionsVisibility(bool vis)
        {
            this.BSP_Header.IsVisible = vis;
            this.BSP_LoadShaders.IsVisible = vis;
            this.BSP_LoadLightmaps.IsVisible = vis;
            this.Perms_Header.IsVisible = vis;
            this.Perms_Load.IsVisible = vis;
            this.Perms_LoadShaders.IsVisible = vis;
            this.Perms_LoadLightmaps.IsVisible = vis;
        }
        private void SetExternalMapVisibility(bool vis)
        {
            this.mainmenuHeader.IsVisible = vis;
            this.mainmenuTextBox.IsVisible = vis;
            this.mainmenuButton.IsVisible = vis;
            this.mpsharedHeader.IsVisible = vis;
            this.mpsharedTextBox.IsVisible = vis;
            this.mpsharedButton.IsVisible = vis;
            this.spsharedHeader.IsVisible = vis;
            this.spsharedTextBox.IsVisible = vis;
            this.spsharedButton.IsVisible = vis;
        }
        private void SetSpawnControls(bool vis)
        {
        }

        /// <summary>
        /// Syncs the dialog with the current settings. Combo items are added only on the first
        /// call, so repeated refreshes do not duplicate them; their item data 0 and 1 are the
        /// values OnPrefsComboBoxChanged switches on.
        /// </summary>
        public void Refresh()
        {
            this.globalSettings = this.parent.Map.MDXFrameWork.DeviceSettings.Clone();

            System.Drawing.Rectangle rect = this.parent.Map.MDXFrameWork.WindowClientRectangle;
            this.windowWidth = (uint)rect.Width;
            this.windowHeight = (uint)rect.Height;

            if (this.prefsComboBox.NumberItems == 0)
            {
                prefsComboBox.AddItem("Memory", 0);
                prefsComboBox.AddItem("External Maps", 1);
            }

            this.BSP_LoadShaders.IsChecked = this.parent.Map.Prefs.BSP_LoadShaders;
            this.BSP_LoadLightmaps.IsChecked = this.parent.Map.Prefs.BSP_LoadLightmaps;
            this.Perms_Load.IsChecked = this.parent.Map.Prefs.Perms_Load;
            this.Perms_LoadShaders.IsChecked = this.parent.Map.Prefs.Perms_LoadShaders;
            this.Perms_LoadLightmaps.IsChecked = this.parent.Map.Prefs.Perms_LoadLightmaps;
            // Called directly to apply the enable rule to the two dependent checkboxes; with
            // Perms_Load unchecked it also unchecks them, even if Prefs had them set.
            OnPermsLoadChanged(null, EventArgs.Empty);

            this.mainmenuTextBox.SetText(this.parent.Map.Prefs.MainMenuFileName, false);
            this.mpsharedTextBox.SetText(this.parent.Map.Prefs.MPSharedFilename, false);
            this.spsharedTextBox.SetText(this.parent.Map.Prefs.SPSharedFileName, false);

            Dialog.SetRefreshTime((float)FrameworkTimer.GetTime());
        }

        /// <summary>
        /// Needs the state block from OnResetDevice. Capture records the current fill mode into the
        /// block, the dialog draws with solid fill, and Apply puts the recorded mode back, so the
        /// fill mode used by the scene is kept.
        /// </summary>
        public void OnRender(float elapsedTime)
        {
            this.state.Capture();
            this.parent.Map.MDXFrameWork.Device.RenderState.FillMode = FillMode.Solid;
            this.dialog.OnRender(elapsedTime);
            this.state.Apply();
        }
        public void HandleMessages(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            this.dialog.MessageProc(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Subscribes the page-switch, permutation and browse handlers; OnDestroyDevice removes the
        /// same set, so the two lists must change together.
        /// </summary>
        public void OnCreateDevice(Device d)
        {
            // Hook our controls
            this.prefsComboBox.Changed += new EventHandler(OnPrefsComboBoxChanged);
            this.Perms_Load.Changed += new EventHandler(OnPermsLoadChanged);
            this.mainmenuButton.Click += new EventHandler(OnMainmenuButtonClicked);
            this.mpsharedButton.Click += new EventHandler(OnMPSharedButtonClicked);
            this.spsharedButton.Click += new EventHandler(OnSPSharedButtonClicked);
        }
        public void OnResetDevice()
        {
            SurfaceDescription back = this.parent.Map.MDXFrameWork.BackBufferSurfaceDescription;
            this.dialog.SetBackgroundRect(new System.Drawing.Rectangle(0, 0, back.Width, back.Height));

            // Set the background color gradient for titles and captions.
            ColorValue topColor = new ColorValue(0.38431373f, 0.5411765f, 0.80784315f);
            ColorValue bottomColor = new ColorValue(0.21176471f, 0.4117647f, 0.7529412f);
            ColorValue borderColor = new ColorValue(0.21176471f, 0.4117647f, 0.7529412f);
            ColorValue dividerColor = new ColorValue(0.039215688f, 0.28627452f, 0.7019608f);
            this.dialog.SetBackgroundColors(topColor, bottomColor, borderColor, dividerColor);

            // Create the state block.
            Device d = this.parent.Map.MDXFrameWork.Device;
            d.BeginStateBlock();
            d.RenderState.FillMode = FillMode.Solid;
            this.state = d.EndStateBlock();

            // Center the customization dialog.
            System.Drawing.Rectangle rect = this.parent.Map.MDXFrameWork.WindowClientRectangle;
            this.windowWidth = (uint)rect.Width;
            this.windowHeight = (uint)rect.Height;

            // Centring example: an 800 by 600 client area and a 400 by 300 dialog give x = (800 -
            // 400) / 2 = 200 and y = (600 - 300) / 2 - CaptionHeight, that is 150 raised by the
            // caption height.
            System.Drawing.Size dialogSize = this.dialog.GetPreferredSize();
            this.dialog.SetSize(dialogSize.Width, dialogSize.Height);
            this.dialog.SetLocation(((int)this.windowWidth - dialogSize.Width) / 2,
                                    ((int)this.windowHeight - dialogSize.Height) / 2 - this.dialog.CaptionHeight);
        }
        /// <summary>
        /// Releases the block created in OnResetDevice; setting it to null makes a second call skip
        /// the dispose.
        /// </summary>
        public void OnLostDevice()
        {
            if (this.state != null)
                this.state.Dispose();
            this.state = null;
        }
        /// <summary>
        /// Removing a freshly created delegate works because delegates compare equal when they wrap
        /// the same method on the same instance.
        /// </summary>
        public void OnDestroyDevice(object sender, EventArgs e)
        {
            Dialog.ClearFocus();

            // Unhook our controls
            this.prefsComboBox.Changed -= new EventHandler(OnPrefsComboBoxChanged);
            this.Perms_Load.Changed -= new EventHandler(OnPermsLoadChanged);
            this.mainmenuButton.Click -= new EventHandler(OnMainmenuButtonClicked);
            this.mpsharedButton.Click -= new EventHandler(OnMPSharedButtonClicked);
            this.spsharedButton.Click -= new EventHandler(OnSPSharedButtonClicked);
        }

        /// <summary>
        /// Item data 0 shows the memory page and 1 shows the external map page; any other value
        /// leaves visibility unchanged.
        /// </summary>
        private void OnPrefsComboBoxChanged(object sender, EventArgs e)
        {
            switch ((int)this.prefsComboBox.GetSelectedItem().ItemData)
            {
                case 0: // Memory
                    SetMemoryOptionsVisibility(true);
                    SetExternalMapVisibility(false);
                    break;
                case 1: // External Maps
                    SetMemoryOptionsVisibility(false);
                    SetExternalMapVisibility(true);
                    break;
            }
        }
        /// <summary>
        /// Keeps the two permutation sub-options tied to Perms_Load: unchecking it disables and
        /// clears both, and checking it again enables them but leaves them unchecked.
        /// </summary>
        private void OnPermsLoadChanged(object sender, EventArgs e)
        {
            if (this.Perms_Load.IsChecked)
            {
                this.Perms_LoadShaders.IsEnabled = true;
                this.Perms_LoadLightmaps.IsEnabled = true;
            }
            else
            {
                this.Perms_LoadShaders.IsEnabled = false;
                this.Perms_LoadLightmaps.IsEnabled = false;
                this.Perms_LoadShaders.IsChecked = false;
                this.Perms_LoadLightmaps.IsChecked = false;
            }
        }
        /// <summary>
        /// Lets the user browse for the main menu map. The choice only fills the edit box, and
        /// Prefs changes only when OK is pressed; a cancelled dialog leaves the text as it was. The
        /// two Pause calls bracket the modal file dialog.
        /// </summary>
        private void OnMainmenuButtonClicked(object sender, EventArgs e)
        {
            this.parent.Map.MDXFrameWork.Pause(false, true);
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "\"mainmenu.map\" needed";
                ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
                {
                    this.mainmenuTextBox.SetText(ofd.FileName, false);
                }
            }
            this.parent.Map.MDXFrameWork.Pause(false, false);
        }
        /// <summary>
        /// Same pattern as the main menu browse, for the MP shared path.
        /// </summary>
        private void OnMPSharedButtonClicked(object sender, EventArgs e)
        {
            this.parent.Map.MDXFrameWork.Pause(false, true);
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "\"shared.map\" needed";
                ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
                {
                    this.mpsharedTextBox.SetText(ofd.FileName, false);
                }
            }
            this.parent.Map.MDXFrameWork.Pause(false, false);
        }
        /// <summary>
        /// Same pattern as the main menu browse, for the SP shared path.
        /// </summary>
        private void OnSPSharedButtonClicked(object sender, EventArgs e)
        {
            this.parent.Map.MDXFrameWork.Pause(false, true);
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "\"single_player_shared.map\" needed";
                ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
                {
                    this.spsharedTextBox.SetText(ofd.FileName, false);
                }
            }
            this.parent.Map.MDXFrameWork.Pause(false, false);
        }

        private void OnSpawnsCheckAllButtonClick(object sender, EventArgs e)
        {
        }
        private void OnSpawnsUnCheckAllButtonClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Leaves the dialog without copying anything back, so edits are dropped, and the next
        /// Refresh restores the Prefs values.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs e)
        {
            this.parent.Map.MDXFrameWork.RenderPage = RenderingPages.Default;
        }
        /// <summary>
        /// Copies every control back into Prefs and requests a reload if any value differs. Each
        /// comparison must run before its assignment; with the two swapped, the values would always
        /// match and no reload would happen. Example: Prefs.BSP_LoadShaders is true and the box is
        /// unchecked, so NeedsReloading is set and the parent reloads after the page switches back.
        /// </summary>
        private void OnOkClicked(object sender, EventArgs e)
        {
            bool NeedsReloading = false;

            if (parent.Map.Prefs.BSP_LoadShaders != this.BSP_LoadShaders.IsChecked) NeedsReloading = true;
            this.parent.Map.Prefs.BSP_LoadShaders = this.BSP_LoadShaders.IsChecked;
            if (parent.Map.Prefs.BSP_LoadLightmaps != this.BSP_LoadLightmaps.IsChecked) NeedsReloading = true;
            this.parent.Map.Prefs.BSP_LoadLightmaps = this.BSP_LoadLightmaps.IsChecked;
            if (parent.Map.Prefs.Perms_Load != this.Perms_Load.IsChecked) NeedsReloading = true;
            this.parent.Map.Prefs.Perms_Load = this.Perms_Load.IsChecked;
            if (parent.Map.Prefs.Perms_LoadShaders != this.Perms_LoadShaders.IsChecked) NeedsReloading = true;
            this.parent.Map.Prefs.Perms_LoadShaders = this.Perms_LoadShaders.IsChecked;
            if (parent.Map.Prefs.Perms_LoadLightmaps != this.Perms_LoadLightmaps.IsChecked) NeedsReloading = true;
            this.parent.Map.Prefs.Perms_LoadLightmaps = this.Perms_LoadLightmaps.IsChecked;

            // Paths compare as exact strings, so a difference only in letter case or an added
            // space still counts as a change and triggers a reload.
            if (parent.Map.Prefs.MainMenuFileName != this.mainmenuTextBox.Text) NeedsReloading = true;
            this.parent.Map.Prefs.MainMenuFileName = this.mainmenuTextBox.Text;
            if (parent.Map.Prefs.MPSharedFilename != this.mpsharedTextBox.Text) NeedsReloading = true;
            this.parent.Map.Prefs.MPSharedFilename = this.mpsharedTextBox.Text;
            if (parent.Map.Prefs.SPSharedFileName != this.spsharedTextBox.Text) NeedsReloading = true;
            this.parent.Map.Prefs.SPSharedFileName = this.spsharedTextBox.Text;


            this.parent.Map.MDXFrameWork.RenderPage = RenderingPages.Default;

            if (NeedsReloading)
                this.parent.LoadForRenderWrapper(false, true);
        }
    }
}
