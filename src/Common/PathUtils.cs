using System;
using System.IO;

namespace ZALRELIN
{
    public static class PathUtils
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }
    }

    /// <summary>
    /// Paths on the device, which always use '/'.
    /// </summary>
    public static class UnixPath
    {
        /// <summary>
        /// The part after the last '/'; empty when the path ends in '/'.
        /// </summary>
        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// True when the path holds NUL or another control character.
        /// </summary>
        public static bool IsPathInvalidChars(string path)
        {
            foreach (char c in path)
            {
                if (char.IsControl(c))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace ZALRELIN.Common
{
    public static class FileUtils
    {
        /// <summary>
        /// Deletes the file; a failure is logged instead of thrown.
        /// </summary>
        public static void SafeDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Loger.WriteLine("SafeDeleteFile failed: " + path + " ", ex);
            }
        }
    }
}
