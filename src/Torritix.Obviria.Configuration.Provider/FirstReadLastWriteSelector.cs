/*
 * Chains several storages in the order given: a read asks each storage in turn, and writes and
 * removals touch only the last storage.
 */
namespace Torritix.Obviria.Configuration.Provider
{
    using System;
    using System.Linq;

    /// <summary>
    /// Reads a value from the first storage that holds it; writes and removals go to the last.
    /// </summary>
    public class FirstReadLastWriteSelector : IConfigStorage
    {
        private readonly IConfigStorage[] _storages;

        public FirstReadLastWriteSelector(params IConfigStorage[] storages)
        {
            _storages = storages;
        }

        public bool TryRead(string section, string key, Type type, out object value)
        {
            // Order matters: an earlier storage hides the same key in a later one.
            foreach (IConfigStorage storage in _storages)
            {
                if (storage.TryRead(section, key, type, out value))
                {
                    return true;
                }
            }
            // With no storages, or no match, the value is null and the result false.
            value = null;
            return false;
        }

        public void Write(string section, string key, object value)
        {
            // Last throws InvalidOperationException when the selector was built with no storages.
            _storages.Last().Write(section, key, value);
        }

        public void Remove(string section, string key)
        {
            _storages.Last().Remove(section, key);
        }
    }
}
