// Stand-in for Godot's resources (GodotSharp): loading placeholder scenes, meshes, materials, textures and images written as PNG.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Godot
{
    /// <summary>
    /// Base of the data loaded from res:// paths.
    /// </summary>
    public class Resource : RefCounted
    {
        /// <summary>
        /// The path the resource was loaded from, or "".
        /// </summary>
        public string ResourcePath { get; internal set; } = string.Empty;
    }

    /// <summary>
    /// Loads resources. A .tscn path gives a PackedScene; the engine scenes are not here, so a scene instantiates as a
    /// blank Node3D placeholder unless the host registered the root of that scene with RegisterScene.
    /// </summary>
    public static class ResourceLoader
    {
        private static readonly ConcurrentDictionary<string, Func<Node>> _sceneRoots = new ConcurrentDictionary<string, Func<Node>>();
        private static readonly ConcurrentDictionary<string, PackedScene> _scenes = new ConcurrentDictionary<string, PackedScene>();

        /// <summary>
        /// How the loader uses its cache (only Reuse is used here).
        /// </summary>
        public enum CacheMode : long
        {
            /// <summary>Never cached.</summary>
            Ignore = 0,
            /// <summary>The cached resource is returned.</summary>
            Reuse = 1,
            /// <summary>The cached resource is reloaded.</summary>
            Replace = 2
        }

        /// <summary>
        /// Loads the resource at a path: a .tscn gives its PackedScene (the same one each time); any other path
        /// prints an error, as Godot does for a missing file, and gives null.
        /// </summary>
        public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
        {
            if (path != null && path.EndsWith(".tscn", StringComparison.OrdinalIgnoreCase))
            {
                return _scenes.GetOrAdd(path, p => new PackedScene { ResourcePath = p });
            }
            GD.PrintError(string.Format("Resource file not found: {0} (expected type: {1})", path, typeHint));
            return null;
        }

        /// <summary>
        /// Stand-in only: registers how to build the root node of a scene whose root carries a project script.
        /// Instantiating that scene then calls the factory and sets the root's SceneFilePath to the path.
        /// </summary>
        public static void RegisterScene(string path, Func<Node> createRoot)
        {
            _sceneRoots[path] = createRoot;
        }

        /// <summary>
        /// Stand-in only: creates a script's node (or other object) through its parameterless constructor, private
        /// ones included, as Godot does when it instantiates a script.
        /// </summary>
        public static T CreateScriptInstance<T>() where T : GodotObject
        {
            try
            {
                return (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// The factory registered for a scene path, or null.
        /// </summary>
        internal static Func<Node> GetSceneRootFactory(string path)
        {
            return _sceneRoots.TryGetValue(path, out Func<Node> factory) ? factory : null;
        }
    }

    /// <summary>
    /// A scene file that can be instantiated into nodes.
    /// </summary>
    public class PackedScene : Resource
    {
        /// <summary>
        /// Editor state kept when instantiating (only Disabled is used here).
        /// </summary>
        public enum GenEditState : long
        {
            /// <summary>No editor state.</summary>
            Disabled = 0,
            /// <summary>Local editor state.</summary>
            Instance = 1,
            /// <summary>Main scene editor state.</summary>
            Main = 2,
            /// <summary>Main inherited scene editor state.</summary>
            MainInherited = 3
        }

        /// <summary>
        /// A new root node of the scene: the registered root if the host gave one, else a blank Node3D named after
        /// the file; its SceneFilePath is the scene's res:// path.
        /// </summary>
        public Node Instantiate(GenEditState editState = GenEditState.Disabled)
        {
            Func<Node> factory = ResourceLoader.GetSceneRootFactory(ResourcePath);
            Node root = factory != null ? factory() : new Node3D();
            if (root.Name.IsEmpty)
            {
                root.Name = Path.GetFileNameWithoutExtension(ResourcePath);
            }
            root.SceneFilePath = ResourcePath;
            return root;
        }
    }

    /// <summary>
    /// Base of the meshes.
    /// </summary>
    public class Mesh : Resource
    {
        /// <summary>
        /// How the vertices of a surface are joined.
        /// </summary>
        public enum PrimitiveType : long
        {
            /// <summary>Points.</summary>
            Points = 0,
            /// <summary>Pairs of vertices are lines.</summary>
            Lines = 1,
            /// <summary>A strip of lines.</summary>
            LineStrip = 2,
            /// <summary>Triples of vertices are triangles.</summary>
            Triangles = 3,
            /// <summary>A strip of triangles.</summary>
            TriangleStrip = 4
        }

        /// <summary>
        /// Slots of a surface's arrays.
        /// </summary>
        public enum ArrayType : long
        {
            /// <summary>The vertex positions (Vector3[]).</summary>
            Vertex = 0,
            /// <summary>The vertex colors (Color[]).</summary>
            Color = 3,
            /// <summary>Number of slots.</summary>
            Max = 13
        }

        /// <summary>
        /// Number of surfaces.
        /// </summary>
        public virtual int GetSurfaceCount()
        {
            return 0;
        }

        /// <summary>
        /// The arrays of a surface, indexed by ArrayType (unused slots are nil).
        /// </summary>
        public virtual Collections.Array SurfaceGetArrays(int surfIdx)
        {
            return null;
        }
    }

    /// <summary>
    /// A mesh built by code, surface by surface; it keeps the vertices and colors given.
    /// </summary>
    public class ImmediateMesh : Mesh
    {
        private readonly List<Surface> _surfaces = new List<Surface>();
        private Surface _current;
        private Color _color = new Color(1f, 1f, 1f, 1f);

        private sealed class Surface
        {
            public PrimitiveType Primitive;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
        }

        /// <summary>
        /// Starts a surface.
        /// </summary>
        public void SurfaceBegin(PrimitiveType primitive, Material material = null)
        {
            _current = new Surface { Primitive = primitive };
        }

        /// <summary>
        /// Sets the color of the next vertices.
        /// </summary>
        public void SurfaceSetColor(Color color)
        {
            _color = color;
        }

        /// <summary>
        /// Adds a vertex with the current color.
        /// </summary>
        public void SurfaceAddVertex(Vector3 vertex)
        {
            _current.Vertices.Add(vertex);
            _current.Colors.Add(_color);
        }

        /// <summary>
        /// Ends the surface and keeps it.
        /// </summary>
        public void SurfaceEnd()
        {
            _surfaces.Add(_current);
            _current = null;
        }

        /// <inheritdoc/>
        public override int GetSurfaceCount()
        {
            return _surfaces.Count;
        }

        /// <inheritdoc/>
        public override Collections.Array SurfaceGetArrays(int surfIdx)
        {
            Collections.Array arrays = new Collections.Array();
            arrays.Resize((int)ArrayType.Max);
            arrays[(int)ArrayType.Vertex] = _surfaces[surfIdx].Vertices.ToArray();
            arrays[(int)ArrayType.Color] = _surfaces[surfIdx].Colors.ToArray();
            return arrays;
        }
    }

    /// <summary>
    /// Base of the materials.
    /// </summary>
    public class Material : Resource
    {
    }

    /// <summary>
    /// The settings of Godot's standard 3D material.
    /// </summary>
    public class BaseMaterial3D : Material
    {
        /// <summary>
        /// How the material is lit.
        /// </summary>
        public enum ShadingModeEnum : long
        {
            /// <summary>Not lit.</summary>
            Unshaded = 0,
            /// <summary>Lit per pixel.</summary>
            PerPixel = 1,
            /// <summary>Lit per vertex.</summary>
            PerVertex = 2
        }

        /// <summary>
        /// How the material is transparent.
        /// </summary>
        public enum TransparencyEnum : long
        {
            /// <summary>Opaque.</summary>
            Disabled = 0,
            /// <summary>Alpha blending.</summary>
            Alpha = 1,
            /// <summary>Alpha cut at a threshold.</summary>
            AlphaScissor = 2,
            /// <summary>Alpha hashing.</summary>
            AlphaHash = 3,
            /// <summary>Alpha with a depth pre-pass.</summary>
            AlphaDepthPrePass = 4
        }

        /// <summary>Drawn over everything, without depth test.</summary>
        public bool NoDepthTest { get; set; }

        /// <summary>How the material is lit.</summary>
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;

        /// <summary>The vertex colors are used as albedo.</summary>
        public bool VertexColorUseAsAlbedo { get; set; }

        /// <summary>How the material is transparent.</summary>
        public TransparencyEnum Transparency { get; set; } = TransparencyEnum.Disabled;

        /// <summary>The albedo (base color) texture.</summary>
        public Texture2D AlbedoTexture { get; set; }

        /// <summary>The albedo (base color).</summary>
        public Color AlbedoColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>The normal map is used.</summary>
        public bool NormalEnabled { get; set; }

        /// <summary>The normal map texture.</summary>
        public Texture2D NormalTexture { get; set; }
    }

    /// <summary>
    /// Godot's standard 3D material.
    /// </summary>
    public class StandardMaterial3D : BaseMaterial3D
    {
    }

    /// <summary>
    /// Base of the 2D textures.
    /// </summary>
    public class Texture2D : Resource
    {
        /// <summary>
        /// Width in pixels.
        /// </summary>
        public virtual int GetWidth()
        {
            return 0;
        }

        /// <summary>
        /// Height in pixels.
        /// </summary>
        public virtual int GetHeight()
        {
            return 0;
        }

        /// <summary>
        /// A copy of the texture's pixels.
        /// </summary>
        public virtual Image GetImage()
        {
            return null;
        }
    }

    /// <summary>
    /// A texture made from an image.
    /// </summary>
    public class ImageTexture : Texture2D
    {
        private Image _image;

        /// <summary>
        /// A texture holding a copy of the image.
        /// </summary>
        public static ImageTexture CreateFromImage(Image image)
        {
            return new ImageTexture { _image = image.Copy() };
        }

        /// <inheritdoc/>
        public override int GetWidth() => _image?.GetWidth() ?? 0;

        /// <inheritdoc/>
        public override int GetHeight() => _image?.GetHeight() ?? 0;

        /// <inheritdoc/>
        public override Image GetImage() => _image?.Copy();
    }

    /// <summary>
    /// The texture a viewport renders to. Nothing is rendered here: its image is blank, of the viewport's size.
    /// </summary>
    public class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;

        internal ViewportTexture(Viewport viewport)
        {
            _viewport = viewport;
        }

        /// <inheritdoc/>
        public override int GetWidth() => _viewport.RenderSize.X;

        /// <inheritdoc/>
        public override int GetHeight() => _viewport.RenderSize.Y;

        /// <inheritdoc/>
        public override Image GetImage()
        {
            return Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
        }
    }

    /// <summary>
    /// Pixels in memory (8-bit RGB or RGBA), which can be written as PNG.
    /// </summary>
    public class Image : Resource
    {
        private static readonly uint[] _crcTable = BuildCrcTable();

        private int _width;
        private int _height;
        private Format _format;
        private byte[] _data = Array.Empty<byte>();

        /// <summary>
        /// Pixel formats (the stand-in has the 8-bit RGB and RGBA ones).
        /// </summary>
        public enum Format : long
        {
            /// <summary>8-bit red, green, blue.</summary>
            Rgb8 = 4,
            /// <summary>8-bit red, green, blue, alpha.</summary>
            Rgba8 = 5
        }

        /// <summary>
        /// A blank image (all bytes zero).
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            return CreateFromData(width, height, useMipmaps, format, new byte[width * height * BytesPerPixel(format)]);
        }

        /// <summary>
        /// An image from its pixel bytes, rows top to bottom.
        /// </summary>
        public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
        {
            if (data.Length != width * height * BytesPerPixel(format))
            {
                GD.PrintError(string.Format("Expected Image data size of {0}x{1} ({2}) = {3} bytes, got {4} bytes instead.",
                    width, height, format, width * height * BytesPerPixel(format), data.Length));
                return null;
            }
            return new Image { _width = width, _height = height, _format = format, _data = (byte[])data.Clone() };
        }

        /// <summary>
        /// Width in pixels.
        /// </summary>
        public int GetWidth() => _width;

        /// <summary>
        /// Height in pixels.
        /// </summary>
        public int GetHeight() => _height;

        /// <summary>
        /// A copy of the pixel bytes.
        /// </summary>
        public byte[] GetData() => (byte[])_data.Clone();

        /// <summary>
        /// The image as a PNG file: signature, IHDR, one zlib-compressed IDAT of unfiltered rows, IEND.
        /// </summary>
        public byte[] SavePngToBuffer()
        {
            int bytesPerPixel = BytesPerPixel(_format);
            using MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

            byte[] header = new byte[13];
            WriteBigEndian(header, 0, (uint)_width);
            WriteBigEndian(header, 4, (uint)_height);
            header[8] = 8;
            header[9] = (byte)(_format == Format.Rgba8 ? 6 : 2);
            WriteChunk(png, "IHDR", header);

            using (MemoryStream compressed = new MemoryStream())
            {
                using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                {
                    int rowLength = _width * bytesPerPixel;
                    for (int y = 0; y < _height; y++)
                    {
                        zlib.WriteByte(0);
                        zlib.Write(_data, y * rowLength, rowLength);
                    }
                }
                WriteChunk(png, "IDAT", compressed.ToArray());
            }

            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>
        /// A copy of the image.
        /// </summary>
        internal Image Copy()
        {
            return new Image { _width = _width, _height = _height, _format = _format, _data = (byte[])_data.Clone() };
        }

        private static int BytesPerPixel(Format format)
        {
            return format == Format.Rgba8 ? 4 : 3;
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
            {
                typeAndData[i] = (byte)type[i];
            }
            Buffer.BlockCopy(data, 0, typeAndData, 4, data.Length);

            byte[] word = new byte[4];
            WriteBigEndian(word, 0, (uint)data.Length);
            stream.Write(word);
            stream.Write(typeAndData);
            WriteBigEndian(word, 0, Crc32(typeAndData));
            stream.Write(word);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
