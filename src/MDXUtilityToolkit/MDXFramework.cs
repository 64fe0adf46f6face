using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using H2UtilityToolkit;
using Prophet;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// What the framework shows: the application's scene, or one of its two settings pages in
    /// place of the scene.
    /// </summary>
    public enum RenderingPages { Default, DeviceSettings, Preferences }

    public interface IFrameworkCallback
    {
        void OnFrameMove(Device device, double appTime, float elapsedTime);
        void OnFrameRender(Device device, double appTime, float elapsedTime);
    }

    public interface IDeviceCreation
    {
        bool IsDeviceAcceptable(Caps caps, Format adapterFormat, Format backBufferFormat, bool windowed);
        void ModifyDeviceSettings(DeviceSettings settings, Caps caps);
    }

    public delegate IntPtr WndProcCallback(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam, ref bool noFurtherProcessing);

    public class DeviceEventArgs : EventArgs
    {
        public Device Device;
        public SurfaceDescription BackBufferDescription;

        public DeviceEventArgs(Device device, SurfaceDescription desc)
        {
            this.Device = device;
            this.BackBufferDescription = desc;
        }
    }

    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);

    /// <summary>
    /// The settings a device is created with; ModifyDeviceSettings may change them before.
    /// </summary>
    public class DeviceSettings
    {
        public int AdapterOrdinal;
        public DeviceType DeviceType;
        public Format AdapterFormat;
        public CreateFlags BehaviorFlags;
        public PresentParameters presentParams;

        public DeviceSettings Clone()
        {
            DeviceSettings clone = (DeviceSettings)this.MemberwiseClone();
            clone.presentParams = this.presentParams.Clone();
            return clone;
        }
    }

    /// <summary>
    /// Owns the window and the device, runs the frame loop and routes window messages and device
    /// events to the application (Form1) and to the preferences and device-settings pages.
    /// </summary>
    public class MDXFramework : IDisposable
    {
        /// <summary>
        /// The window. Mono drives WndProc with Win32 message numbers, so every message is handed
        /// to the framework as it comes; a message the framework consumed skips the Form's own
        /// handling (and so its KeyDown event).
        /// </summary>
        private class FrameworkForm : Form
        {
            private MDXFramework framework;

            public FrameworkForm(MDXFramework framework)
            {
                this.framework = framework;
            }

            protected override void WndProc(ref Message m)
            {
                if (this.framework.OnMsgProc(m.HWnd, (NativeMethods.WindowMessage)m.Msg, m.WParam, m.LParam))
                    return;
                base.WndProc(ref m);
            }
        }

        private const int VK_RETURN = 0x0D;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_F2 = 0x71;
        private const int VK_F3 = 0x72;

        private Map map;
        private Device device;
        private DeviceSettings deviceSettings;
        private FrameworkForm windowForm;
        private SurfaceDescription backBufferDesc;
        private RenderingPages renderPage;
        private Form1 actualForm;
        private PrefsDialog prefsDialog;
        private DeviceSettingsDialog deviceSettingsDialog;
        private WndProcCallback wndProcCallback;
        private IFrameworkCallback callback;

        private bool handleDefaultHotkeys;
        private bool showMsgBoxOnError;
        private bool showCursorWhenFullscreen;
        private bool forceWindowed;
        private bool forceFullscreen;
        private int overrideWidth;
        private int overrideHeight;

        // Pause(...) counts: every pausing call needs a resuming one.
        private int pauseTimeCount;
        private int pauseRenderingCount;
        private double appTime;
        private double lastTime = -1;
        private bool refocus;
        private double lastStatsTime;
        private int framesSinceStats;
        private float fps;
        private string frameStats = string.Empty;

        // The windowed size and place to return to from full screen.
        private int windowedWidth = 800;
        private int windowedHeight = 600;
        private Rectangle windowedBounds;
        private bool isDisposed;
        private int exitCode;

        public event EventHandler Disposing;
        public event EventHandler DeviceLost;
        public event DeviceEventHandler DeviceCreated;
        public event DeviceEventHandler DeviceReset;

        public MDXFramework(Map map)
        {
            this.map = map;
        }

        public Map Map { get { return map; } }
        public Device Device { get { return device; } }
        public DeviceSettings DeviceSettings { get { return deviceSettings; } }
        public Form WindowForm { get { return windowForm; } }
        public Rectangle WindowClientRectangle { get { return windowForm.ClientRectangle; } }
        public SurfaceDescription BackBufferSurfaceDescription { get { return backBufferDesc; } }
        public string FrameStats { get { return frameStats; } }
        public int ExitCode { get { return exitCode; } }
        internal bool IsShowingMsgBoxOnError { get { return showMsgBoxOnError; } }

        public string DeviceStats
        {
            get
            {
                if (deviceSettings == null)
                    return string.Empty;
                return deviceSettings.DeviceType + " (" + deviceSettings.BehaviorFlags + ")";
            }
        }

        /// <summary>
        /// Creates the preferences page for the application; it reads the application's Map.
        /// </summary>
        public Form1 ActualForm
        {
            get { return actualForm; }
            set
            {
                actualForm = value;
                prefsDialog = new PrefsDialog(actualForm);
            }
        }

        /// <summary>
        /// Entering the preferences page reloads it from the preferences; entering the
        /// device-settings page reloads it from the device's settings.
        /// </summary>
        public RenderingPages RenderPage
        {
            get { return renderPage; }
            set
            {
                renderPage = value;
                if (renderPage == RenderingPages.Preferences && prefsDialog != null)
                    prefsDialog.Refresh();
                if (renderPage == RenderingPages.DeviceSettings && deviceSettingsDialog != null)
                    deviceSettingsDialog.Refresh();
            }
        }

        public void SetWndProcCallback(WndProcCallback callback)
        {
            wndProcCallback = callback;
        }

        public void SetCallbackInterface(IFrameworkCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Whether the cursor shows in full screen. It is not clipped: the window covers the
        /// screen then anyway.
        /// </summary>
        public void SetCursorSettings(bool showCursorWhenFullscreen, bool clipCursorWhenFullscreen)
        {
            this.showCursorWhenFullscreen = showCursorWhenFullscreen;
        }

        public void Initialize(bool parseCommandLine, bool handleDefaultHotkeys, bool showMsgBoxOnError)
        {
            this.handleDefaultHotkeys = handleDefaultHotkeys;
            this.showMsgBoxOnError = showMsgBoxOnError;
            if (parseCommandLine)
                ParseCommandLine(Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// -windowed, -fullscreen, -width:N and -height:N (any case) override what CreateDevice
        /// is asked for; other arguments are left alone.
        /// </summary>
        private void ParseCommandLine(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i].ToLowerInvariant();
                int value;
                if (arg == "-windowed")
                    forceWindowed = true;
                else if (arg == "-fullscreen")
                    forceFullscreen = true;
                else if (arg.StartsWith("-width:") && int.TryParse(arg.Substring(7), out value) && value > 0)
                    overrideWidth = value;
                else if (arg.StartsWith("-height:") && int.TryParse(arg.Substring(8), out value) && value > 0)
                    overrideHeight = value;
            }
        }

        public void CreateWindow(string title)
        {
            windowForm = new FrameworkForm(this);
            windowForm.Text = title;
            windowForm.Width = 800;
            windowForm.Height = 600;
        }

        /// <summary>
        /// Builds the settings, lets the application refuse the hardware device (the reference
        /// device is tried then) and change the settings, creates the device on the window and
        /// raises DeviceCreated and DeviceReset.
        /// </summary>
        public void CreateDevice(int adapter, bool windowed, int width, int height, IDeviceCreation deviceCreation)
        {
            if (forceWindowed) windowed = true;
            if (forceFullscreen) windowed = false;
            if (overrideWidth > 0) width = overrideWidth;
            if (overrideHeight > 0) height = overrideHeight;

            DisplayMode mode = Manager.Adapters[adapter].CurrentDisplayMode;
            if (width <= 0 || height <= 0)
            {
                width = windowed ? windowForm.ClientSize.Width : mode.Width;
                height = windowed ? windowForm.ClientSize.Height : mode.Height;
            }

            DeviceSettings settings = new DeviceSettings();
            settings.AdapterOrdinal = adapter;
            settings.DeviceType = DeviceType.Hardware;
            settings.AdapterFormat = mode.Format;
            settings.BehaviorFlags = CreateFlags.HardwareVertexProcessing;
            settings.presentParams = new PresentParameters();
            settings.presentParams.Windowed = windowed;
            settings.presentParams.SwapEffect = SwapEffect.Discard;
            settings.presentParams.BackBufferWidth = width;
            settings.presentParams.BackBufferHeight = height;
            settings.presentParams.BackBufferFormat = mode.Format;
            settings.presentParams.EnableAutoDepthStencil = true;
            settings.presentParams.AutoDepthStencilFormat = DepthFormat.D16;

            Caps caps = Manager.GetDeviceCaps(adapter, settings.DeviceType);
            if (deviceCreation != null)
            {
                if (!deviceCreation.IsDeviceAcceptable(caps, settings.AdapterFormat, settings.presentParams.BackBufferFormat, windowed))
                {
                    settings.DeviceType = DeviceType.Reference;
                    caps = Manager.GetDeviceCaps(adapter, settings.DeviceType);
                    if (!deviceCreation.IsDeviceAcceptable(caps, settings.AdapterFormat, settings.presentParams.BackBufferFormat, windowed))
                        throw new NotSupportedException("No Direct3D device on adapter " + adapter + " is acceptable to the application.");
                }
                deviceCreation.ModifyDeviceSettings(settings, caps);
            }

            if (windowed)
            {
                windowedWidth = width;
                windowedHeight = height;
                windowForm.ClientSize = new Size(width, height);
            }
            else
                SetFullscreenWindow();

            device = new Device(settings.AdapterOrdinal, settings.DeviceType, windowForm, settings.BehaviorFlags, settings.presentParams);
            deviceSettings = settings;
            UpdateBackBufferDescription();
            DialogResourceManager.GetGlobalInstance().OnCreateDevice(device);

            if (deviceSettingsDialog == null)
                deviceSettingsDialog = new DeviceSettingsDialog(this);

            DeviceEventArgs args = new DeviceEventArgs(device, backBufferDesc);
            if (DeviceCreated != null)
                DeviceCreated(this, args);
            if (prefsDialog != null)
                prefsDialog.OnCreateDevice(device);
            RaiseDeviceReset();
        }

        /// <summary>
        /// Switches between the window and full screen: the window loses its border and fills
        /// the screen, and the device is reset with Windowed flipped.
        /// </summary>
        public void ToggleFullscreen()
        {
            if (device == null)
                return;
            if (deviceSettings.presentParams.Windowed)
            {
                DisplayMode mode = Manager.Adapters[deviceSettings.AdapterOrdinal].CurrentDisplayMode;
                ChangeDevice(false, mode.Width, mode.Height);
            }
            else
                ChangeDevice(true, windowedWidth, windowedHeight);
        }

        /// <summary>
        /// Resets the device with a new windowed flag and back-buffer size (the device-settings
        /// page and ToggleFullscreen), raising DeviceLost then DeviceReset.
        /// </summary>
        internal void ChangeDevice(bool windowed, int width, int height)
        {
            bool wasWindowed = deviceSettings.presentParams.Windowed;
            if (windowed)
            {
                if (!wasWindowed)
                {
                    windowForm.FormBorderStyle = FormBorderStyle.Sizable;
                    windowForm.Bounds = windowedBounds;
                    if (!showCursorWhenFullscreen)
                        Cursor.Show();
                }
                windowedWidth = width;
                windowedHeight = height;
                windowForm.ClientSize = new Size(width, height);
            }
            else if (wasWindowed)
            {
                windowedBounds = windowForm.Bounds;
                SetFullscreenWindow();
            }

            PresentParameters pp = deviceSettings.presentParams.Clone();
            pp.Windowed = windowed;
            pp.BackBufferWidth = width;
            pp.BackBufferHeight = height;

            RaiseDeviceLost();
            device.Reset(pp);
            deviceSettings.presentParams = pp;
            UpdateBackBufferDescription();
            RaiseDeviceReset();
        }

        private void SetFullscreenWindow()
        {
            // The window covers the screen itself: maximizing is left to a window manager, which
            // may be missing.
            windowForm.FormBorderStyle = FormBorderStyle.None;
            windowForm.Bounds = Screen.FromControl(windowForm).Bounds;
            if (!showCursorWhenFullscreen)
                Cursor.Hide();
        }

        private void UpdateBackBufferDescription()
        {
            backBufferDesc = device.GetBackBuffer(0, 0, BackBufferType.Mono).Description;
        }

        private void RaiseDeviceReset()
        {
            DialogResourceManager.GetGlobalInstance().OnResetDevice();
            if (DeviceReset != null)
                DeviceReset(this, new DeviceEventArgs(device, backBufferDesc));
            if (prefsDialog != null)
                prefsDialog.OnResetDevice();
            if (deviceSettingsDialog != null)
                deviceSettingsDialog.OnResetDevice();
        }

        private void RaiseDeviceLost()
        {
            if (DeviceLost != null)
                DeviceLost(this, EventArgs.Empty);
            if (prefsDialog != null)
                prefsDialog.OnLostDevice();
            DialogResourceManager.GetGlobalInstance().OnLostDevice();
        }

        public void Pause(bool pauseTime, bool pauseRendering)
        {
            pauseTimeCount = Math.Max(0, pauseTimeCount + (pauseTime ? 1 : -1));
            pauseRenderingCount = Math.Max(0, pauseRenderingCount + (pauseRendering ? 1 : -1));
            // The clock does not jump over the pause.
            lastTime = -1;
            // Pauses bracket the modal file dialogs: when they end, the window takes the keyboard
            // back on the next frame (without a window manager nothing else gives it back).
            if (pauseRenderingCount == 0)
                refocus = true;
        }

        /// <summary>
        /// One frame: the application's OnFrameMove and OnFrameRender on the Default page, the
        /// page's dialog in place of the scene on the other two; then Present.
        /// </summary>
        public void Render3DEnvironment()
        {
            if (device == null || isDisposed || pauseRenderingCount > 0)
                return;

            double time = FrameworkTimer.GetTime();
            float elapsed = lastTime < 0 || pauseTimeCount > 0 ? 0f : (float)(time - lastTime);
            lastTime = time;
            appTime += elapsed;
            if (refocus && windowForm.Visible)
            {
                refocus = false;
                windowForm.Focus();
            }
            UpdateFrameStats(time);

            switch (renderPage)
            {
                case RenderingPages.Default:
                    if (callback != null)
                    {
                        callback.OnFrameMove(device, appTime, elapsed);
                        callback.OnFrameRender(device, appTime, elapsed);
                    }
                    break;
                case RenderingPages.Preferences:
                    device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, 0x2D32AA, 1.0f, 0);
                    device.BeginScene();
                    try { if (prefsDialog != null) prefsDialog.OnRender(elapsed); }
                    finally { device.EndScene(); }
                    break;
                case RenderingPages.DeviceSettings:
                    device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, 0x2D32AA, 1.0f, 0);
                    device.BeginScene();
                    try { deviceSettingsDialog.OnRender(elapsed); }
                    finally { device.EndScene(); }
                    break;
            }
            device.Present();
        }

        private void UpdateFrameStats(double time)
        {
            framesSinceStats++;
            if (time - lastStatsTime >= 1.0)
            {
                fps = (float)(framesSinceStats / (time - lastStatsTime));
                lastStatsTime = time;
                framesSinceStats = 0;
            }
            frameStats = string.Format("{0:F2} fps ({1}x{2}), {3}", fps, backBufferDesc.Width, backBufferDesc.Height, backBufferDesc.Format);
        }

        /// <summary>
        /// Every window message: the page that shows gets it (Form1.OnMsgProc on Default), then
        /// the default hotkeys. Answers true when the message was consumed.
        /// </summary>
        public bool OnMsgProc(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // Nothing takes messages before the device exists (the window's own creation).
            if (device == null || isDisposed)
                return false;

            bool noFurtherProcessing = false;
            switch (renderPage)
            {
                case RenderingPages.Default:
                    if (wndProcCallback != null)
                        wndProcCallback(hWnd, msg, wParam, lParam, ref noFurtherProcessing);
                    break;
                case RenderingPages.Preferences:
                    if (prefsDialog != null)
                        prefsDialog.HandleMessages(hWnd, msg, wParam, lParam);
                    break;
                case RenderingPages.DeviceSettings:
                    noFurtherProcessing = deviceSettingsDialog.HandleMessages(hWnd, msg, wParam, lParam);
                    break;
            }
            if (noFurtherProcessing || !handleDefaultHotkeys)
                return noFurtherProcessing;

            int key = wParam.ToInt32();
            if (msg == NativeMethods.WindowMessage.KeyDown)
            {
                switch (key)
                {
                    case VK_ESCAPE:
                        windowForm.Close();
                        return true;
                    case VK_F2:
                        RenderPage = RenderingPages.DeviceSettings;
                        return true;
                    case VK_F3:
                        RenderPage = RenderingPages.Preferences;
                        return true;
                }
            }
            else if (msg == NativeMethods.WindowMessage.SystemKeyDown && key == VK_RETURN)
            {
                ToggleFullscreen();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the window and runs frames from a WinForms timer until it closes: Mono has no
        /// PeekMessage to spin on.
        /// </summary>
        public void MainLoop()
        {
            using (Timer timer = new Timer())
            {
                timer.Interval = 15;
                timer.Tick += delegate
                {
                    try
                    {
                        Render3DEnvironment();
                    }
                    catch (Exception e)
                    {
                        timer.Stop();
                        exitCode = 1;
                        DisplayErrorMessage(e);
                        windowForm.Close();
                    }
                };
                timer.Start();
                Application.Run(windowForm);
                timer.Stop();
            }
        }

        public void DisplayErrorMessage(Exception e)
        {
            Console.Error.WriteLine(e);
            if (showMsgBoxOnError)
            {
                string title = windowForm != null ? windowForm.Text : "Error";
                MessageBox.Show(e.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void Dispose()
        {
            if (isDisposed)
                return;
            if (device != null)
            {
                RaiseDeviceLost();
                if (Disposing != null)
                    Disposing(this, EventArgs.Empty);
                if (prefsDialog != null)
                    prefsDialog.OnDestroyDevice(this, EventArgs.Empty);
                DialogResourceManager.GetGlobalInstance().OnDestroyDevice();
                device.Dispose();
            }
            isDisposed = true;
            if (windowForm != null)
                windowForm.Dispose();
        }
    }
}
