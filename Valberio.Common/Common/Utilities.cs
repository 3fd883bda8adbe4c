/*
 * Small shared helpers: disposing and clearing a reference, and finding the application's
 * directory and its img subfolder from the executing assembly's location.
 */
using System;
using System.IO;
using System.Reflection;

namespace Valberio.Common
{
    public static class Utilities
    {
        public static void SafeDispose<T>(ref T obj) where T : IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
                // Clears the caller's variable through ref, so a second call finds null and does
                // nothing.
                obj = default(T);
            }
        }

        public static string GetAppPath()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // Removes a six-character "file:\" prefix, e.g. "file:\C:\App" becomes "C:\App"; on
            // Unix only "file:" goes, e.g. "file:/opt/App" becomes "/opt/App".
            if (dir.StartsWith("file:\\"))
            {
                dir = dir.Substring(6);
            }
            else if (dir.StartsWith("file:"))
            {
                dir = dir.Substring(5);
            }
            return dir;
        }

        public static string GetImagePath()
        {
            // For example, an app path of C:\App gives C:\App\img.
            return Path.Combine(GetAppPath(), "img");
        }
    }
}
