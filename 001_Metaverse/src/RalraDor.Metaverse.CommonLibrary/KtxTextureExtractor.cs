/*
 * Parses a KTX byte array into its dimensions, a TextureFormat and one contiguous buffer holding
 * all mipmap images. The fixed 64-byte header is read as sixteen 32-bit fields. The base and
 * internal GL formats are checked and mapped to a TextureFormat, and key/value data must be
 * absent. Two passes over the mip levels follow: the first checks bounds and sums the image sizes,
 * and the second copies each image that follows its 4-byte size field.
 */
using RalraDor.Metaverse.FakeUnity;
using System;

namespace RalraDor.Metaverse.CommonLibrary
{
    /// <summary>
    /// Read KTX files bytes and extract the images bytes inside a byte array what can be used to load a texture2d
    /// </summary>
    public class KtxTextureExtractor
    {
        /// <summary>
        /// https://registry.khronos.org/KTX/specs/1.0/ktxspec.v1.html
        /// </summary>
        public static KtxFileContent ExtractFromBytes(byte[] fileBytes, bool verbose = false)
        {
            // Each field is four bytes at offset 4×n. An array shorter than 64 bytes makes
            // BitConverter throw before any check here.
            uint identifierByteA = BitConverter.ToUInt32(fileBytes, 0);
            uint identifierByteB = BitConverter.ToUInt32(fileBytes, 4);
            uint identifierByteC = BitConverter.ToUInt32(fileBytes, 8);
            // Read only for the verbose log. All values are taken in the byte order BitConverter
            // uses on this machine.
            uint endianessByteIdentifier = BitConverter.ToUInt32(fileBytes, 12);
            uint glType = BitConverter.ToUInt32(fileBytes, 16);
            uint glTypeSize = BitConverter.ToUInt32(fileBytes, 20);
            uint glFormat = BitConverter.ToUInt32(fileBytes, 24);
            uint glInternalFormat = BitConverter.ToUInt32(fileBytes, 28);
            uint glBaseInternalFormat = BitConverter.ToUInt32(fileBytes, 32);
            uint pixelWidth = BitConverter.ToUInt32(fileBytes, 36);
            uint pixelHeight = BitConverter.ToUInt32(fileBytes, 40);
            uint pixelDepth = BitConverter.ToUInt32(fileBytes, 44);
            uint numberOfArrayElements = BitConverter.ToUInt32(fileBytes, 48);
            uint numberOfFaces = BitConverter.ToUInt32(fileBytes, 52);
            uint numberOfMipmapLevels = BitConverter.ToUInt32(fileBytes, 56);
            uint bytesOfKeyValueData = BitConverter.ToUInt32(fileBytes, 60);

            if (verbose)
            {
                Console.WriteLine("  KTX size: {0}", fileBytes.Length);
                Console.WriteLine("  Identifier bytes as int: {0} {1} {2}", identifierByteA, identifierByteB, identifierByteC);
                Console.WriteLine("  Endianess byte identifier as int: {0}", endianessByteIdentifier);
                Console.WriteLine("  {0} x {1} x {2}", pixelWidth, pixelHeight, pixelDepth);
                Console.WriteLine("  type: {0}   typeSize: {1}   format: {2}   internalFormat: {3}   baseInternalFormat {4}",
                    glType, glTypeSize, glFormat, glInternalFormat, glBaseInternalFormat);
                Console.WriteLine("  elems: {0}  faces: {1} mipmaps : {2}  keyVal : {3}", numberOfArrayElements, numberOfFaces, numberOfMipmapLevels, bytesOfKeyValueData);
            }

            // Comprobación del formato
            if (glBaseInternalFormat != 0x1907 && // RGB
                glBaseInternalFormat != 0x1908 && // RGBA
                glBaseInternalFormat != 0x93B0 && // COMPRESSED_RGBA_ASTC_4x4_KHR
                glBaseInternalFormat != 0x93B4 && // COMPRESSED_RGBA_ASTC_6x6_KHR
                glBaseInternalFormat != 0x93B7) // COMPRESSED_RGBA_ASTC_8x8_KHR
                throw new Exception("KTX textures format supported by Cyrilor are ETC2_RGB8, ETC2_RGA8, ASTC_4x4, ASTC_6x6 and ASTC_8x8");

            // Starts as ETC2_RGB and becomes ETC2_RGBA8 for an RGBA base format. Any ASTC code in
            // either the internal or the base format wins, checked in the order 4x4, 6x6, 8x8; for
            // example, an internal ASTC 6x6 with an RGBA base gives ASTC_6x6.
            TextureFormat textureFormat = TextureFormat.ETC2_RGB;
            if (glBaseInternalFormat == 0x1908)
                textureFormat = TextureFormat.ETC2_RGBA8;
            // a compressed texture's internal format tells its ASTC block size, its base format is RGBA
            if (glInternalFormat == 0x93B0 || glBaseInternalFormat == 0x93B0)
                textureFormat = TextureFormat.ASTC_4x4;
            else if (glInternalFormat == 0x93B4 || glBaseInternalFormat == 0x93B4)
                textureFormat = TextureFormat.ASTC_6x6;
            else if (glInternalFormat == 0x93B7 || glBaseInternalFormat == 0x93B7)
                textureFormat = TextureFormat.ASTC_8x8;

            // Todos nuestros KTX generados por console no deberian contener datos de header custom
            if (bytesOfKeyValueData != 0)
                throw new Exception("KTX files with custom headers are not supported");

            // Extract the images to a dedicated array
            int startOfKeyAndValueData = 4 * 16;
            // Image data begins right after the 64-byte header, because key/value data has to be
            // empty.
            int imageOffset = startOfKeyAndValueData;
            int totalBufferSize = 0;
            // A header mip count of 0 is still treated as one stored level.
            for (int mipmapIndex = 0; mipmapIndex < Math.Max(numberOfMipmapLevels, 1u); mipmapIndex++)
            {
                // Guards first the 4-byte size field and then the image bytes against the end of
                // the array, so the copy pass below can read without further checks. For example,
                // a 100-byte file with a size field at 64 allows at most 32 image bytes.
                if (imageOffset > fileBytes.Length - 4)
                    throw new Exception("KTX file is truncated");
                uint imageSize = BitConverter.ToUInt32(fileBytes, imageOffset);
                if (imageSize > (uint)(fileBytes.Length - imageOffset - 4))
                    throw new Exception("KTX file is truncated");
                totalBufferSize += (int)imageSize;

                if (verbose)
                {
                    Console.WriteLine("    Mipmap level {0} image size is {1}", mipmapIndex, imageSize);
                    Console.WriteLine("    Start of image byte position: {0}", imageOffset);
                }                

                // Worked layout: sizes 16 and 4 put the first size field at 64 with its data at
                // 68–83, then the second size at 84 with its data at 88–91, so totalBufferSize is
                // 20.
                imageOffset += 4;
                imageOffset += (int)imageSize;

                if (verbose)
                    Console.WriteLine("    End of image byte position: {0}", imageOffset);
            }

            // The second pass repeats the same walk from the end of the header, packing the images
            // back to back without their size fields.
            imageOffset = startOfKeyAndValueData;
            byte[] imageContent = new byte[totalBufferSize];
            int imagePosition = 0;
            for (int mipmapIndex = 0; mipmapIndex < Math.Max(numberOfMipmapLevels, 1u); mipmapIndex++)
            {
                uint imageSize = BitConverter.ToUInt32(fileBytes, imageOffset);
                int imageDataStartPosition = imageOffset + 4;
                Buffer.BlockCopy(fileBytes, imageDataStartPosition, imageContent, imagePosition, (int)imageSize);
                imagePosition += (int)imageSize;
                imageOffset = imageDataStartPosition + (int)imageSize;
            }

            // MipMapCount is the raw header value, so a header of 0 reports 0 even though one
            // image was copied.
            return new KtxFileContent((int)pixelWidth, (int)pixelHeight, textureFormat, (int)numberOfMipmapLevels,
                imageContent);
        }

        /// <summary>
        /// Result holder whose values are set once in the constructor. ImagesBytes holds every
        /// copied level in file order, with no size prefixes.
        /// </summary>
        public class KtxFileContent
        {
            public byte[] ImagesBytes { get; private set; }
            public TextureFormat TextureFormat { get; private set; }
            public int Width { get; private set; }
            public int Height { get; private set; }
            public int MipMapCount { get; private set; }

            public KtxFileContent(int width, int height, TextureFormat textureFormat, int mipMapCount, byte[] imagesBytes)
            {
                ImagesBytes = imagesBytes;
                TextureFormat = textureFormat;
                Width = width;
                Height = height;
                MipMapCount = mipMapCount;
            }
        }
    }
}
