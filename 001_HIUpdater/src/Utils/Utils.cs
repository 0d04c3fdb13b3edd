/*
 * Parses the first line of a text file as a Version; an empty file throws InvalidDataException and
 * later lines are ignored.
 */
using System;
using System.IO;

namespace HIUpdater.Utils
{
    public static class Utils
    {
        public static Version ReadVersionFile(string path)
        {
            var fileLines = File.ReadAllLines(path);

            if (fileLines.Length == 0)
                throw new InvalidDataException("Version file is empty");

            return Version.Parse(fileLines[0]);
        }
    }
}
