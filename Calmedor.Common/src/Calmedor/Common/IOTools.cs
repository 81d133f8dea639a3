/*
 * Deletes a path either as a whole directory tree or as a single file, and swallows any exception,
 * so a failure to delete is silently ignored.
 */
using System;
using System.IO;

namespace Calmedor.Common
{
    public static class IOTools
    {
        public static void SafeDelete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
