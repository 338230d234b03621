/*
 * Creates the parent folder of a path before writing, and copies a file over any existing
 * destination.
 */
using System;
using System.IO;

namespace wxbackup
{
    class FileUtil
    {
        public static void prepareDir(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
        }

        public static void copyFile(string source, string destination)
        {
            prepareDir(destination);
            File.Copy(source, destination, true);
        }
    }
}
