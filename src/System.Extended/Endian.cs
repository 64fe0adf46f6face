namespace System.Extended
{
    /// <summary>
    /// Byte order of the multi-byte values that BitReader and BitWriter read and write.
    /// </summary>
    public enum Endian
    {
        Little,
        Big
    }
}
