namespace Torritix.Obviria.Configuration
{
    using System.Collections.Generic;

    /// <summary>
    /// A configuration value. A value marked as default is not stored: writing it removes the key,
    /// so the property reads its own default again.
    /// </summary>
    public struct ConfigValue<T>
    {
        public ConfigValue(T value)
        {
            Value = value;
            IsDefault = false;
        }

        public T Value { get; private set; }

        public bool IsDefault { get; private set; }

        /// <summary>
        /// A value that resets its key when it is written.
        /// </summary>
        public static ConfigValue<T> Default
        {
            get { return new ConfigValue<T> { IsDefault = true }; }
        }

        /// <summary>
        /// Marks the value as the default when it equals the given default.
        /// </summary>
        public ConfigValue<T> UpdateDefaultStatus(T defaultValue)
        {
            if (EqualityComparer<T>.Default.Equals(Value, defaultValue))
            {
                IsDefault = true;
            }
            return this;
        }

        public static implicit operator T(ConfigValue<T> value)
        {
            return value.Value;
        }

        public static implicit operator ConfigValue<T>(T value)
        {
            return new ConfigValue<T>(value);
        }
    }
}
