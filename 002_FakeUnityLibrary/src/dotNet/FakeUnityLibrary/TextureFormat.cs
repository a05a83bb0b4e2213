namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Compressed texture formats of the KTX files.
    /// </summary>
    public enum TextureFormat
    {
        /// <summary>ETC2 RGB.</summary>
        ETC2_RGB = 45,
        /// <summary>ETC2 RGBA, 8 bits.</summary>
        ETC2_RGBA8 = 47,
        /// <summary>ASTC, 4x4 blocks.</summary>
        ASTC_4x4 = 48,
        /// <summary>ASTC, 6x6 blocks.</summary>
        ASTC_6x6 = 50,
        /// <summary>ASTC, 8x8 blocks.</summary>
        ASTC_8x8 = 51
    }
}
