// Stand-in for Managed DirectX 1.1 (Direct3D is not available here; this library draws no 3D).
// Manager offers one adapter whose capability queries all answer yes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public static class Manager
    {
        static readonly AdapterListCollection adapters = new AdapterListCollection();
        public static AdapterListCollection Adapters { get { return adapters; } }

        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) { return new Caps(adapter, deviceType); }

        public static bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage, ResourceType resourceType, Format checkFormat) { return true; }
        public static bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage, ResourceType resourceType, DepthFormat checkFormat) { return true; }
        public static bool CheckDeviceType(int adapter, DeviceType checkType, Format displayFormat, Format backBufferFormat, bool windowed) { return true; }
    }

    public class AdapterListCollection : IEnumerable
    {
        readonly AdapterInformation[] list = { new AdapterInformation(0) };
        public int Count { get { return list.Length; } }
        public AdapterInformation this[int index] { get { return list[index]; } }
        public AdapterInformation Default { get { return list[0]; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class AdapterInformation
    {
        internal AdapterInformation(int adapter) { Adapter = adapter; }
        public int Adapter { get; private set; }
        public AdapterDetails Information { get { return new AdapterDetails(); } }
        public DisplayModeCollection SupportedDisplayModes { get { return new DisplayModeCollection(); } }
        /// <summary>The primary screen's size (1024x768 when there is none), X8R8G8B8, 60 Hz.</summary>
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                DisplayMode m = new DisplayMode { Width = 1024, Height = 768, Format = Format.X8R8G8B8, RefreshRate = 60 };
                try
                {
                    Screen s = Screen.PrimaryScreen;
                    if (s != null && s.Bounds.Width > 0) { m.Width = s.Bounds.Width; m.Height = s.Bounds.Height; }
                }
                catch (Exception) { }
                return m;
            }
        }
    }

    public class AdapterDetails
    {
        public string Description { get { return "Managed DirectX stand-in adapter (draws no 3D)"; } }
    }

    public class DisplayModeCollection : IEnumerable
    {
        static readonly int[,] sizes = { { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1280, 720 }, { 1280, 1024 }, { 1600, 900 }, { 1920, 1080 } };
        List<DisplayMode> Modes()
        {
            List<DisplayMode> l = new List<DisplayMode>();
            for (int i = 0; i < sizes.GetLength(0); i++)
                l.Add(new DisplayMode { Width = sizes[i, 0], Height = sizes[i, 1], Format = Format.X8R8G8B8, RefreshRate = 60 });
            return l;
        }
        public int Count { get { return sizes.GetLength(0); } }
        public IEnumerator GetEnumerator() { return Modes().GetEnumerator(); }
    }

    public struct DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public Format Format { get; set; }
    }

    public struct Caps
    {
        internal Caps(int adapter, DeviceType type) : this() { AdapterOrdinal = adapter; DeviceType = type; }
        public int AdapterOrdinal { get; private set; }
        public DeviceType DeviceType { get; private set; }
        public DeviceCaps DeviceCaps { get { return new DeviceCaps(); } }
        public Version VertexShaderVersion { get { return new Version(2, 0); } }
        public Version PixelShaderVersion { get { return new Version(2, 0); } }
        public BlendCaps SourceBlendCaps { get { return new BlendCaps(); } }
        public FilterCaps TextureFilterCaps { get { return new FilterCaps(); } }
        public int MaxTextureWidth { get { return 4096; } }
        public int MaxTextureHeight { get { return 4096; } }
    }

    public struct DeviceCaps
    {
        public bool SupportsHardwareTransformAndLight { get { return true; } }
        public bool SupportsPureDevice { get { return true; } }
    }

    public struct BlendCaps
    {
        public bool SupportsSourceAlpha { get { return true; } }
        public bool SupportsInverseSourceAlpha { get { return true; } }
    }

    public struct FilterCaps
    {
        public bool SupportsMinifyAnisotropic { get { return true; } }
        public bool SupportsMagnifyAnisotropic { get { return true; } }
        public bool SupportsMipMapLinear { get { return true; } }
    }
}
