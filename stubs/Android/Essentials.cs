// Stand-in for Xamarin.Essentials' Preferences and DeviceInfo (the served package throws on these
// off-device): preferences are kept in the host's data folder across starts.
using System.Globalization;
using Stubs;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private const string StoreName = "essentials_preferences";

        public static bool ContainsKey(string key)
        {
            var store = Host.Store(StoreName);
            lock (store)
                return store.ContainsKey(key);
        }

        public static string Get(string key, string defaultValue)
        {
            var store = Host.Store(StoreName);
            lock (store)
                return store.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            string value = Get(key, (string)null);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public static void Set(string key, string value)
        {
            var store = Host.Store(StoreName);
            lock (store)
            {
                if (value == null)
                    store.Remove(key);
                else
                    store[key] = value;
            }
            Host.Save(StoreName);
        }

        public static void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Stays Physical unless the host sets it; Xamarin.Essentials reports the detected device
        /// type and offers no setter.
        /// </summary>
        public static DeviceType DeviceType { get; set; } = DeviceType.Physical;
    }
}
