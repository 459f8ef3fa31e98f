// Replacement for the Akavache package (not served by the registry): the object methods of
// Akavache's extensions, storing values as JSON (Newtonsoft.Json) with the type they were
// inserted as, so GetAllObjects<T> returns only the entries inserted as T.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Akavache
{
    public static class BlobCacheExtensions
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

        /// <summary>
        /// Stores the value under the key as a T.
        /// </summary>
        public static AsyncSubject<Unit> InsertObject<T>(this IBlobCache blobCache, string key, T value)
        {
            var token = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
            return ((DiskBlobCache)blobCache).Insert(key, TypeName(typeof(T)), token);
        }

        /// <summary>
        /// The value under the key; errors with KeyNotFoundException when the key is missing.
        /// </summary>
        public static AsyncSubject<T> GetObject<T>(this IBlobCache blobCache, string key)
        {
            return Convert(((DiskBlobCache)blobCache).Get(key), token => token.ToObject<T>(Serializer));
        }

        /// <summary>
        /// Every value inserted as a T.
        /// </summary>
        public static AsyncSubject<IEnumerable<T>> GetAllObjects<T>(this IBlobCache blobCache)
        {
            return Convert(((DiskBlobCache)blobCache).GetAll(TypeName(typeof(T))),
                tokens => (IEnumerable<T>)tokens.Select(token => token.ToObject<T>(Serializer)).ToList());
        }

        private static AsyncSubject<TResult> Convert<TSource, TResult>(AsyncSubject<TSource> source,
            Func<TSource, TResult> selector)
        {
            var result = new AsyncSubject<TResult>();
            try
            {
                var value = source.GetAwaiter().GetResult();
                result.OnNext(selector(value));
                result.OnCompleted();
            }
            catch (Exception ex)
            {
                result.OnError(ex);
            }
            return result;
        }

        private static string TypeName(Type type)
        {
            // Without assembly versions, so both programs and later versions name a type alike.
            if (!type.IsGenericType)
            {
                return type.FullName;
            }
            return type.GetGenericTypeDefinition().FullName + "["
                   + string.Join(",", type.GetGenericArguments().Select(TypeName)) + "]";
        }
    }
}
