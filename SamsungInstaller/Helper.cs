/*
 * Recursively deletes everything inside a directory but keeps the directory itself.
 */
using System.Threading;
using System.IO;


namespace SamsungInstaller
{
    static class Helper
    {
        public static void EmptyDirectory(this DirectoryInfo directory)
        {
            foreach (FileInfo file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                // The pause runs once for each subdirectory at every depth, so three subfolders
                // anywhere in the tree add 1.5 seconds.
                Thread.Sleep(500);
                subDirectory.EmptyDirectory();
                subDirectory.Delete();
            }
        }
    }
}
