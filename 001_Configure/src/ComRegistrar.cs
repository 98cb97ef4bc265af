/*
 * Registers a .NET type as an out-of-process COM local server by writing ProgID and CLSID keys
 * under Software\Classes, removes those keys, and checks whether they are present. The public
 * methods choose the hive (HKCU or HKLM) and pass it to Register or UnRegister. These open both
 * the 32-bit and the 64-bit registry views and act on each view in turn. A type counts as
 * registered only when both views hold a LocalServer32 default value equal to the type's module
 * path. The class holds no state apart from its logger.
 */
namespace Configure
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;

    using Hosting.Internal.Utils;

    using Microsoft.Win32;

    using NLog;

    using OfficeIntegration.Common.Utils;

    public class ComRegistrar
    {
        public static bool IsTypeRegisteredForCurrentUser(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Check COM type {type} registered for current user.");
            var result = false;
            using (var registryKey32 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                using (var registryKey64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    // Both views must pass; because && short-circuits, the 64-bit view is not read
                    // when the 32-bit view fails.
                    result = IsTypeRegistered(type, registryKey32) && IsTypeRegistered(type, registryKey64);
                }
            }
            logger.Info($@"Type {type} {(result ? string.Empty : @"is not ")}registered for current user.");
            return result;
        }

        public static bool IsTypeRegisteredForAllUsers(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Check COM type {type} registered for all users.");
            var result = false;
            using (var registryKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var registryKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    result = IsTypeRegistered(type, registryKey32) && IsTypeRegistered(type, registryKey64);
                }
            }
            logger.Info($@"Type {type} {(result ? string.Empty : @"is not ")}registered for all users.");
            return result;
        }

        public static void UnRegisterForAllUsers(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Unregistering {type} for all users.");
            UnRegister(RegistryHive.LocalMachine, type);
        }

        public static void UnRegisterForCurrentUser(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Unregistering {type} for current user.");
            UnRegister(RegistryHive.CurrentUser, type);
        }

        public static void RegisterForAllUsers(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Registering {type} for all users.");
            Register(RegistryHive.LocalMachine, type);
        }

        public static void RegisterForCurrentUser(Type type)
        {
            Guard.NotNull(type, nameof(type));
            logger.Info($@"Registering {type} for current user.");
            Register(RegistryHive.CurrentUser, type);
        }

        private static void UnRegister(RegistryHive registryHive, Type type)
        {
            // The "B" format puts the GUID in braces, the form used for CLSID key names and the
            // form RegisterLocalServer writes.
            var clsIdPath = $@"Software\Classes\CLSID\{type.GUID:B}";
            // The ProgID that registration wrote: a ProgIdAttribute's value, else the full name.
            var classPath = type.GetCustomAttributes<ProgIdAttribute>(false).FirstOrDefault()?.Value ?? type.FullName;
            var progIdPath = $@"Software\Classes\{classPath}";

            using (var registryKey32 = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                using (var registryKey64 = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
                {
                    // In each view the ProgID tree is deleted first and the CLSID tree second, so
                    // all four paths go through RegistryHelper.SafeDeleteKey.
                    RegistryHelper.SafeDeleteKey(registryKey32, progIdPath);
                    RegistryHelper.SafeDeleteKey(registryKey64, progIdPath);
                    RegistryHelper.SafeDeleteKey(registryKey32, clsIdPath);
                    RegistryHelper.SafeDeleteKey(registryKey64, clsIdPath);
                }
            }
        }

        private static void Register(RegistryHive registryHive, Type type)
        {
            var rootKeyPath = @"Software\Classes";
            using (var registryKey32 = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                using (var registryKey64 = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
                {
                    // Both roots are opened writable because RegisterLocalServer creates subkeys
                    // and sets values directly under them.
                    using (var registryKey32Root = registryKey32.OpenSubKey(rootKeyPath, true))
                    {
                        using (var registryKey64Root = registryKey64.OpenSubKey(rootKeyPath, true))
                        {
                            logger.Info($"Registering {type} at x86.");
                            RegisterLocalServer(type, registryKey32Root);
                            logger.Info($"Registering {type} at x64.");
                            RegisterLocalServer(type, registryKey64Root);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes, under the given Software\Classes root, the key &lt;progId&gt; with default
        /// FullName and a CLSID subkey holding the braced GUID, and the key CLSID\{guid} with
        /// default FullName, a ProgId subkey, a LocalServer32 subkey and an Implemented Categories
        /// subkey. For example, a type "A.B" without ProgIdAttribute gets progId "A.B".
        /// </summary>
        private static void RegisterLocalServer(Type type, RegistryKey rootKey)
        {
            var progId = type.FullName;
            var guid = type.GUID.ToString("B");
            // This resolution must stay the same as the one in UnRegister; otherwise
            // unregistration would delete a different ProgID key than the one written here.
            var progIdAttribute = type.GetCustomAttributes<ProgIdAttribute>(false).FirstOrDefault();
            if (progIdAttribute != null)
            {
                progId = progIdAttribute.Value;
            }

            using (var progIdKey = rootKey.OpenOrCreate(progId))
            {
                using (var clsidKey = rootKey.OpenOrCreate(@"CLSID"))
                {
                    using (var guidKey = clsidKey.OpenOrCreate(guid))
                    {
                        progIdKey.SetValue(null, type.FullName);
                        using (var progIdClsIdKey = progIdKey.OpenOrCreate(@"CLSID"))
                        {
                            progIdClsIdKey.SetValue(null, guid);
                        }

                        guidKey.SetValue(null, type.FullName);
                        using (var guidProgIdKey = guidKey.OpenOrCreate(@"ProgId"))
                        {
                            guidProgIdKey.SetValue(null, progId);
                        }

                        using (var localServerKey = guidKey.OpenOrCreate(@"LocalServer32"))
                        {
                            // IsTypeRegistered compares against exactly this path, so if the
                            // executable later runs from another location the type reads as not
                            // registered until it is registered again.
                            localServerKey.SetValue(null, type.Module.FullyQualifiedName);
                        }

                        // Only the presence of the category key matters, so the key is created and
                        // disposed at once without setting any value.
                        RegistryHelper.OpenOrCreate(guidKey, @"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}").Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the LocalServer32 key exists under this root and its default
        /// value is a string equal, ignoring case, to the module path. A missing key yields a null
        /// value, and Equals(null) gives false.
        /// </summary>
        private static bool IsTypeRegistered(Type type, RegistryKey rootKey)
        {
            var classKey = $@"Software\Classes\CLSID\{type.GUID:B}\LocalServer32";
            logger.Info($@"Examining whether {type} registered at {rootKey} by checking presence of registry key {classKey}.");
            using (var clsidKey = rootKey.OpenSubKey(classKey))
            {
                var value = clsidKey?.GetValue(null) as string;
                logger.Info($@"Registration value is {value}.");
                var result = type.Module.FullyQualifiedName.Equals(value, StringComparison.OrdinalIgnoreCase);
                logger.Info(
                    result
                        ? $@"Registry key {classKey} found. Type {type} accepted as registered."
                        : $@"Registry key {classKey} not found. Type {type} accepted as not registered.");
                return result;
            }
        }

        #region Private fields

        /// <summary>
        /// One logger shared by all the static methods.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
