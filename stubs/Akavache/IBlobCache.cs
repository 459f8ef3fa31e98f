// Replacement for the Akavache package (not served by the registry): the cache members the code
// calls directly. Every operation does its work at once and returns an already finished
// AsyncSubject, which can be awaited with or without System.Reactive.Linq.
using System.Reactive;
using System.Reactive.Subjects;

namespace Akavache
{
    public interface IBlobCache
    {
        /// <summary>
        /// Removes the entry under the key, if any.
        /// </summary>
        AsyncSubject<Unit> Invalidate(string key);

        /// <summary>
        /// Removes every entry.
        /// </summary>
        AsyncSubject<Unit> InvalidateAll();

        /// <summary>
        /// Completes once everything is on disk; entries are written when inserted.
        /// </summary>
        AsyncSubject<Unit> Flush();
    }
}
