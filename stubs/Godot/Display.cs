// Stand-in for Godot's viewports, windows, DisplayServer, OS and ProjectSettings (GodotSharp): a 96-dpi 1920x1080 screen.
using System;
using System.IO;

namespace Godot
{
    /// <summary>
    /// A surface nodes are rendered to. Emitting "size_changed" raises SizeChanged.
    /// </summary>
    public class Viewport : Node
    {
        /// <summary>
        /// Signals of Viewport.
        /// </summary>
        public class SignalName
        {
            /// <summary>Emitted when the viewport's size changes.</summary>
            public static readonly StringName SizeChanged = "size_changed";
        }

        /// <summary>
        /// Raised when the viewport's size changes.
        /// </summary>
        public event Action SizeChanged
        {
            add => Connect(SignalName.SizeChanged, Callable.From(value));
            remove => Disconnect(SignalName.SizeChanged, Callable.From(value));
        }

        /// <summary>
        /// The texture the viewport renders to (a blank image of its size here).
        /// </summary>
        public ViewportTexture GetTexture()
        {
            return new ViewportTexture(this);
        }

        /// <summary>
        /// Size in pixels of what the viewport renders.
        /// </summary>
        internal virtual Vector2I RenderSize => new Vector2I(0, 0);
    }

    /// <summary>
    /// A viewport rendering off-screen, shown by a SubViewportContainer.
    /// </summary>
    public class SubViewport : Viewport
    {
        /// <summary>
        /// Size in pixels (Godot's default is 512x512).
        /// </summary>
        public Vector2I Size { get; set; } = new Vector2I(512, 512);

        /// <inheritdoc/>
        internal override Vector2I RenderSize => Size;
    }

    /// <summary>
    /// A window; the scene tree's root is one. Its size is the one DisplayServer reports for the main window.
    /// </summary>
    public class Window : Viewport
    {
        private Vector2I _size = new Vector2I(1152, 648);

        /// <summary>
        /// How the content is scaled when the window is resized.
        /// </summary>
        public enum ContentScaleModeEnum : long
        {
            /// <summary>No scaling.</summary>
            Disabled = 0,
            /// <summary>The 2D and UI items are scaled.</summary>
            CanvasItems = 1,
            /// <summary>The whole viewport is scaled.</summary>
            Viewport = 2
        }

        /// <summary>
        /// Size in pixels (Godot's default window is 1152x648). Changing it emits "size_changed".
        /// </summary>
        public Vector2I Size
        {
            get => _size;
            set
            {
                if (value != _size)
                {
                    _size = value;
                    EmitSignal(Viewport.SignalName.SizeChanged);
                }
            }
        }

        /// <summary>
        /// How the content is scaled.
        /// </summary>
        public ContentScaleModeEnum ContentScaleMode { get; set; } = ContentScaleModeEnum.Disabled;

        /// <summary>
        /// The base size the content is scaled from.
        /// </summary>
        public Vector2I ContentScaleSize { get; set; }

        /// <inheritdoc/>
        internal override Vector2I RenderSize => _size;
    }

    /// <summary>
    /// The display: one 96-dpi 1920x1080 screen at scale 1; the main window is the scene tree's root window.
    /// </summary>
    public static class DisplayServer
    {
        private static readonly Window _windowWithoutTree = new Window();

        /// <summary>
        /// Dots per inch of the screen: 96.
        /// </summary>
        public static int ScreenGetDpi(int screen = -1)
        {
            return 96;
        }

        /// <summary>
        /// Scale factor of the screen: 1.
        /// </summary>
        public static float ScreenGetScale(int screen = -1)
        {
            return 1f;
        }

        /// <summary>
        /// Highest scale factor of the screens: 1.
        /// </summary>
        public static float ScreenGetMaxScale()
        {
            return 1f;
        }

        /// <summary>
        /// Size of the screen: 1920x1080.
        /// </summary>
        public static Vector2I ScreenGetSize(int screen = -1)
        {
            return new Vector2I(1920, 1080);
        }

        /// <summary>
        /// Size of the main window (the root window's Size).
        /// </summary>
        public static Vector2I WindowGetSize(int windowId = 0)
        {
            return MainWindow.Size;
        }

        /// <summary>
        /// Resizes the main window (the root window's Size).
        /// </summary>
        public static void WindowSetSize(Vector2I size, int windowId = 0)
        {
            MainWindow.Size = size;
        }

        private static Window MainWindow => SceneTree.Current?.Root ?? _windowWithoutTree;
    }

    /// <summary>
    /// The operating system as Godot reports it.
    /// </summary>
    public static class OS
    {
        /// <summary>
        /// Path of the running program's executable (its entry assembly when it runs through the dotnet host, e.g. a test host).
        /// </summary>
        public static string GetExecutablePath()
        {
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
            {
                return System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;
            }
            return Environment.ProcessPath;
        }

        /// <summary>
        /// True for the features of this build: "pc", "template", "release", the OS ("linux", "windows", "macos")
        /// and "64"; false for any other, "editor" included.
        /// </summary>
        public static bool HasFeature(string tagName)
        {
            switch (tagName)
            {
                case "pc":
                case "template":
                case "release":
                    return true;
                case "64":
                    return Environment.Is64BitProcess;
                case "linux":
                    return OperatingSystem.IsLinux();
                case "windows":
                    return OperatingSystem.IsWindows();
                case "macos":
                    return OperatingSystem.IsMacOS();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Name of the operating system: "Linux", "Windows" or "macOS".
        /// </summary>
        public static string GetName()
        {
            if (OperatingSystem.IsWindows())
            {
                return "Windows";
            }
            if (OperatingSystem.IsMacOS())
            {
                return "macOS";
            }
            return "Linux";
        }
    }

    /// <summary>
    /// The project's settings and paths.
    /// </summary>
    public static class ProjectSettings
    {
        /// <summary>
        /// Turns a res:// path into a file system path; res:// is the executable's folder. Other paths are unchanged.
        /// </summary>
        public static string GlobalizePath(string path)
        {
            const string resourcePrefix = "res://";
            if (path.StartsWith(resourcePrefix, StringComparison.Ordinal))
            {
                string projectFolder = Path.GetDirectoryName(Environment.ProcessPath);
                return Path.Join(projectFolder, path.Substring(resourcePrefix.Length));
            }
            return path;
        }
    }

    /// <summary>
    /// Godot's string helpers.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The folder part of a path: "/a/b/c.txt" gives "/a/b", "/c.txt" gives "/", "res://c.txt" gives "res://".
        /// </summary>
        public static string GetBaseDir(this string instance)
        {
            int start = 0;
            int scheme = instance.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                start = scheme + 3;
            }
            else if (instance.StartsWith("/", StringComparison.Ordinal))
            {
                start = 1;
            }
            string root = instance.Substring(0, start);
            string rest = instance.Substring(start);
            int separator = rest.LastIndexOf('/');
            return separator < 0 ? root : root + rest.Substring(0, separator);
        }
    }

    /// <summary>
    /// The res:// path of a script class, normally written by Godot's source generator.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute : Attribute
    {
        /// <summary>
        /// Marks the class as the script at that path.
        /// </summary>
        public ScriptPathAttribute(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The script's res:// path.
        /// </summary>
        public string Path { get; }
    }
}
