using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using V.DB.Messages;
using System.Net.Http;
using System.IO;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Collections;

namespace V
{
    /// <summary>
    /// Extensions for faster and more guaranteed development.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Safely call an async method without waiting for it to finish
        /// </summary>
        public static void Forget(this Task task)
        {
        }


        /// <summary>
        /// Determine if an action was converted into an asynchronous function
        /// </summary>
        /// <remarks>This does not work for lambdas, anonymous methods, or delegates that were not marked with the async keyword</remarks>
        public static bool IsThisAsync(this Action action)
        {
            // True only when the target method was compiled from an async body; a synchronous
            // method that merely starts a task reports false.
            return action.Method.IsDefined(typeof(AsyncStateMachineAttribute), false);
        }


        /// <summary>
        /// Determine if an action was converted into an asynchronous function
        /// </summary>
        /// <remarks>This does not work for lambdas, anonymous methods, or delegates that were not marked with the async keyword</remarks>
        public static bool IsThisAsync<T>(this Action<T> action)
        {
            return action.Method.IsDefined(typeof(AsyncStateMachineAttribute), false);
        }


        /// <summary>
        /// Gets the <see cref="PathStoreProfiles"/> profile based WRITE pathId.
        /// <para>This only works for write commands, because those are the only commands that use cache.</para>
        /// </summary>
        public static PathStoreProfiles GetStoreProfile(this int pathId) => pathId==VPath.NoCacheId ? PathStoreProfiles.None :
            pathId==VPath.TempId ? PathStoreProfiles.PublishRequest : 
            pathId<0 ? PathStoreProfiles.SubscriptionStored : 
            PathStoreProfiles.PublishStored;

        /// <summary>
        /// Determines if the struct is empty. For example Request.Path, or PublishResponse.Path
        /// </summary>
        public static bool IsEmpty<T>(this T path) where T: struct, IDataMessage => path.PathParts == null;
        /// <summary>
        /// Determines if the VPath is empty.
        /// </summary>
        public static bool IsEmpty(this VPath path) => path.PathParts == null;

        /// <summary>
        /// Adds a timeout policy to a task. Task is guaranteed to complete or timeout after the specified number of milliseconds.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            // An already finished task skips the Delay timer, and awaiting it still rethrows its
            // exception.
            if (task.IsCompleted)
            {
                await task;
                return;
            }

            // The timeout does not cancel task; it keeps running after TimeoutException. When task
            // wins, the delay is left to expire on its own. A millisecondsTimeout of -1 waits
            // forever, and other negative values make Task.Delay throw.
            var winner = await Task.WhenAny(task, Task.Delay(millisecondsTimeout));

            if (task == winner)
                await task;
            else
                throw new TimeoutException();
        }

        /// <summary>
        /// Adds a timeout policy to a task. Task is guaranteed to complete or timeout after the specified number of milliseconds.
        /// </summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int millisecondsTimeout)
        {
            // Same rules as the non-generic overload.
            if(task.IsCompleted)
                return await task;

            var winner = await Task.WhenAny(task, Task.Delay(millisecondsTimeout));

            if (task == winner)
                return await task;
            else
                throw new TimeoutException();
        }

        /// <summary>
        /// Type.IsPrimitive misses string, DateTime and decimal, so they are listed here. Enums and
        /// nullable types still return false.
        /// </summary>
        public static bool IsStringOrPrimitive(this Type type)
        {
            if (type == typeof(string))
                return true;
            if (type == typeof(DateTime))
                return true;
            if (type == typeof(decimal))
                return true;

            return type.IsPrimitive;
        }

        public static bool IsDictionary(this Type type)
        {
            // Only the non-generic IDictionary counts; a type implementing only
            // IDictionary<TKey,TValue> returns false.
            return typeof(IDictionary).IsAssignableFrom(type);
        }

        public static bool IsArrayOrEnumerable(this Type type)
        {
            // string and dictionaries also return true, so test IsStringOrPrimitive or
            // IsDictionary first where they must be told apart.
            return type.IsArray || typeof(IEnumerable).IsAssignableFrom(type);
        }

        public static bool IsPrimitiveToken(this JsonToken token)
        {
            // Scalar tokens, including Null and Undefined, return true; structural tokens,
            // property names, comments and Raw return false.
            switch(token)
            {
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                case JsonToken.Undefined:
                case JsonToken.Date:
                case JsonToken.Bytes:
                    return true;
            }

            return false;
        }

        public static string GetExecutingDirectory(this Assembly assembly)
        {
            // CodeBase is a URI, so LocalPath is needed to get a file system path.
            var uri = new Uri(assembly.GetName().CodeBase);
            return new FileInfo(uri.LocalPath).Directory.ToString();
        }

        /// <summary>
        /// Kills the specified disposable. Used in lambda expressions <code>x => x.Dispose()</code> to avoid an exception.
        /// </summary>
        public static void Kill<T>(this T disposable) where T: IDisposable
        {
            // Any exception from Dispose is swallowed. For value types the null check is always
            // true.
            try
            {
                if (disposable != null)
                    disposable.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Determines if the specified path's PathId != 0. A true value here indicates that the partner supports caching.
        /// </summary>
        public static bool ShouldUseCache<T>(this T path) where T: V.DB.Messages.IDataMessage => path.PathId != VPath.NoCacheId;
        /// <summary>
        /// Indicates if the specified path's data SHOULD be already cached on the server side (note: pretty sure only Request path have int > 1)
        /// </summary>
        public static bool IsServerCached<T>(this T path) where T : V.DB.Messages.IDataMessage => path.PathId > VPath.TempId;

        /// <summary>
        /// Determines if the specified path's PathId != 0. A true value here indicates that the partner supports caching.
        /// </summary>
        public static bool ShouldUseCache(this V.DB.Messages.VPath path) => path.PathId != VPath.NoCacheId;
        /// <summary>
        /// Indicates if the specified path's data SHOULD be already cached on the server side (note: pretty sure only Request path have int > 1)
        /// </summary>
        public static bool IsServerCached(this V.DB.Messages.VPath path) => path.PathId > VPath.TempId;
    }
}
