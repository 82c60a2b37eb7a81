namespace Torritix.Obviria.Configuration
{
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Reads and writes the values of one configuration class. Where no key is given, the key is
    /// the name of the calling property. The storage is looked up at each read and write.
    /// </summary>
    public class ConfigHandler
    {
        private readonly Type _type;
        private readonly string _section;

        internal ConfigHandler(Type type, string section)
        {
            _type = type;
            _section = section;
        }

        public ConfigValue<T> Get<T>(T defaultValue, [CallerMemberName] string key = null)
        {
            T value;
            return TryGet(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Stores the value; a null value, a value marked as default, or @default true removes the key.
        /// </summary>
        public void Set<T>(ConfigValue<T> value, bool @default, [CallerMemberName] string args = null)
        {
            string section;
            IConfigStorage storage = FindStorage(out section);
            if (storage == null)
            {
                throw new InvalidOperationException("No configuration storage is configured for " + _type.FullName);
            }

            if (@default || value.IsDefault || value.Value == null)
            {
                storage.Remove(section, args);
            }
            else
            {
                storage.Write(section, args, value.Value);
            }
        }

        internal bool TryGet<T>(string key, out T value)
        {
            string section;
            object stored = null;
            IConfigStorage storage = FindStorage(out section);
            bool found = storage != null && storage.TryRead(section, key, typeof(T), out stored) && stored != null;
            value = found ? (T)stored : default(T);
            return found;
        }

        private IConfigStorage FindStorage(out string section)
        {
            IConfigStorage storage = ConfigManager.FindStorage(_type, out section);
            section = _section ?? section;
            return storage;
        }
    }

    public static class ConfigHandlerExtensions
    {
        /// <summary>
        /// The factory form of Get: the default is made only when no value is stored.
        /// </summary>
        public static ConfigValue<T> Get<T>(this ConfigHandler handler, Func<T> defaultFactory, [CallerMemberName] string key = null)
        {
            T value;
            return handler.TryGet(key, out value) ? value : defaultFactory();
        }
    }
}
