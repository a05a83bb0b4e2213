/*
 * Decodes an 8-bit RGB or RGBA, non-interlaced PNG into a Godot image, keeps it as the texture's
 * pixels and builds a Godot texture from them on demand. LoadImage calls DecodePng. DecodePng
 * walks the chunks with ReadBigEndian, joins the IDAT data, inflates it with zlib and undoes each
 * row's filter, using Paeth for filter 4. A failed decode leaves both the image and the cached
 * texture as they were.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A 2D texture: its pixels are held in a Godot image.
    /// </summary>
    public class Texture2D
    {
        /// <summary>
        /// Cache behind GodotTexture; null until first read and cleared again by LoadImage.
        /// </summary>
        private global::Godot.Texture2D _godotTexture;

        /// <summary>
        /// A blank RGBA texture of that size.
        /// </summary>
        public Texture2D(int width, int height)
        {
            // The false asks for no mipmaps.
            Image = global::Godot.Image.CreateEmpty(width, height, false, global::Godot.Image.Format.Rgba8);
        }

        /// <summary>
        /// The pixels.
        /// </summary>
        internal global::Godot.Image Image { get; private set; }

        /// <summary>
        /// The Godot texture of the pixels (made once).
        /// </summary>
        internal global::Godot.Texture2D GodotTexture => _godotTexture ??= global::Godot.ImageTexture.CreateFromImage(Image);

        /// <summary>
        /// Replaces the texture by a PNG image (8-bit RGB or RGBA, not interlaced); its size becomes the image's.
        /// False, and the texture unchanged, when the bytes are not such a PNG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            global::Godot.Image image;
            try
            {
                // Rejected inputs (bad signature, unsupported header, no IHDR, negative length)
                // come back as null; the catch covers bytes that run out mid-parse.
                image = DecodePng(data);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is IOException || e is InvalidDataException || e is OverflowException)
            {
                // a truncated or damaged PNG: a chunk or the compressed pixels end too soon or are not what they say
                image = null;
            }
            if (image == null)
            {
                return false;
            }
            Image = image;
            // Without clearing the cache, GodotTexture would keep returning a texture of the
            // previous pixels.
            _godotTexture = null;
            return true;
        }

        private static global::Godot.Image DecodePng(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(signature))
            {
                return null;
            }
            int width = 0;
            int height = 0;
            int bytesPerPixel = 0;
            using MemoryStream compressed = new MemoryStream();
            // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, which is
            // stepped over unchecked; the loop needs at least the 8 header bytes left.
            for (int offset = 8; offset + 8 <= data.Length;)
            {
                int length = ReadBigEndian(data, offset);
                // A length whose top byte is 0x80 or more reads as a negative int.
                if (length < 0)
                {
                    return null;
                }
                string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                int start = offset + 8;
                if (type == "IHDR")
                {
                    width = ReadBigEndian(data, start);
                    height = ReadBigEndian(data, start + 4);
                    byte bitDepth = data[start + 8];
                    byte colorType = data[start + 9];
                    byte interlace = data[start + 12];
                    if (bitDepth != 8 || (colorType != 2 && colorType != 6) || interlace != 0)
                    {
                        return null;
                    }
                    // Colour type 6 is RGBA, 4 bytes a pixel; type 2 is RGB, 3 bytes.
                    bytesPerPixel = colorType == 6 ? 4 : 3;
                }
                else if (type == "IDAT")
                {
                    // The IDAT chunks, in order, form one zlib stream.
                    compressed.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                offset = start + length + 4;
            }
            // Still 0 means no valid IHDR was seen.
            if (bytesPerPixel == 0)
            {
                return null;
            }

            int stride = width * bytesPerPixel;
            // Each row is preceded by one filter-type byte; a 2x2 RGBA image needs (8 + 1) * 2 =
            // 18 bytes.
            byte[] filtered = new byte[(stride + 1) * height];
            compressed.Position = 0;
            using (ZLibStream zlib = new ZLibStream(compressed, CompressionMode.Decompress))
            {
                // Too little data throws EndOfStreamException, an IOException, which LoadImage
                // catches.
                zlib.ReadExactly(filtered);
            }
            byte[] pixels = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                byte filter = filtered[row * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    // Neighbours come from already reconstructed bytes, not filtered ones; outside
                    // the image they count as 0, and filter 0 or an unknown filter adds nothing.
                    int left = i >= bytesPerPixel ? pixels[row * stride + i - bytesPerPixel] : 0;
                    int up = row > 0 ? pixels[(row - 1) * stride + i] : 0;
                    int upLeft = row > 0 && i >= bytesPerPixel ? pixels[(row - 1) * stride + i - bytesPerPixel] : 0;
                    int predictor = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0
                    };
                    // The byte cast wraps mod 256: 200 + 100 gives 44.
                    pixels[row * stride + i] = (byte)(filtered[row * (stride + 1) + 1 + i] + predictor);
                }
            }
            global::Godot.Image.Format format = bytesPerPixel == 4 ? global::Godot.Image.Format.Rgba8 : global::Godot.Image.Format.Rgb8;
            return global::Godot.Image.CreateFromData(width, height, false, format, pixels);
        }

        private static int Paeth(int left, int up, int upLeft)
        {
            // With left 10, up 20 and upLeft 15: p is 15, pa 5, pb 5, pc 0, so upLeft wins; ties
            // go to left, then up.
            int p = left + up - upLeft;
            int pa = Math.Abs(p - left);
            int pb = Math.Abs(p - up);
            int pc = Math.Abs(p - upLeft);
            return pa <= pb && pa <= pc ? left : (pb <= pc ? up : upLeft);
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            // Bytes 00 00 01 00 give 256.
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
