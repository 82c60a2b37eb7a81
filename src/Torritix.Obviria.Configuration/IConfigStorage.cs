namespace Torritix.Obviria.Configuration
{
    using System;

    /// <summary>
    /// A place configuration values are kept in, by section and key. The section is the nesting
    /// path of a configuration class below the configured one, parts separated by a backslash;
    /// the configured class itself has the empty section.
    /// </summary>
    public interface IConfigStorage
    {
        bool TryRead(string section, string key, Type type, out object value);

        void Write(string section, string key, object value);

        void Remove(string section, string key);
    }
}
