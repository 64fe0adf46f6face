namespace H2UtilityToolkit.Misc
{
    /// <summary>
    /// The file that holds a raw block: the top two bits of a raw pointer (MiscUtilities.ParsePointer).
    /// </summary>
    public enum RawLocation
    {
        Internal,
        MainMenu,
        Shared,
        Single_Player_Shared
    }

    /// <summary>
    /// The raw-data layout of a tag class (MiscUtilities.GetRawType).
    /// </summary>
    public enum RawType
    {
        None,
        Sound,
        Model,
        BSP,
        Lightmap,
        Weather,
        Decorator,
        ParticleModel,
        CoconutsModel,
        Animation,
        Bitmap
    }

    public enum SortTagsBy
    {
        TagType
    }
}
