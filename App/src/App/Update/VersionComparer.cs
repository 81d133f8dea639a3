using System;
using System.IO.Compression;

namespace App.Update
{
    static class VersionComparer
    {
        /// <summary>Unpacks the downloaded update (a zip archive) into the folder; false when it can't.</summary>
        public static bool UnpackArchive(string archive, string folder)
        {
            try
            {
                ZipFile.ExtractToDirectory(archive, folder);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
