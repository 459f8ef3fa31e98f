// Replacement for the Akavache package (not served by the registry): the two caches the code
// uses, kept under the local application data folder per ApplicationName.
using System;
using System.IO;

namespace Akavache
{
    public static class BlobCache
    {
        private static readonly IBlobCache SecureCache = new DiskBlobCache("Secure");
        private static readonly IBlobCache UserAccountCache = new DiskBlobCache("UserAccount");

        /// <summary>
        /// The name of the folder under the local application data folder that holds the caches.
        /// </summary>
        public static string ApplicationName { get; set; }

        /// <summary>
        /// The cache for account data.
        /// </summary>
        public static IBlobCache Secure => SecureCache;

        /// <summary>
        /// The cache for everything else.
        /// </summary>
        public static IBlobCache UserAccount => UserAccountCache;

        internal static string CacheFolder(string cacheName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationName, "BlobCache", cacheName);
        }
    }
}
