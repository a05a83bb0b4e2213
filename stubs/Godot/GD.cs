// Stand-in for Godot's GD class (GodotSharp): printing goes to standard output, errors to standard error.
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
            Console.Out.WriteLine(what);
        }

        /// <summary>
        /// Prints a line to standard error, as Godot does.
        /// </summary>
        public static void PrintErr(string what)
        {
            Console.Error.WriteLine(what);
        }

        /// <summary>
        /// Loads a resource (see ResourceLoader.Load).
        /// </summary>
        public static Resource Load(string path)
        {
            return ResourceLoader.Load(path);
        }

        /// <summary>
        /// Prints an engine error to standard error in Godot's form: "ERROR: message".
        /// </summary>
        internal static void PrintError(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }

        /// <summary>
        /// Runs a script callback; an exception it throws is printed with its stack, as Godot does, and swallowed.
        /// </summary>
        internal static void RunGuarded(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                PrintError(e.ToString());
            }
        }
    }
}
