// Stand-in for Godot's GD class (GodotSharp): printing goes to standard output.
using System;

namespace Godot
{
    /// <summary>
    /// Godot's global helpers, as far as the project calls them.
    /// </summary>
    public static class GD
    {
        /// <summary>
        /// Prints a line to standard output, as Godot does.
        /// </summary>
        public static void Print(string what)
        {
            Console.WriteLine(what);
        }
    }
}
