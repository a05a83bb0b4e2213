/*
 * Resolves relative resource paths against a base file path or URL, and turns absolute paths back
 * into relative ones. Both public methods split paths with SplitPathAnySeparator and drop the
 * base's last segment when it looks like a file name. They then work on lists of segments:
 * GetAbsoluteUrl joins the lists and collapses "." and "..", while
 * GetRelativeUrlFromAbsoluteWithReference strips the shared leading segments and climbs with "..".
 * No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PathBuilder
    {
        /// <summary>
        /// Returns relativePath unchanged when it already looks absolute. That means it has an
        /// "http" prefix (which also matches "https"), a leading "/", or a drive letter followed by
        /// ":". Any other path is resolved against the folder of absoluteReferencePath.
        /// </summary>
        public static string GetAbsoluteUrl(string relativePath, string absoluteReferencePath)
        {
            if (
                (
                    relativePath.StartsWith("http") ||
                    relativePath.StartsWith("/")
                )
                ||
                (
                    relativePath.Length > 1 &&
                    char.IsLetter(relativePath[0]) &&
                    relativePath[1] == ':'
                )
            )
            {
                return relativePath;
            }

            List<string> referencePathParts = SplitPathAnySeparator(absoluteReferencePath);

            // the last element is the file, let's remove it
            if (string.IsNullOrEmpty(referencePathParts.Last())||
                referencePathParts.Last().IndexOf('.') > - 1
            )
            {
                referencePathParts = referencePathParts.SkipLast(1).ToList();
            }

            // The relative part is split on its own separator, but the output separator is chosen
            // from the base alone. It is a backslash when the base's first segment is a drive such
            // as "C:", and "/" otherwise.
            List<string> pathPartsToAnalyse = SplitPathAnySeparator(relativePath);

            // Get the path separator we asumed in referencePath
            char pathSeparator = referencePathParts.First().Length > 1 &&
                char.IsLetter(referencePathParts.First()[0]) &&
                referencePathParts.First()[1] == ':' ?
                '\\' :
                '/';

            List<string> allPathsParts = new List<string>();
            foreach (string str in referencePathParts)  allPathsParts.Add(str);
            foreach (string str in pathPartsToAnalyse)  allPathsParts.Add(str);

            int numberOfJumpsAfter = 0;
            allPathsParts.Reverse();
            List<string> cleanedPaths = new List<string>();
            foreach (string path in allPathsParts)
            {
                if (path == ".")
                {
                    continue;
                }
                else if (path == "..")
                {
                    numberOfJumpsAfter++;
                }
                else
                {
                    if (numberOfJumpsAfter > 0)
                    {
                        numberOfJumpsAfter--;
                        continue;
                    }
                    else
                    {
                        cleanedPaths.Add(path);
                    }
                }
            }
            cleanedPaths.Reverse();

            // Separators go only between segments, so an empty first segment from a base with a
            // leading "/" puts that slash back.
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (string line in cleanedPaths)
            {
                if (!first)
                    sb.Append(pathSeparator);
                else
                    first = false;

                sb.Append(line);
            }

            return sb.ToString();
        }

        public static string GetRelativeUrlFromAbsoluteWithReference(string absolutePathToConvert, string absoluteReferencePath)
        {
            List<string> referencePathParts = SplitPathAnySeparator(absoluteReferencePath);
            List<string> absolutePathParts = SplitPathAnySeparator(absolutePathToConvert);

            // the last element is the file, let's remove it
            if (string.IsNullOrEmpty(referencePathParts.Last()) ||
                referencePathParts.Last().IndexOf('.') > -1
            )
            {
                referencePathParts = referencePathParts.SkipLast(1).ToList();
            }

            List<string> relativeParts = new List<string>();
            int nbrFirstCommon = 0;
            for (int i = 0; i < referencePathParts.Count; i++)
            {
                // Counting shared segments stops at the first mismatch, because relativeParts is
                // no longer empty once a ".." has been added. From then on, every remaining base
                // segment adds another "..", even one that matches.
                if (relativeParts.Count<=0 && absolutePathParts.Count > i &&
                    referencePathParts[i] == absolutePathParts[i])
                {
                    nbrFirstCommon++;
                    continue;
                }

                // no commonality in path base
                if (i == 0)
                {
                    return absolutePathToConvert;
                }

                relativeParts.Add("..");
            }

            for (int i = nbrFirstCommon; i < absolutePathParts.Count; i++)
            {
                relativeParts.Add(absolutePathParts[i]);
            }

            char pathSeparator = '/';

            StringBuilder sb = new StringBuilder();
            bool first = true;
            // A result not already starting with "." or ".." gets a "./" prefix, so ["x.png"]
            // becomes "./x.png". An empty list, meaning the target is the base folder itself,
            // yields just ".".
            if (relativeParts.Count == 0 || (relativeParts[0] != ".." && relativeParts[0] != "."))
            {
                first = false;
                sb.Append(".");
            }
            foreach (string line in relativeParts)
            {
                if (!first)
                    sb.Append(pathSeparator);
                else
                    first = false;

                sb.Append(line);
            }

            return sb.ToString();
        }

        // Split on the separator guessed from the path, in priority :
        // - Starts by a letter + ":\", which we consider an absolute path on
        // Windows. Split on the "\"
        // - Starts by ".\" or "..\", we consider it windows and we split on the
        // "\"
        // - If we can find "://" we consider it as an URL. Split on the "/"
        //
        // Starts by a "/", we consider it absolute. Split on the "/"
        //
        // otherwise we split on the "/"
        private static List<string> SplitPathAnySeparator(string path)
        {
            // The drive test needs at least three characters so that path[2] exists. A bare "C:"
            // or "C:foo" falls through to the "/" split.
            if (path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\')
            {
                return path.Split('\\').ToList();
            }

            if (path.StartsWith(@".\") || path.StartsWith(@"..\"))
            {
                return path.Split('\\').ToList();
            }

            if (path.IndexOf("://") > -1)
            {
                return path.Split('/').ToList();
            }

            if (path.Length > 0 && path[0] == '/')
            {
                return path.Split('/').ToList();
            }

            return path.Split('/').ToList();
        }
    }
}
