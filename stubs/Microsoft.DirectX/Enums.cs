// Stand-in for Managed DirectX 1.1 (Direct3D is not available here; this library draws no 3D).
// The enumerations keep the Managed DirectX names and the Direct3D 9 / D3DX values.
using System;

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum VertexFormats
    {
        None = 0, Position = 0x002, Transformed = 0x004, PositionBlend1 = 0x006, PositionBlend2 = 0x008,
        PositionBlend3 = 0x00A, PositionBlend4 = 0x00C, PositionBlend5 = 0x00E, PositionW = 0x4002,
        PositionMask = 0x400E, Normal = 0x010, PointSize = 0x020, Diffuse = 0x040, Specular = 0x080,
        Texture0 = 0x000, Texture1 = 0x100, Texture2 = 0x200, Texture3 = 0x300, Texture4 = 0x400,
        Texture5 = 0x500, Texture6 = 0x600, Texture7 = 0x700, Texture8 = 0x800, TextureCountMask = 0xF00,
        TextureCountShift = 8, LastBetaUByte4 = 0x1000, LastBetaD3DColor = 0x8000
    }

    [Flags]
    public enum MeshFlags
    {
        Use32Bit = 0x001, DoNotClip = 0x002, Points = 0x004, RtPatches = 0x008, NPatches = 0x4000,
        VbSystemMem = 0x010, VbManaged = 0x020, VbWriteOnly = 0x040, VbDynamic = 0x080,
        VbSoftwareProcessing = 0x8000, IbSystemMem = 0x100, IbManaged = 0x200, IbWriteOnly = 0x400,
        IbDynamic = 0x800, IbSoftwareProcessing = 0x10000, VbShare = 0x1000, UseHardwareOnly = 0x2000,
        SystemMemory = 0x110, Managed = 0x220, WriteOnly = 0x440, Dynamic = 0x880, SoftwareProcessing = 0x18000,
        OptimizeCompact = 0x01000000, OptimizeAttributeSort = 0x02000000, OptimizeVertexCache = 0x04000000,
        OptimizeStripeReorder = 0x08000000, OptimizeIgnoreVerts = 0x10000000, OptimizeDoNotSplit = 0x20000000,
        OptimizeDeviceIndependent = 0x00400000
    }

    public enum TextureOperation
    {
        Disable = 1, SelectArg1 = 2, SelectArg2 = 3, Modulate = 4, Modulate2X = 5, Modulate4X = 6, Add = 7,
        AddSigned = 8, AddSigned2X = 9, Subtract = 10, AddSmooth = 11, BlendDiffuseAlpha = 12,
        BlendTextureAlpha = 13, BlendFactorAlpha = 14, BlendTextureAlphaPM = 15, BlendCurrentAlpha = 16,
        PreModulate = 17, ModulateAlphaAddColor = 18, ModulateColorAddAlpha = 19, ModulateInvAlphaAddColor = 20,
        ModulateInvColorAddAlpha = 21, BumpEnvironmentMap = 22, BumpEnvironmentMapLuminance = 23,
        DotProduct3 = 24, MultiplyAdd = 25, Lerp = 26
    }

    public enum TextureArgument
    {
        Diffuse = 0, Current = 1, TextureColor = 2, TFactor = 3, Specular = 4, Temp = 5, Constant = 6,
        SelectMask = 15, Complement = 16, AlphaReplicate = 32
    }

    public enum TextureAddress { Wrap = 1, Mirror = 2, Clamp = 3, Border = 4, MirrorOnce = 5 }
    public enum TextureTransform { Disable = 0, Count1 = 1, Count2 = 2, Count3 = 3, Count4 = 4, Projected = 256 }
    public enum FillMode { Point = 1, WireFrame = 2, Solid = 3 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }

    public enum Blend
    {
        Zero = 1, One = 2, SourceColor = 3, InvSourceColor = 4, SourceAlpha = 5, InvSourceAlpha = 6,
        DestinationAlpha = 7, InvDestinationAlpha = 8, DestinationColor = 9, InvDestinationColor = 10,
        SourceAlphaSat = 11, BothSourceAlpha = 12, BothInvSourceAlpha = 13, BlendFactor = 14, InvBlendFactor = 15
    }

    public enum Compare { Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum TextureFilter { None = 0, Point = 1, Linear = 2, Anisotropic = 3, PyramidalQuad = 6, GaussianQuad = 7 }

    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }

    public enum PrimitiveType { PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4, TriangleStrip = 5, TriangleFan = 6 }

    [Flags]
    public enum SpriteFlags
    {
        None = 0, DoNotSaveState = 1, DoNotModifyRenderState = 2, ObjectSpace = 4, Billboard = 8,
        AlphaBlend = 16, SortTexture = 32, SortDepthFrontToBack = 64, SortDepthBackToFront = 128
    }

    [Flags]
    public enum DrawTextFormat
    {
        None = 0, Top = 0, Left = 0, Center = 1, Right = 2, VerticalCenter = 4, Bottom = 8, WordBreak = 16,
        SingleLine = 32, ExpandTabs = 64, NoClip = 256, CalculateRect = 1024, RtlReading = 131072
    }

    public enum FontWeight
    {
        DoNotCare = 0, Thin = 100, ExtraLight = 200, UltraLight = 200, Light = 300, Normal = 400, Regular = 400,
        Medium = 500, SemiBold = 600, DemiBold = 600, Bold = 700, ExtraBold = 800, UltraBold = 800, Heavy = 900, Black = 900
    }

    public enum CharacterSet
    {
        Ansi = 0, Default = 1, Symbol = 2, ShiftJIS = 128, Hangul = 129, GB2312 = 134, ChineseBig5 = 136,
        Oem = 255, Johab = 130, Hebrew = 177, Arabic = 178, Greek = 161, Turkish = 162, Vietnamese = 163,
        Thai = 222, EastEurope = 238, Russian = 204, Mac = 77, Baltic = 186
    }

    public enum Precision
    {
        Default = 0, String = 1, Character = 2, Stroke = 3, TrueType = 4, Device = 5, Raster = 6,
        TrueTypeOnly = 7, Outline = 8, ScreenOutline = 9, PostScriptOnly = 10
    }

    public enum FontQuality { Default = 0, Draft = 1, Proof = 2, NonAntiAliased = 3, AntiAliased = 4, ClearType = 5, ClearTypeNatural = 6 }

    [Flags]
    public enum PitchAndFamily
    {
        DefaultPitch = 0, FixedPitch = 1, VariablePitch = 2, MonoFont = 8, FamilyDoNotCare = 0,
        FamilyRoman = 16, FamilySwiss = 32, FamilyModern = 48, FamilyScript = 64, FamilyDecorative = 80
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0, FpuPreserve = 2, MultiThreaded = 4, PureDevice = 16, SoftwareVertexProcessing = 32,
        HardwareVertexProcessing = 64, MixedVertexProcessing = 128, DisableDriverManagement = 256,
        AdapterGroupDevice = 512
    }

    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3, NullReference = 4 }

    public enum Format
    {
        Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, X1R5G5B5 = 24, A1R5G5B5 = 25,
        A4R4G4B4 = 26, R3G3B2 = 27, A8 = 28, A8R3G3B2 = 29, X4R4G4B4 = 30, A2B10G10R10 = 31, A8B8G8R8 = 32,
        X8B8G8R8 = 33, G16R16 = 34, A2R10G10B10 = 35, A16B16G16R16 = 36, A8P8 = 40, P8 = 41, L8 = 50,
        A8L8 = 51, A4L4 = 52, V8U8 = 60, L6V5U5 = 61, X8L8V8U8 = 62, Q8W8V8U8 = 63, V16U16 = 64,
        A2W10V10U10 = 67, D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79,
        D16 = 80, L16 = 81, Q16W16V16U16 = 110, R16F = 111, G16R16F = 112, A16B16G16R16F = 113, R32F = 114,
        G32R32F = 115, A32B32G32R32F = 116,
        Dxt1 = 0x31545844, Dxt2 = 0x32545844, Dxt3 = 0x33545844, Dxt4 = 0x34545844, Dxt5 = 0x35545844
    }

    public enum DepthFormat
    {
        Unknown = 0, D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79, D16 = 80,
        D32SingleLockable = 82, D24SingleS8 = 83
    }

    public enum ResourceType { Surface = 1, Volume = 2, Textures = 3, VolumeTexture = 4, CubeTexture = 5, VertexBuffer = 6, IndexBuffer = 7 }

    [Flags]
    public enum Usage
    {
        None = 0, RenderTarget = 1, DepthStencil = 2, WriteOnly = 8, SoftwareProcessing = 16, DoNotClip = 32,
        Points = 64, RTPatches = 128, NPatches = 256, Dynamic = 512, AutoGenerateMipMap = 1024,
        DisplacementMap = 16384, QueryLegacyBumpMap = 32768, QuerySrgbRead = 65536, QueryFilter = 131072,
        QuerySrgbWrite = 262144, QueryPostPixelShaderBlending = 524288, QueryVertexTexture = 1048576
    }

    public enum Pool { Default = 0, Managed = 1, SystemMemory = 2, Scratch = 3 }

    [Flags]
    public enum LockFlags
    {
        None = 0, ReadOnly = 16, NoSystemLock = 2048, NoOverwrite = 4096, Discard = 8192, DoNotWait = 16384,
        NoDirtyUpdate = 32768
    }

    public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

    [Flags]
    public enum PresentInterval { Default = 0, One = 1, Two = 2, Three = 4, Four = 8, Immediate = unchecked((int)0x80000000) }

    public enum MultiSampleType
    {
        None = 0, NonMaskable = 1, TwoSamples = 2, ThreeSamples = 3, FourSamples = 4, FiveSamples = 5,
        SixSamples = 6, SevenSamples = 7, EightSamples = 8, NineSamples = 9, TenSamples = 10, ElevenSamples = 11,
        TwelveSamples = 12, ThirteenSamples = 13, FourteenSamples = 14, FifteenSamples = 15, SixteenSamples = 16
    }

    public enum StateBlockType { All = 1, PixelState = 2, VertexState = 3 }
    public enum BackBufferType { Mono = 0, Left = 1, Right = 2 }
}
