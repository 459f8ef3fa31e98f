// Replacement for the Akavache package (not served by the registry): one cache as a folder of
// JSON files, one file per key holding the key, the name of the type the value was inserted as,
// and the value. Each insert is written to disk at once, so another process reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Akavache
{
    internal sealed class DiskBlobCache : IBlobCache
    {
        private readonly string _cacheName;
        private readonly object _gate = new object();

        public DiskBlobCache(string cacheName)
        {
            _cacheName = cacheName;
        }

        public AsyncSubject<Unit> Insert(string key, string typeName, JToken value)
        {
            return Run(() =>
            {
                var folder = BlobCache.CacheFolder(_cacheName);
                Directory.CreateDirectory(folder);
                var entry = new JObject
                {
                    ["key"] = key,
                    ["type"] = typeName,
                    ["value"] = value
                };
                File.WriteAllText(EntryPath(folder, key), entry.ToString(Formatting.None), Encoding.UTF8);
                return Unit.Default;
            });
        }

        public AsyncSubject<JToken> Get(string key)
        {
            return Run(() =>
            {
                var path = EntryPath(BlobCache.CacheFolder(_cacheName), key);
                if (!File.Exists(path))
                {
                    throw new KeyNotFoundException($"The given key '{key}' was not present in the cache.");
                }
                return ReadEntry(path)["value"];
            });
        }

        public AsyncSubject<IEnumerable<JToken>> GetAll(string typeName)
        {
            return Run(() =>
            {
                var folder = BlobCache.CacheFolder(_cacheName);
                if (!Directory.Exists(folder))
                {
                    return Enumerable.Empty<JToken>();
                }
                return Directory.GetFiles(folder, "*.json")
                    .Select(ReadEntry)
                    .Where(entry => (string)entry["type"] == typeName)
                    .Select(entry => entry["value"])
                    .ToList();
            });
        }

        public AsyncSubject<Unit> Invalidate(string key)
        {
            return Run(() =>
            {
                File.Delete(EntryPath(BlobCache.CacheFolder(_cacheName), key));
                return Unit.Default;
            });
        }

        public AsyncSubject<Unit> InvalidateAll()
        {
            return Run(() =>
            {
                var folder = BlobCache.CacheFolder(_cacheName);
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.json"))
                    {
                        File.Delete(file);
                    }
                }
                return Unit.Default;
            });
        }

        public AsyncSubject<Unit> Flush()
        {
            // Completes at once without doing anything, unlike Akavache's Flush, which waits for
            // pending writes to reach disk.
            return Run(() => Unit.Default);
        }

        /// <summary>
        /// Work runs on the calling thread under _gate, so calls block and never overlap, whereas
        /// Akavache runs its operations asynchronously; an exception is not rethrown but ends the
        /// subject with OnError.
        /// </summary>
        private AsyncSubject<T> Run<T>(Func<T> work)
        {
            var result = new AsyncSubject<T>();
            try
            {
                T value;
                lock (_gate)
                {
                    value = work();
                }
                result.OnNext(value);
                result.OnCompleted();
            }
            catch (Exception ex)
            {
                result.OnError(ex);
            }
            return result;
        }

        private static JObject ReadEntry(string path)
        {
            return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        private static string EntryPath(string folder, string key)
        {
            // The key is hashed so that any key makes a valid file name, and keys that differ
            // only in case stay apart on file systems that ignore case.
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(key));
                return Path.Combine(folder, string.Concat(hash.Select(b => b.ToString("x2"))) + ".json");
            }
        }
    }
}
