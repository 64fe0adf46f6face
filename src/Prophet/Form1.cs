/*
 * Runs a Direct3D map viewer as a small state machine: the ViewState value chooses what each frame
 * draws, what keys do and which controls see window messages first. Opening a map through the file
 * dialog loads it, collects the indices of its sbsp tags, and then shows an error screen, loads
 * the only BSP straight away, or shows a list to choose one from. In the viewing state the fly
 * camera moves each frame and the BSP is drawn. A left click casts a ray at BSP chunks and placed
 * permutations, highlights every subset that shares the nearest hit's shader, and opens the shader
 * edit panel for that shader. Main wires the framework held by Map to this form's callbacks and
 * runs its loop; preferences are read in the constructor and written when the window closes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using MDXUtilityToolkit;
using H2UtilityToolkit;
using Button = MDXUtilityToolkit.Button;
using ListBox = MDXUtilityToolkit.ListBox;

namespace Prophet
{
    /// <summary>
    /// The framework calls the frame and device-creation methods through the two interfaces once
    /// Main has passed this instance to SetCallbackInterface and CreateDevice.
    /// </summary>
    public class Form1 : IFrameworkCallback, IDeviceCreation
    {
        // String constants
        private const string Controls_F1_to_hide_string = "Controls (F1 to hide):";
        /// <summary>
        /// RenderText draws these help lines only in Viewing with help on, and leaves out the BSP
        /// line when the map has a single BSP.
        /// </summary>
        private const string Open_another_map_string = "Open another map: Ctrl + O";
        private const string Select_different_BSP_string = "Select different BSP: Ctrl + Q";
        /// <summary>
        /// The {0} slot is filled with Camera.Speed, and the result is cached in
        /// Change_camera_speed_string by the constructor and by each +/- key press, so the text is
        /// not formatted again every frame.
        /// </summary>
        private const string Change_camera_speed_templateString = "Change Camera speed: +/- (Current: {0})";
        private const string Quit_string = "Quit: Esc";
        private const string Hide_help_string = "Hide help: F1";
        private const string Press_F1_for_help_string = "Press F1 for help";

        // The map
        Map __map__;
        public Map Map
        {
            get { return __map__; }
            set { __map__ = value; }
        }

        // Font for drawing text
        Microsoft.DirectX.Direct3D.Font __statsFont__;
        private Microsoft.DirectX.Direct3D.Font StatsFont
        {
            get { return __statsFont__; }
            set { __statsFont__ = value; }
        }

        // Text sprite object
        Sprite __textSprite__;
        private Sprite TextSprite
        {
            get { return __textSprite__; }
            set { __textSprite__ = value; }
        }

        FlyCamera __camera__;
        private FlyCamera Camera
        {
            get { return __camera__; }
            set { __camera__ = value; }
        }

        /// <summary>
        /// Starts true in the constructor, is flipped by F1 while viewing, and is read only by
        /// RenderText.
        /// </summary>
        bool __isHelpShowing__;
        private bool IsHelpShowing
        {
            get { return __isHelpShowing__; }
            set { __isHelpShowing__ = value; }
        }

        /// <summary>
        /// Holds the three buttons added in InitializeApplication. OnResetDevice pins it to the
        /// top-right corner, it is drawn every frame, and it gets window messages first in every
        /// state except Loading.
        /// </summary>
        Dialog __hud__;
        private Dialog Hud
        {
            get { return __hud__; }
            set { __hud__ = value; }
        }

        /// <summary>
        /// Set by the ViewState setter and cleared when a click toggles a highlight off; drawn
        /// under the frame and device stats unless the shader panel is visible.
        /// </summary>
        string __statusText__;
        private string StatusText
        {
            get { return __statusText__; }
            set { __statusText__ = value; }
        }

        /// <summary>
        /// Must be assigned before ViewState is set to Error, because the setter copies it into
        /// StatusText at that moment; both catch blocks keep that order.
        /// </summary>
        string __errorMsg__;
        private string ErrorMsg
        {
            get { return __errorMsg__; }
            set { __errorMsg__ = value; }
        }

        /// <summary>
        /// Stays null until ViewState first becomes Viewing, when the setter creates it; this is
        /// why most uses check it for null.
        /// </summary>
        ShaderEditPanel __shaderEditPanel__;
        public ShaderEditPanel ShaderEditPanel
        {
            get { return __shaderEditPanel__; }
            set { __shaderEditPanel__ = value; }
        }

        /// <summary>
        /// The state Backspace returns to from the selector. Only Viewing is kept; any other value
        /// is turned into Started before use.
        /// </summary>
        ViewerState __lastViewState__;
        private ViewerState LastViewState
        {
            get { return __lastViewState__; }
            set { __lastViewState__ = value; }
        }

        /// <summary>
        /// Positions in Map.Tags.TagsList of the current map's sbsp tags, in list order, rebuilt
        /// for each opened map. Its count picks the path after loading (0, 1 or more), and a count
        /// of 1 hides the BSP-selection help line and disables the Q key.
        /// </summary>
        List<int> __bspPathsIndices__;
        private List<int> BspPathsIndices
        {
            get { return __bspPathsIndices__; }
            set { __bspPathsIndices__ = value; }
        }

        /// <summary>
        /// Built on the first map with more than one BSP and reused afterwards; null before that.
        /// </summary>
        Dialog __bspPathsDialog__;
        private Dialog BspPathsDialog
        {
            get { return __bspPathsDialog__; }
            set { __bspPathsDialog__ = value; }
        }

        ListBox __bspPathsList__;
        private ListBox BspPathsList
        {
            get { return __bspPathsList__; }
            set { __bspPathsList__ = value; }
        }

        /// <summary>
        /// Cached result of Change_camera_speed_templateString for the current camera speed.
        /// </summary>
        string __change_camera_speed_string__;
        private string Change_camera_speed_string
        {
            get { return __change_camera_speed_string__; }
            set { __change_camera_speed_string__ = value; }
        }

        // Helper for drawing text
        private TextHelper TxtHelper;

        /// <summary>
        /// The setter carries side effects, so assigning the same state again still rewrites
        /// StatusText and hides the shader panel.
        /// </summary>
        ViewerState __viewState__;
        private ViewerState ViewState
        {
            get { return __viewState__; }
            set 
            { 
                __viewState__ = value; 
                // Each state gets its status line. Error reads ErrorMsg at this point, and Viewing
                // builds the shader panel on first entry, which needs the framework's back buffer
                // description.
                switch (__viewState__)
                {
                    case ViewerState.Started:
                        StatusText = "Press any key to begin";
                        break;
                    case ViewerState.Error:
                        StatusText = "Error!\n\"" + ErrorMsg + "\"\nPress any key to retry";
                        break;
                    case ViewerState.Loading:
                        StatusText = "Loading...";
                        break;
                    case ViewerState.NoBSP:
                        StatusText = "No sbsp tags found!\nPress any key to retry";
                        break;
                    case ViewerState.SelectorScreen:
                        StatusText = "To select press [Enter] \nTo return press [Backspace]";
                        break;
                    case ViewerState.Viewing:
                        StatusText = string.Empty;
                        // With a 600-pixel back buffer the panel is 200 wide and 580 tall at (10,
                        // 10); OnResetDevice keeps its height at back buffer height minus 20 after
                        // resizes.
                        if (ShaderEditPanel == null)
                        {
                            ShaderEditPanel = new ShaderEditPanel(Map.MDXFrameWork);
                            ShaderEditPanel.SEP_ReloadComboBoxes();
                            int x_off = 10;
                            int y_off = 10;
                            ShaderEditPanel.SetLocation(x_off, y_off);
                            ShaderEditPanel.SetSize(200, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - y_off * 2);
                        }
                        break;
                }
                // Runs for every assignment, including Viewing itself, so any state change closes
                // the shader panel; HideShaderEditPanel checks for null because states are set
                // before the panel exists.
                HideShaderEditPanel();
            }
        }

        /// <summary>
        /// Help starts shown and the camera starts at speed 1.0, with its text formatted once here;
        /// preferences read here are written back in OnFormClosed.
        /// </summary>
        public Form1(Map map)
        {
            Map = map;
            IsHelpShowing = true;
            Camera = new FlyCamera(map, 1.0f);
            Hud = new Dialog(map.MDXFrameWork);
            TxtHelper = new TextHelper(15);
            Change_camera_speed_string = string.Format(Change_camera_speed_templateString, Camera.Speed);
            BspPathsIndices = new List<int>();
            map.Prefs.Read();
        }

        /// <summary>
        /// Called during device initialization, this code checks the device for some 
        /// minimum set of capabilities, and rejects those that don't pass by returning false.
        /// </summary>
        public bool IsDeviceAcceptable(Caps caps, Format adapterFormat, Format backBufferFormat, bool windowed)
        {
            // Skip back buffer formats that don't support alpha blending
            if (!Manager.CheckDeviceFormat(caps.AdapterOrdinal, caps.DeviceType, adapterFormat, Microsoft.DirectX.Direct3D.Usage.QueryPostPixelShaderBlending, ResourceType.Textures, backBufferFormat))
                return false;

            return true;
        }

        /// <summary>
        /// This callback function allows the app to examine and modify the driver
        /// settings before they're used to create a device. 
        /// </summary>
        public void ModifyDeviceSettings(DeviceSettings settings, Caps caps)
        {
            // Software vertex processing is chosen when the device lacks hardware transform and
            // lighting or has a vertex shader version below 1.1; for example, a 1.0 shader model
            // device falls back to software.
            if (!caps.DeviceCaps.SupportsHardwareTransformAndLight || caps.VertexShaderVersion < new Version(1, 1))
            {
                settings.BehaviorFlags = CreateFlags.SoftwareVertexProcessing;
            }
            else
            {
                settings.BehaviorFlags = CreateFlags.HardwareVertexProcessing;
            }

            // A pure device is requested only on top of hardware vertex processing, never with the
            // software flag set above.
            if (caps.DeviceCaps.SupportsPureDevice && ((settings.BehaviorFlags & CreateFlags.HardwareVertexProcessing) != 0))
                settings.BehaviorFlags |= CreateFlags.PureDevice;

            // The reference device type only triggers a warning here; settings are left as chosen.
            if (settings.DeviceType == DeviceType.Reference)
            {
                Utility.DisplaySwitchingToRefWarning(Map.MDXFrameWork, "Prophet");
            }
        }

        private void OnCreateDevice(object sender, DeviceEventArgs e)
        {            
            // Create font
            StatsFont = ResourceCache.GetGlobalInstance().CreateFont(
                e.Device, 15, 0, FontWeight.Bold, 1, false, CharacterSet.Default,
                Precision.Default, FontQuality.Default, PitchAndFamily.DefaultPitch, "Arial");
            // The bold 15-point Arial font comes from the global resource cache and is handed to
            // TxtHelper, which draws all overlay text with it.
            TxtHelper.textFont = StatsFont;
        }

        private void OnResetDevice(object sender, DeviceEventArgs e)
        {
            SurfaceDescription backBufferSurfaceDesc = e.BackBufferDescription;

            // A new sprite is made on every reset and disposed in OnLostDevice, so these two
            // handlers must stay paired; TxtHelper gets the new reference each time.
            TextSprite = new Sprite(e.Device);
            TxtHelper.textSprite = TextSprite;

            // Compute the aspect ratio to use for the camera's projection matrix
            float fAspectRatio = (float)backBufferSurfaceDesc.Width / (float)backBufferSurfaceDesc.Height;
            // For an 800x600 back buffer the aspect ratio is about 1.333, with a 45-degree
            // vertical field of view, near plane 0.1 and far plane 10000.
            Camera.SetProjectionParameters((float)(Math.PI / 4), fAspectRatio, 0.1f, 10000.0f);

            // Set up the view parameters for the hud.
            Hud.SetLocation(backBufferSurfaceDesc.Width - 170, 0);
            // A 170-pixel square at the top-right corner: with an 800-pixel-wide back buffer it
            // starts at x = 630.
            Hud.SetSize(170, 170);

            // This ratio is taken from the window form's size, not from the back buffer size used
            // for the projection above.
            Camera.OnDeviceReset((float)Map.MDXFrameWork.WindowForm.Width / (float)Map.MDXFrameWork.WindowForm.Height);

            e.Device.RenderState.Ambient = Color.White;
            // The settings and preferences pages get counterclockwise culling, while the map view
            // uses clockwise culling.
            switch (Map.MDXFrameWork.RenderPage)
            {
                case RenderingPages.DeviceSettings:
                    e.Device.RenderState.CullMode = Cull.CounterClockwise;
                    break;
                case RenderingPages.Preferences:
                    e.Device.RenderState.CullMode = Cull.CounterClockwise;
                    break;
                case RenderingPages.Default:
                    e.Device.RenderState.CullMode = Cull.Clockwise;
                    break;
            }

            // Only the blend factors are set, and only when the caps support them; turning alpha
            // blending on is not done here.
            if (e.Device.DeviceCaps.SourceBlendCaps.SupportsSourceAlpha)
            {
                e.Device.RenderState.SourceBlend = Blend.SourceAlpha;
            }

            if (e.Device.DeviceCaps.SourceBlendCaps.SupportsInverseSourceAlpha)
            {
                e.Device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            }

            // Sampler stages 0 to 3 all get the same filter settings whenever the device reports
            // support.
            if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMinifyAnisotropic)
            {
                e.Device.SamplerState[0].MinFilter = TextureFilter.Anisotropic;
                e.Device.SamplerState[1].MinFilter = TextureFilter.Anisotropic;
                e.Device.SamplerState[2].MinFilter = TextureFilter.Anisotropic;
                e.Device.SamplerState[3].MinFilter = TextureFilter.Anisotropic;
            }

            if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMagnifyAnisotropic)
            {
                e.Device.SamplerState[0].MagFilter = TextureFilter.Anisotropic ;
                e.Device.SamplerState[1].MagFilter = TextureFilter.Anisotropic ;
                e.Device.SamplerState[2].MagFilter = TextureFilter.Anisotropic ;
                e.Device.SamplerState[3].MagFilter = TextureFilter.Anisotropic ;
            }

            if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMipMapLinear)
            {
                e.Device.SamplerState[0].MipFilter = TextureFilter.Linear;
                e.Device.SamplerState[1].MipFilter = TextureFilter.Linear;
                e.Device.SamplerState[2].MipFilter = TextureFilter.Linear;
                e.Device.SamplerState[3].MipFilter = TextureFilter.Linear;
            }

            // Keeps the panel 20 pixels shorter than the back buffer, matching the 10-pixel top
            // and bottom margins used when it was created.
            if (ShaderEditPanel != null)
            {
                ShaderEditPanel.Height = Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 20;
            }
        }

        /// <summary>
        /// Frees the sprite before the device resets; OnResetDevice creates it again.
        /// </summary>
        private void OnLostDevice(object sender, EventArgs e)
        {
            if (TextSprite != null)
            {
                TextSprite.Dispose();
                TextSprite = null;
            }
        }

        private void OnDestroyDevice(object sender, EventArgs e)
        {
        }

        public void OnFrameMove(Device device, double appTime, float elapsedTime)
        {
            // The camera moves only while viewing, so key or mouse input in other states doesn't
            // shift the view.
            switch (ViewState)
            {
                case ViewerState.Viewing:
                    break;
                default:
                    return;
            }
            
            Camera.FrameMove(elapsedTime);
        }

        public void OnFrameRender(Device device, double appTime, float elapsedTime)
        {
            // EndScene runs in the finally block only when BeginScene returned, so an exception
            // while drawing still closes the scene without an unmatched EndScene.
            bool beginCalled = false;
            // Clearing happens before BeginScene, outside the scene.
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, 0x2D32AA, 1.0f, 0);
            try
            {
                device.BeginScene();
                beginCalled = true;

                // Viewing draws the BSP and, if open, the shader panel; the selector draws its
                // list; every other state draws only the text and the HUD.
                switch (ViewState)
                {
                    case ViewerState.Viewing:
                        Map.SBSP.Render();

                        if (ShaderEditPanel != null && ShaderEditPanel.Visible)
                            ShaderEditPanel.SEP_OnRender(elapsedTime);
                        break;
                    case ViewerState.SelectorScreen:
                        BspPathsDialog.OnRender(elapsedTime);
                        break;
                }

                // Overlay text is skipped while the shader panel is visible so the two don't
                // overlap at the left edge.
                if (ShaderEditPanel == null || !ShaderEditPanel.Visible)
                    RenderText();            
                // The HUD buttons are drawn in every state.
                Hud.OnRender(elapsedTime);
            }
            finally
            {
                if (beginCalled)
                    device.EndScene();
            }
        }
        /// <summary>
        /// Draws frame and device stats, then the status line, from (5, 5) downward; while viewing
        /// it adds either the help block near the bottom or the one-line F1 hint.
        /// </summary>
        private void RenderText()
        {
            TxtHelper.Begin();
            TxtHelper.SetInsertionPoint(5, 5);
            TxtHelper.SetForegroundColor(Color.Yellow);
            TxtHelper.DrawTextLine(Map.MDXFrameWork.FrameStats);
            TxtHelper.DrawTextLine(Map.MDXFrameWork.DeviceStats);
            TxtHelper.SetForegroundColor(Color.White);
            TxtHelper.DrawTextLine(StatusText);

            if (ViewState == ViewerState.Viewing)
            {
                if (IsHelpShowing)
                {
                    // With one BSP the block starts 15 pixels lower because the BSP-selection line
                    // is left out; at 15 pixels per line its last line ends where the F1 hint
                    // sits, at back buffer height minus 30 (570 on a 600-pixel buffer).
                    if (BspPathsIndices.Count == 1)
                        TxtHelper.SetInsertionPoint(10, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 90);
                    else
                        TxtHelper.SetInsertionPoint(10, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 105);
                    TxtHelper.SetForegroundColor(Color.DarkOrange);
                    TxtHelper.DrawTextLine(Controls_F1_to_hide_string);
                    if (BspPathsIndices.Count == 1)
                        TxtHelper.SetInsertionPoint(40, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 75);
                    else
                        TxtHelper.SetInsertionPoint(40, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 90);
                    TxtHelper.DrawTextLine(Open_another_map_string);
                    // Matches the Q key, which also does nothing with a single BSP.
                    if (!(BspPathsIndices.Count == 1))
                        TxtHelper.DrawTextLine(Select_different_BSP_string);
                    TxtHelper.DrawTextLine(Change_camera_speed_string);
                    TxtHelper.DrawTextLine(Quit_string);
                    TxtHelper.DrawTextLine(Hide_help_string);
                }
                else
                {
                    TxtHelper.SetInsertionPoint(10, Map.MDXFrameWork.BackBufferSurfaceDescription.Height - 30);
                    TxtHelper.SetForegroundColor(Color.White);
                    TxtHelper.DrawTextLine(Press_F1_for_help_string);
                }
            }
            TxtHelper.End();
        }

        /// <summary>
        /// Shows the open-file dialog, loads the chosen map and decides the next state from its
        /// sbsp tag count; a cancelled dialog keeps the current state, and any exception ends in
        /// Error.
        /// </summary>
        public void ShowOfdForMapIO()
        {
            // Rendering is paused while the modal dialog is open.
            Map.MDXFrameWork.Pause(false, true);
            try
            {
                // If the dialog is cancelled this value is assigned back unchanged below, which
                // still runs the setter: the status text is reset and the shader panel closes.
                ViewerState nextViewerState = ViewState;
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Open File Dialog";
                    ofd.Filter = "Map (*.map)|*.map|All Files (*.*)|*.*";
                    if (ofd.ShowDialog() != DialogResult.Cancel)
                    {
                        // Rendering is briefly resumed to draw one frame showing "Loading...",
                        // then paused again before the blocking Map.Load.
                        ViewState = ViewerState.Loading;
                        Map.MDXFrameWork.Pause(false, false);
                        Map.MDXFrameWork.Render3DEnvironment();
                        Map.MDXFrameWork.Pause(false, true);
                        Map.Load(ofd.FileName);
                        // The list is rebuilt from scratch for each map, matching tags whose Type
                        // is exactly "sbsp".
                        BspPathsIndices.Clear();
                        for (int i = 0; i < Map.Tags.TagsList.Length; i++)
                        {
                            if (Map.Tags.TagsList[i].Type == "sbsp")
                                BspPathsIndices.Add(i);
                        }
                        switch (BspPathsIndices.Count)
                        {
                            // No BSP: the index is set to -1, the title loses the file name, and
                            // the state becomes NoBSP, where any key reopens the dialog.
                            case 0:
                                Map.SBSP.BSPIndex = -1;
                                nextViewerState = ViewerState.NoBSP;
                                Map.MDXFrameWork.WindowForm.Text = "Prophet";
                                break;
                            // One BSP is loaded at once without the wrapper's paint steps, since
                            // the Loading frame was already drawn above.
                            case 1:
                                Map.SBSP.BSPIndex = 0;
                                LoadForRenderWrapper(true, false);
                                // A load that failed has set Error, which stays.
                                nextViewerState = ViewState == ViewerState.Error ? ViewerState.Error : ViewerState.Viewing;
                                Map.MDXFrameWork.WindowForm.Text = "Prophet - [" + ofd.FileName + "]";
                                break;
                            default:
                                if (BspPathsDialog == null) //These can be reused with different maps
                                {                                    
                                    BspPathsDialog = new Dialog(Map.MDXFrameWork);
                                    // A 400x400 list box at the dialog origin; the dialog takes
                                    // its preferred size and is centred, so a 400-wide dialog on
                                    // an 800-wide back buffer starts at x = 200.
                                    BspPathsList = BspPathsDialog.AddListBox(0, 0, 0, 400, 400);
                                    Size sz = BspPathsDialog.GetPreferredSize();
                                    BspPathsDialog.SetSize(sz.Width, sz.Height);
                                    BspPathsDialog.SetLocation(Map.MDXFrameWork.BackBufferSurfaceDescription.Width / 2 - BspPathsDialog.Width / 2, Map.MDXFrameWork.BackBufferSurfaceDescription.Height / 2 - BspPathsDialog.Height / 2);
                                }

                                // Items are removed from the end so the indices still to be
                                // removed stay valid as the list shrinks.
                                for (int i = BspPathsList.NumberItems - 1; i >= 0; i--)
                                    BspPathsList.RemoveAt(i);

                                // Rows are added in BspPathsIndices order, so a selected row
                                // number lines up with the same position in that list.
                                for (int i = 0; i < BspPathsIndices.Count; i++)
                                {                                    
                                    BspPathsList.AddItem(Map.Tags.TagsList[BspPathsIndices[i]].Path, null);
                                }

                                // ViewState is Loading at this point, so Backspace from this
                                // selector goes to Started rather than back to an earlier map
                                // view.
                                LastViewState = ViewState;
                                nextViewerState = ViewerState.SelectorScreen;
                                Map.MDXFrameWork.WindowForm.Text = "Prophet - [" + ofd.FileName + "]";
                                break;
                        }                        
                    }
                }
                // Single exit point for the new state on every non-exception path.
                ViewState = nextViewerState;
            }
            catch (Exception ex)
            {
                // ErrorMsg is set first because the setter builds the error text from it.
                ErrorMsg = ex.Message;
                ViewState = ViewerState.Error;                
            }
            // The catch doesn't rethrow, so rendering resumes after both success and failure.
            Map.MDXFrameWork.Pause(false, false);
        }

        // Args:
        // doPaintOps: if true, changes the viewer state to loading and pauses rendering to execute the load. reverts afterward
        public void LoadForRenderWrapper(bool isNewMap, bool doPaintOps)
        {            
            // Does nothing, and leaves the state unchanged, when no map is loaded.
            if (!Map.Loaded)
                return;
            try
            {
                // Same one-frame Loading display as in ShowOfdForMapIO before the load blocks.
                if (doPaintOps)
                {
                    ViewState = ViewerState.Loading;
                    Map.MDXFrameWork.Render3DEnvironment();
                    Map.MDXFrameWork.Pause(false, true);
                }
                // Loads the BSP chosen by Map.SBSP.BSPIndex, which callers set before calling.
                Map.SBSP.LoadForRender(); 
                if (doPaintOps)
                {
                    ViewState = ViewerState.Viewing;
                    Map.MDXFrameWork.Pause(false, false);
                }
                // The camera is refreshed after the load, with isNewMap passed on.
                Camera.Refresh(isNewMap);
                // Combo boxes are reloaded for every newly chosen BSP once the panel exists. Before
                // that, the panel's first creation in the ViewState setter does the reload.
                if (ShaderEditPanel != null && isNewMap)
                    ShaderEditPanel.SEP_ReloadComboBoxes();
            }            
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;                
                ViewState = ViewerState.Error;                
                // The error is drawn: rendering paused for the load goes on.
                if (doPaintOps)
                    Map.MDXFrameWork.Pause(false, false);
            }
        }

        /// <summary>
        /// Key handling depends on the current state; only the map view page takes keys here.
        /// </summary>
        private void OnKeyEvent(object sender, KeyEventArgs e)
        {
            // Doing things in the RenderingPage switch takes preference
            if (Map.MDXFrameWork.RenderPage != RenderingPages.Default)
                return;

            switch (ViewState)
            {
                // In the start, error and no-BSP states any key opens the file dialog.
                case ViewerState.Started:
                case ViewerState.Error:
                case ViewerState.NoBSP:
                    ShowOfdForMapIO();
                    break;
                case ViewerState.SelectorScreen:
                    switch (e.KeyCode)
                    {
                        case Keys.Enter:
                            // The selected list row is used as the BSP index; rows follow
                            // BspPathsIndices order.
                            Map.SBSP.BSPIndex = BspPathsList.GetSelectedIndex(-1);
                            LoadForRenderWrapper(true, true);
                            break;
                        case Keys.Back:
                            // Trace: opening a multi-BSP map stores Loading, so Backspace goes to
                            // Started; pressing Q while viewing stores Viewing, so Backspace goes
                            // back to the map.
                            if (!(LastViewState == ViewerState.Viewing))
                                LastViewState = ViewerState.Started;
                            ViewState = LastViewState;
                            break;
                    }
                    break;
                case ViewerState.Viewing:
                    switch (e.KeyCode)
                    {
                        case Keys.F1:
                            IsHelpShowing = !IsHelpShowing;
                            break;
                        case Keys.O:
                            if (e.Control)
                                ShowOfdForMapIO();
                            break;
                        case Keys.Q:
                            // Ignored with one BSP; records Viewing so Backspace returns to the
                            // current map.
                            if (!(BspPathsIndices.Count == 1))
                            {
                                LastViewState = ViewState;
                                ViewState = ViewerState.SelectorScreen;
                            }
                            break;

                        case Keys.OemMinus:
                            // Each press changes speed by 0.02: five presses of minus from 1.0
                            // give about 0.9, and the cached help text is reformatted to match.
                            Camera.Speed -= 0.02f; 
                            Change_camera_speed_string = string.Format(Change_camera_speed_templateString, Camera.Speed);
                            break;
                        case Keys.Oemplus:
                            Camera.Speed += 0.02f;
                            Change_camera_speed_string = string.Format(Change_camera_speed_templateString, Camera.Speed);
                            break;

                        case Keys.P:
                            break;
                        case Keys.Oemcomma:
                            break;
                    }
                    break; //Viewing case
            }
        }

        /// <summary>
        /// Routes window messages by state: the HUD first, then the selector list or shader panel,
        /// then clicks to picking and all other messages to the camera.
        /// </summary>
        public IntPtr OnMsgProc(IntPtr hWnd, NativeMethods.WindowMessage msg, 
            IntPtr wParam, IntPtr lParam, ref bool noFurtherProcessing)
        {
            switch (ViewState)
            {
                case ViewerState.Started:
                    // The assignment inside the condition records whether the HUD used the
                    // message; when it did, the framework is told to stop and the method returns.
                    if (noFurtherProcessing = Hud.MessageProc(hWnd, msg, wParam, lParam))
                        return IntPtr.Zero;
                    
                    break;
                case ViewerState.Error:
                    if (noFurtherProcessing = Hud.MessageProc(hWnd, msg, wParam, lParam))
                        return IntPtr.Zero;

                    break;
                // While loading, every message is dropped without touching noFurtherProcessing.
                case ViewerState.Loading:
                    return IntPtr.Zero;
                case ViewerState.NoBSP:
                    if (noFurtherProcessing = Hud.MessageProc(hWnd, msg, wParam, lParam))
                        return IntPtr.Zero;

                    break;
                case ViewerState.SelectorScreen:
                    if (noFurtherProcessing = Hud.MessageProc(hWnd, msg, wParam, lParam))
                    {
                        return IntPtr.Zero;
                    }
                    // The selector list only sees messages the HUD did not use.
                    if (noFurtherProcessing = BspPathsDialog.MessageProc(hWnd, msg, wParam, lParam))
                    {
                        return IntPtr.Zero;
                    }
                    break;
                case ViewerState.Viewing:
                    if (noFurtherProcessing = Hud.MessageProc(hWnd, msg, wParam, lParam))
                    {
                        return IntPtr.Zero;
                    }

                    bool doUpdate;
                    if (ShaderEditPanel != null && ShaderEditPanel.Visible)
                    {
                        // doUpdate is the inverse of whether the visible panel used the message.
                        doUpdate = !(noFurtherProcessing = ShaderEditPanel.MessageProc(hWnd, msg, wParam, lParam));
                    }
                    else
                    {
                        doUpdate = true;
                    }
                    if (!doUpdate)
                    {
                        return IntPtr.Zero;
                    }


                    // Left-button-down goes to picking and everything else to the camera, so left
                    // clicks never reach the camera.
                    if (msg == NativeMethods.WindowMessage.LeftButtonDown)
                    {
                        //Get click point
                        short xPos = NativeMethods.LoWord((uint)lParam.ToInt32());
                        // Click coordinates are the low and high words of lParam, read as signed
                        // 16-bit values.
                        short yPos = NativeMethods.HiWord((uint)lParam.ToInt32());

                        // A click inside the panel rectangle, edges included, is ignored for
                        // picking.
                        if (ShaderEditPanel != null && ShaderEditPanel.Visible &&
                            xPos >= ShaderEditPanel.Location.X && yPos >= ShaderEditPanel.Location.Y && 
                            xPos <= (ShaderEditPanel.Location.X + ShaderEditPanel.Width) &&
                            yPos <= (ShaderEditPanel.Location.Y + ShaderEditPanel.Height))
                        {
                            return IntPtr.Zero;
                        }

                        #region Distance Finding
                        // -1 marks "nothing hit" for subset, distance and chunk index alike.
                        int bspSubset = -1;
                        float bspDist = -1;
                        int bspChunkIndex = -1;

                        // BSP chunks with no raw info chunks or outside the frustum are skipped;
                        // BSP meshes are tested with the identity world matrix.
                        for (int i = 0; i < Map.SBSP.RawBSPChunks.Length; i++)
                        {
                            if (Map.SBSP.RawBSPChunks[i].RawInfoChunks.Length == 0)
                                continue;
                            if (!Map.SBSP.RawBSPChunks[i].InFrustum)
                                continue;
                            int subset;
                            float distance;
                            MeshSubsetClicked(xPos, yPos, Map.SBSP.RawBSPChunks[i].Mesh, Matrix.Identity, out subset, out distance);
                            // Keeps the nearest hit; the first hit is taken while bspDist is still
                            // -1.
                            if (subset != -1 && (bspDist == -1 || distance < bspDist))
                            {
                                bspSubset = subset;
                                bspDist = distance;
                                bspChunkIndex = i;
                            }
                        }

                        int permSubset = -1;
                        float permDist = -1;
                        int placementIndex = -1;
                        // Permutations are tested only when the Perms_Load preference is on.
                        if (Map.Prefs.Perms_Load)
                        {
                            for (int i = 0; i < Map.SBSP.PermPlacements.Length; i++)
                            {
                                int permChunkIndex = Map.SBSP.PermPlacements[i].RawPermChunkIndex;
                                if (Map.SBSP.RawPermChunks[permChunkIndex].RawInfoChunks.Length == 0)
                                    continue;
                                if (!Map.SBSP.PermPlacements[i].InFrustum)
                                    continue;
                                int subset;
                                float distance;
                                // The placement matrix goes in as the world matrix, so the ray is
                                // built in that mesh's own space.
                                MeshSubsetClicked(xPos, yPos, Map.SBSP.RawPermChunks[permChunkIndex].Mesh, Map.SBSP.PermPlacements[i].Matrix, out subset, out distance);
                                if (subset != -1 && (permDist == -1 || distance < permDist))
                                {
                                    permSubset = subset;
                                    permDist = distance;
                                    placementIndex = i;
                                }
                            }
                        }
                        #endregion

                        #region Highlighting
                        //Highlight the appropriate geometry           
                        if (!(bspDist == -1 && permDist == -1))
                        {
                            // The permutation wins when no BSP chunk was hit or it is strictly
                            // nearer; the BSP wins when no permutation was hit or it is strictly
                            // nearer. With equal distances neither branch runs and the click
                            // changes nothing.
                            if (bspDist == -1 || (permDist != -1 && permDist < bspDist))
                            {
                                // Clicking a subset that is already highlighted toggles the
                                // highlight off and closes the panel.
                                if (Map.SBSP.RawPermChunks[Map.SBSP.PermPlacements[placementIndex].RawPermChunkIndex].SelectedSubsets.Contains(permSubset))
                                {
                                    ClearHighlightedGeometry();
                                    StatusText = string.Empty;
                                    return IntPtr.Zero;
                                }
                                int shadInx = Map.SBSP.RawPermChunks[Map.SBSP.PermPlacements[placementIndex].RawPermChunkIndex].SubMeshInfo[permSubset].ShaderIndex;
                                // Highlighting resets IsClickedObject on every chunk, so the
                                // clicked chunk's flag must be set after this call.
                                HighlightGeometryUsingShader(shadInx);
                                Map.SBSP.RawPermChunks[Map.SBSP.PermPlacements[placementIndex].RawPermChunkIndex].IsClickedObject = true;
                            }
                            else if (permDist == -1 || (bspDist != -1 && bspDist < permDist))
                            {
                                if (Map.SBSP.RawBSPChunks[bspChunkIndex].SelectedSubsets.Contains(bspSubset))
                                {
                                    ClearHighlightedGeometry();
                                    StatusText = string.Empty;
                                    return IntPtr.Zero;
                                }
                                int shadInx = Map.SBSP.RawBSPChunks[bspChunkIndex].SubMeshInfo[bspSubset].ShaderIndex;
                                HighlightGeometryUsingShader(shadInx);
                                Map.SBSP.RawBSPChunks[bspChunkIndex].IsClickedObject = true;
                            }
                        }
                        #endregion                        
                    }
                    else
                    {
                        Camera.HandleMessages(hWnd, msg, wParam, lParam);
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Builds a pick ray by unprojecting the click at depths 0 and 1 through the viewport,
        /// camera and the mesh's world matrix, tests each attribute subset and keeps the nearest;
        /// returns -1 and -1 when nothing is hit.
        /// </summary>
        public void MeshSubsetClicked(int mX, int mY, Mesh mesh, Matrix mat, out int sSubset, out float dist)
        {
            Vector3 near = Vector3.Unproject(new Vector3(mX, mY, 0), Map.MDXFrameWork.Device.Viewport, Camera.ProjectionMatrix, Camera.ViewMatrix, mat);
            Vector3 far = Vector3.Unproject(new Vector3(mX, mY, 1), Map.MDXFrameWork.Device.Viewport, Camera.ProjectionMatrix, Camera.ViewMatrix, mat);
            Vector3 dir = Vector3.Normalize(far - near);
            IntersectInformation intersectInfo = new IntersectInformation();
            sSubset = -1;
            dist = -1;
            for (int i = 0; i < mesh.NumberAttributes; i++)
            {
                if (mesh.IntersectSubset(i, near, dir, out intersectInfo))
                {
                    // The first hit is taken, then a later subset replaces it only when strictly
                    // nearer.
                    if (sSubset == -1 || intersectInfo.Dist < dist)
                    {
                        sSubset = i;
                        dist = intersectInfo.Dist;
                    }
                }
            }
        }

        /// <summary>
        /// Selects, across all BSP and permutation chunks, every subset whose shader matches the
        /// given shader's Identity, then opens the panel for that shader.
        /// </summary>
        private void HighlightGeometryUsingShader(int shadIndx)
        {
            // Perms_Load is part of the loop condition, so permutations are left untouched when
            // that preference is off.
            for (int i = 0; Map.Prefs.Perms_Load && i < Map.SBSP.RawPermChunks.Length; i++)
            {
                if (Map.SBSP.RawPermChunks[i].RawInfoChunks.Length == 0)
                    continue;
                Map.SBSP.RawPermChunks[i].IsClickedObject = false; 
                Map.SBSP.RawPermChunks[i].SelectedSubsets.Clear();

                //Every permutation to the right of the numeric tag's string gets compared - shaders can have different paths and be the same!
                for (int j = 0; j < Map.SBSP.RawPermChunks[i].SubMeshInfo.Length; j++)
                {
                    // Matching is by Identity, not index, so two shader entries with the same
                    // Identity are highlighted together.
                    if (Map.SBSP.Shaders[Map.SBSP.RawPermChunks[i].SubMeshInfo[j].ShaderIndex].Identity == Map.SBSP.Shaders[shadIndx].Identity)
                    {
                        Map.SBSP.RawPermChunks[i].SelectedSubsets.Add(j);
                    }
                }
            }

            // BSP chunks without raw info chunks are skipped here, just as in picking.
            for (int i = 0; i < Map.SBSP.RawBSPChunks.Length; i++)
            {
                if (Map.SBSP.RawBSPChunks[i].RawInfoChunks.Length == 0)
                    continue;
                Map.SBSP.RawBSPChunks[i].IsClickedObject = false; 
                Map.SBSP.RawBSPChunks[i].SelectedSubsets.Clear();

                //Every permutation to the right of the numeric tag's string gets compared - shaders can have different paths and be the same!
                for (int j = 0; j < Map.SBSP.RawBSPChunks[i].SubMeshInfo.Length; j++)
                {
                    if (Map.SBSP.Shaders[Map.SBSP.RawBSPChunks[i].SubMeshInfo[j].ShaderIndex].Identity == Map.SBSP.Shaders[shadIndx].Identity)
                    {
                        Map.SBSP.RawBSPChunks[i].SelectedSubsets.Add(j);
                    }
                }
            }

            //Opens the box
            ShowShaderEditPanel(shadIndx);
        }

        /// <summary>
        /// Clears every selection and clicked flag that HighlightGeometryUsingShader sets, using
        /// the same skip rules, then closes the panel.
        /// </summary>
        private void ClearHighlightedGeometry()
        {
            for (int i = 0; Map.Prefs.Perms_Load && i < Map.SBSP.RawPermChunks.Length; i++)
            {
                if (Map.SBSP.RawPermChunks[i].RawInfoChunks.Length == 0)
                    continue;
                Map.SBSP.RawPermChunks[i].IsClickedObject = false;
                Map.SBSP.RawPermChunks[i].SelectedSubsets.Clear();                
            }

            for (int i = 0; i < Map.SBSP.RawBSPChunks.Length; i++)
            {
                if (Map.SBSP.RawBSPChunks[i].RawInfoChunks.Length == 0)
                    continue;
                Map.SBSP.RawBSPChunks[i].IsClickedObject = false;
                Map.SBSP.RawBSPChunks[i].SelectedSubsets.Clear();
            }

            HideShaderEditPanel();
        }

        /// <summary>
        /// Expects the panel to exist; it is reached only from click handling while viewing, after
        /// the setter has created it.
        /// </summary>
        public void ShowShaderEditPanel(int shadIndx)
        {

            // The shader is selected before the panel becomes visible, so its first drawn frame
            // shows it.
            ShaderEditPanel.SEP_SelectShader(shadIndx);     
            ShaderEditPanel.Visible = true;
        }

        public void HideShaderEditPanel()
        {
            if (ShaderEditPanel != null)
            {
                ShaderEditPanel.Visible = false;
            }
        }

        /// <summary>
        /// Called from Main before the device is created; setting Started here gives the first
        /// status line.
        /// </summary>
        public void InitializeApplication()
        {
            // Add controls
            int y = 10;
            // Buttons are stacked 24 pixels apart at y = 10, 34 and 58, each 22 high.
            Button fullscreenButton = Hud.AddButton(0, "Toggle full screen", 35, y, 125, 22);
            Button changeDeviceButton = Hud.AddButton(0, "Change Device (F2)", 35, y += 24, 125, 22);
            Button prefsButton = Hud.AddButton(0, "Preferences (F3)", 35, y += 24, 125, 22);
            fullscreenButton.Click += new EventHandler(OnFullscreenClicked);
            changeDeviceButton.Click += new EventHandler(OnChangeDeviceClicked);
            prefsButton.Click += new EventHandler(OnPrefsClicked);

            // Set and begin app.
            ViewState = ViewerState.Started;
        }

        /// <summary>
        /// Toggling full screen goes through the framework; OnResetDevice then repositions the HUD
        /// and sprite.
        /// </summary>
        private void OnFullscreenClicked(object sender, EventArgs e)
        {
            Map.MDXFrameWork.ToggleFullscreen();
        }

        /// <summary>
        /// Switching the render page sends OnKeyEvent into its early return until the page is
        /// Default again.
        /// </summary>
        private void OnChangeDeviceClicked(object sender, EventArgs e)
        {
            Map.MDXFrameWork.RenderPage = RenderingPages.DeviceSettings;
        }

        private void OnPrefsClicked(object sender, EventArgs e)
        {
            Map.MDXFrameWork.RenderPage = RenderingPages.Preferences;
        }

        /// <summary>
        /// The thread is single-threaded apartment, which Windows Forms common dialogs such as
        /// OpenFileDialog require.
        /// </summary>
        [STAThread]
        static int Main()
        {
            //Make our form
            Form1 actualForm;

            //Create our base class
            Application.EnableVisualStyles();
            // The using block disposes the Map after the loop ends and on the error return.
            using (Map map = new Map())
            {
                //Create actualForm now that we have Map
                actualForm = new Form1(map);

                //Set up callbacks for the speciallized base class.
                map.MDXFrameWork.ActualForm = actualForm;
                // Device and message handlers are attached before CreateDevice, so the first
                // device creation and reset already reach this form.
                map.MDXFrameWork.Disposing += new EventHandler(actualForm.OnDestroyDevice);
                map.MDXFrameWork.DeviceLost += new EventHandler(actualForm.OnLostDevice);
                map.MDXFrameWork.DeviceCreated += new DeviceEventHandler(actualForm.OnCreateDevice);
                map.MDXFrameWork.DeviceReset += new DeviceEventHandler(actualForm.OnResetDevice);
                map.MDXFrameWork.SetWndProcCallback(new WndProcCallback(actualForm.OnMsgProc));

                // Set the callback interface.
                map.MDXFrameWork.SetCallbackInterface(actualForm);

                // Begin app
                try
                {
                    map.MDXFrameWork.SetCursorSettings(true, true);
                    actualForm.InitializeApplication();
                    map.MDXFrameWork.Initialize(true, true, true);
                    map.MDXFrameWork.CreateWindow("Prophet - By Lumen");
                    map.MDXFrameWork.WindowForm.StartPosition = FormStartPosition.CenterScreen;
                    // Key and close handlers are attached to the window form after CreateWindow
                    // has run.
                    map.MDXFrameWork.WindowForm.KeyDown += new KeyEventHandler(actualForm.OnKeyEvent);
                    map.MDXFrameWork.WindowForm.FormClosed += new FormClosedEventHandler(actualForm.OnFormClosed);
                    map.MDXFrameWork.CreateDevice(0, true, 800, 600, actualForm);
                    map.MDXFrameWork.MainLoop();
                }
                catch (Exception e)
                {
                    map.MDXFrameWork.DisplayErrorMessage(e);
                    // A failed start never reports 0: an exit code of 0 becomes 1.
                    return map.MDXFrameWork.ExitCode == 0 ? 1 : map.MDXFrameWork.ExitCode;
                }
                return map.MDXFrameWork.ExitCode;
            }
        }
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The BSP is unloaded only when it was loaded for rendering; preferences are written
            // on every close, matching the read in the constructor.
            if (Map.Loaded && Map.SBSP.LoadedForRender)
                Map.SBSP.Unload();

            Map.Prefs.Write();
        }
    }
}
