/*
 * Copies an object's public read-write properties to and from a registry key, and recurses into
 * sub keys for properties whose type is not simple. Deserialize and Serialize open the hive's base
 * key in the default view and hand the target key to Read or Write, which walk the properties by
 * reflection. IsSimple decides, in both directions, whether a property is a value or a sub key,
 * and FromRegistry turns a stored value back into the property's type. Writing never deletes
 * anything, so values from earlier writes stay until they are overwritten.
 */
namespace OfficeIntegration.Common.Configuration
{
    using System;
    using System.Globalization;
    using System.Reflection;

    using Hosting.Internal.Utils;

    using Microsoft.Win32;

    using OfficeIntegration.Common.Utils;

    /// <summary>
    /// Stores an object's public read-write properties under a registry key: simple values (text,
    /// numbers, booleans, enums, TimeSpan) as values named after the property, other objects as sub
    /// keys named after the property.
    /// </summary>
    public class WindowsRegistryObjectSerializer
    {
        /// <summary>
        /// Fills the given object, or a new one, from the key; properties with nothing stored keep
        /// their values. Without the key the given object is returned as it is, null when none was
        /// given.
        /// </summary>
        public T Deserialize<T>(RegistryHive hive, string path, T defaultValue = null) where T : class
        {
            Guard.NotNull(path, nameof(path));
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenSubKey(path))
            {
                // Passing true to Activator.CreateInstance also accepts a non-public parameterless
                // constructor. A type with no parameterless constructor at all throws here.
                return key == null ? defaultValue : (T)Read(key, defaultValue ?? Activator.CreateInstance(typeof(T), true));
            }
        }

        /// <summary>
        /// Writes every property that is not null, creating the key when needed; other values under
        /// the key stay.
        /// </summary>
        public void Serialize<T>(RegistryHive hive, string path, T value) where T : class
        {
            Guard.NotNull(path, nameof(path));
            Guard.NotNull(value, nameof(value));
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenOrCreate(path))
            {
                Write(key, value);
            }
        }

        private static object Read(RegistryKey key, object target)
        {
            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A property that cannot be both read and written is skipped, the same as in
                // Write, which never stores one.
                if (!property.CanRead || !property.CanWrite)
                {
                    continue;
                }

                if (IsSimple(property.PropertyType))
                {
                    var stored = key.GetValue(property.Name);
                    // A missing value leaves the property as it was, so values set by the
                    // constructor or by defaultValue survive when the key stores only some
                    // properties.
                    if (stored != null)
                    {
                        property.SetValue(target, FromRegistry(stored, property.PropertyType));
                    }
                }
                else
                {
                    using (var subKey = key.OpenSubKey(property.Name))
                    {
                        if (subKey != null)
                        {
                            // Reads into the existing nested object when there is one, so its
                            // properties with nothing stored keep their values; the result is
                            // assigned back either way.
                            property.SetValue(target, Read(subKey, property.GetValue(target) ?? Activator.CreateInstance(property.PropertyType, true)));
                        }
                    }
                }
            }

            return target;
        }

        private static void Write(RegistryKey key, object source)
        {
            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = property.CanRead && property.CanWrite ? property.GetValue(source) : null;
                if (value == null)
                {
                    continue;
                }

                if (!IsSimple(property.PropertyType))
                {
                    using (var subKey = key.OpenOrCreate(property.Name))
                    {
                        Write(subKey, value);
                    }
                }
                else if (value is int || value is bool)
                {
                    // Int and bool are stored as DWORDs, a bool as 1 or 0, which FromRegistry
                    // turns back into a bool with number != 0.
                    key.SetValue(property.Name, Convert.ToInt32(value), RegistryValueKind.DWord);
                }
                else
                {
                    // Every other simple type, including long, enums and TimeSpan, is written as
                    // invariant-culture text, so a TimeSpan of 90 seconds is stored as 00:01:30
                    // and an enum as its name.
                    key.SetValue(property.Name, Convert.ToString(value, CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
        }

        private static object FromRegistry(object stored, Type type)
        {
            // A DWORD comes back as an int, so every value is first made into text; text that does
            // not parse for the target type throws from the Parse or ChangeType calls below.
            var text = Convert.ToString(stored, CultureInfo.InvariantCulture);
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                // Accepts both the DWORD that Write produces and a text value such as True or
                // false.
                return stored is int number ? number != 0 : bool.Parse(text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static bool IsSimple(Type type)
        {
            // Any type not listed here is treated as a nested object with its own sub key.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(TimeSpan);
        }
    }
}
