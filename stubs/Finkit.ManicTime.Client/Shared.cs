// Stand-in for the host's shared helpers: logging, string and cache helpers, COM access.
using System.Collections.Concurrent;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log lines to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args)
        {
            Write("INFO", args.Length == 0 ? message : string.Format(message, args));
        }

        public static void WriteError(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        public static void WriteError(string message, Exception exception = null)
        {
            Write("ERROR", exception == null ? message : message + ": " + exception);
        }

        private static void Write(string level, string text)
        {
            Console.Error.WriteLine($"{level} {text}");
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] values)
        {
            return values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    /// <summary>A cache of the most recently used entries; an entry expires after the given time.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? capacity;
        private readonly TimeSpan expiration;
        private readonly Dictionary<TKey, (TValue Value, DateTime Used)> entries = new();

        public LruCache(int? capacity, TimeSpan expiration)
        {
            this.capacity = capacity;
            this.expiration = expiration;
        }

        public TValue this[TKey key]
        {
            get => GetValueOrDefault(key);
            set
            {
                lock (entries)
                {
                    entries[key] = (value, DateTime.UtcNow);
                    if (capacity < entries.Count)
                    {
                        entries.Remove(entries.MinBy(e => e.Value.Used).Key);
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key is null)
            {
                return default;
            }

            lock (entries)
            {
                if (!entries.TryGetValue(key, out var entry))
                {
                    return default;
                }

                if (DateTime.UtcNow - entry.Used > expiration)
                {
                    entries.Remove(key);
                    return default;
                }

                entries[key] = (entry.Value, DateTime.UtcNow);
                return entry.Value;
            }
        }
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int retries = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retries)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>There is no COM here: behaves as Windows does when no such program runs.</summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable ({progId})", unchecked((int)0x800401E3));
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(object target)
        {
            return target == null ? null : new ReflectionDynamicWrapper(target);
        }

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
