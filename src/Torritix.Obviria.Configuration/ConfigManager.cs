namespace Torritix.Obviria.Configuration
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// Keeps the storage of each configured class. A class with no storage of its own uses the
    /// storage of its nearest configured enclosing class.
    /// </summary>
    public static class ConfigManager
    {
        private static readonly ConcurrentDictionary<Type, IConfigStorage> _Storages = new ConcurrentDictionary<Type, IConfigStorage>();

        public static void Configure(Type type, IConfigStorage storage)
        {
            _Storages[type] = storage;
        }

        /// <param name="type">The configuration class.</param>
        /// <param name="section">The section its values are kept in; null takes the nesting path
        /// below the configured class.</param>
        public static ConfigHandler GetHandler(Type type, string section)
        {
            return new ConfigHandler(type, section);
        }

        internal static IConfigStorage FindStorage(Type type, out string section)
        {
            section = string.Empty;
            for (Type current = type; current != null; current = current.DeclaringType)
            {
                IConfigStorage storage;
                if (_Storages.TryGetValue(current, out storage))
                {
                    return storage;
                }
                section = section.Length == 0 ? current.Name : current.Name + "\\" + section;
            }
            return null;
        }
    }
}
