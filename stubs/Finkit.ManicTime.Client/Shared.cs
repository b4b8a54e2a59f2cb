// Stand-in for the host: shared helpers, logging, clock, settings and plug-in context.
using System.Globalization;

namespace Finkit.ManicTime.Shared
{
    /// <summary>Least-recently-used cache: at most <c>capacity</c> entries, each dropped once it is older than <c>expiry</c>.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _expiry;
        private readonly Action<TKey, TValue>? _onRemoved;
        private readonly Func<DateTime> _now;
        private readonly bool _renewOnRead;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Stored)>> _map;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Stored)> _order = new();

        public LruCache(int? capacity, TimeSpan? expiry, IEqualityComparer<TKey>? comparer = null,
            Action<TKey, TValue>? onRemoved = null, Func<DateTime>? now = null, bool renewOnRead = true)
        {
            _capacity = capacity;
            _expiry = expiry;
            _onRemoved = onRemoved;
            _now = now ?? (() => DateTime.UtcNow);
            _renewOnRead = renewOnRead;
            _map = new Dictionary<TKey, LinkedListNode<(TKey, TValue, DateTime)>>(comparer);
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_order)
            {
                if (key == null || !_map.TryGetValue(key, out var node))
                    return default;
                if (_expiry.HasValue && _now() - node.Value.Stored > _expiry.Value)
                {
                    Remove(node);
                    return default;
                }
                _order.Remove(node);
                if (_renewOnRead)
                    node.Value = (node.Value.Key, node.Value.Value, _now());
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public TValue this[TKey key]
        {
            get => GetValueOrDefault(key);
            set
            {
                lock (_order)
                {
                    if (_map.TryGetValue(key, out var old))
                        Remove(old);
                    _map[key] = _order.AddFirst((key, value, _now()));
                    while (_capacity.HasValue && _order.Count > _capacity.Value)
                        Remove(_order.Last!);
                }
            }
        }

        public void Clear()
        {
            lock (_order)
            {
                while (_order.Count > 0)
                    Remove(_order.Last!);
            }
        }

        private void Remove(LinkedListNode<(TKey Key, TValue Value, DateTime Stored)> node)
        {
            _order.Remove(node);
            _map.Remove(node.Value.Key);
            _onRemoved?.Invoke(node.Value.Key, node.Value.Value);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var i = 1; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (i < attempts)
                {
                    Thread.Sleep(100 * i);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception.Message);

        public static void WriteInfo(string messageTemplate, params object[] values)
        {
            var i = 0;
            Console.Error.WriteLine("info: " + System.Text.RegularExpressions.Regex.Replace(messageTemplate, @"\{\w+\}",
                m => i < values.Length ? Convert.ToString(values[i++]) : m.Value));
        }
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static SystemClock System { get; } = new SystemClock();

        public static global::System.DateTime Now() => global::System.DateTime.Now;
    }

    public class SystemClock
    {
        public DateTime DateTimeToday() => DateTime.Today;
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>The host's settings: a key-value store whose subscribers hear of every change.</summary>
    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly Dictionary<string, object> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir) => _dataDir = dataDir;

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_values)
                return new Finkit.ManicTime.Common.AppSettings.DynamicSettingsSnapshot(new Dictionary<string, object>(_values), _dataDir);
        }

        public void Set(string key, object value)
        {
            lock (_values)
                _values[key] = value;
            Changed?.Invoke(GetSnapshot());
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            void Safe(IGlobalAppSettingsSnapshot s)
            {
                try { handler(s); }
                catch (Exception e) { Logging.ApplicationLog.WriteError(e); }
            }
            Changed += Safe;
            return new Unsubscriber(() => Changed -= Safe);
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace Finkit.ManicTime.Common.AppSettings
{
    using Finkit.ManicTime.Shared.AppSettings;

    public class DynamicSettingsSnapshot(IReadOnlyDictionary<string, object> values, string dataDir) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string key)
        {
            if (!values.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(TimeSpan))
                return (T)(object)TimeSpan.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public string DataDir() => dataDir;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public class PluginSpec(string name)
    {
        public string Name { get; } = name;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where the host loaded a plug-in from, and the folder it gives the plug-in for its own files.</summary>
    public class PluginContext(Finkit.ManicTime.Shared.Plugins.PluginSpec spec, string assemblyDir, string contentDir)
    {
        public Finkit.ManicTime.Shared.Plugins.PluginSpec Spec { get; } = spec;
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
    }
}
