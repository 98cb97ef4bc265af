/*
 * Registers and unregisters, per user, the Uc.tlb type library shipped beside the executing
 * assembly in TypeLibrary\x86 and TypeLibrary\x64, through oleaut32 calls. Registration is checked
 * by reading the default value of the library's TypeLib key under HKCR, in the win32 or win64
 * subkey of the matching registry view. "Ours" means either view points at our own file. "Any"
 * means ours, or both views point at files outside our relative layout. Unregistration touches
 * only a view that points at our file.
 */
namespace Configure
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    using Microsoft.Win32;

    using NLog;

    public static class TypeLibraryRegisterService
    {
        public static bool IsAnyTypeLibraryRegistered()
        {
            logger.Info("Checking any Unified Communication Type Library registered.");
            if (IsOurTypeLibraryRegistered())
            {
                return true;
            }

            var path32 = GetTypeLibraryPath(RegistryView.Registry32);
            var path64 = GetTypeLibraryPath(RegistryView.Registry64);
            // This line is reached only when neither view points at our file. Example:
            // "C:\Other\Uc.tlb" in both views gives true, while a null path in either view gives
            // false. A path ending in our relative fragment under another folder counts as not
            // registered.
            var result = path32 != null && path64 != null 
                && !path32.EndsWith(TypeLibraryX86PathLastFragment, StringComparison.OrdinalIgnoreCase) 
                && !path64.EndsWith(TypeLibraryX64PathLastFragment, StringComparison.OrdinalIgnoreCase);
            logger.Info($"Type Library is {(result ? "registered" : "not registered")}.");

            return result;
        }

        public static bool IsOurTypeLibraryRegistered()
        {
            logger.Info("Checking integration Unified Communication Type Library registered.");
            // Unlike the "any" check, one matching view is enough here; a missing path is null and
            // never equals ours.
            var result = typeLibraryPathX86.Equals(GetTypeLibraryPath(RegistryView.Registry32), StringComparison.OrdinalIgnoreCase) ||
                         typeLibraryPathX64.Equals(GetTypeLibraryPath(RegistryView.Registry64), StringComparison.OrdinalIgnoreCase);
            logger.Info($"Type Library is {(result ? "registered" : "not registered")}.");
            return result;
        }

        public static void RegisterLibraryForUser()
        {
            // x86 registration runs first, and an exception there stops the x64 registration.
            RegisterLibrary(typeLibraryPathX86, RegistryView.Registry32, true);
            RegisterLibrary(typeLibraryPathX64, RegistryView.Registry64, true);
        }

        public static void UnRegisterLibraryForUser()
        {
            // Each view is checked on its own, so a library registered at a different path is left
            // untouched.
            if (typeLibraryPathX86.Equals(GetTypeLibraryPath(RegistryView.Registry32), StringComparison.OrdinalIgnoreCase))
            {
                UnregisterLibrary(typeLibraryPathX86, true);
            }
            else
            {
                logger.Info("Skipping x86 type library unregistration as path does not match.");
            }

            if (typeLibraryPathX64.Equals(GetTypeLibraryPath(RegistryView.Registry64), StringComparison.OrdinalIgnoreCase))
            {
                UnregisterLibrary(typeLibraryPathX64, true);
            }
            else
            {
                logger.Info("Skipping x64 type library unregistration as path does not match.");
            }
        }

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT is thrown as an exception instead of being
        /// returned.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void LoadTypeLib([MarshalAs(UnmanagedType.BStr)]string szFile, out ITypeLib pptlib);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void RegisterTypeLib(ITypeLib ptlib, [MarshalAs(UnmanagedType.BStr)]string szFullPath, [MarshalAs(UnmanagedType.BStr)]string szHelpDir);

        [DllImport("Oleaut32.dll" , PreserveSig = false)]
        private static extern void UnRegisterTypeLib(ref Guid libID, short wVerMajor, short wVerMinor, int lcid, System.Runtime.InteropServices.ComTypes.SYSKIND syskind);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void RegisterTypeLibForUser(ITypeLib ptlib, [MarshalAs(UnmanagedType.BStr)]string szFullPath, [MarshalAs(UnmanagedType.BStr)]string szHelpDir);

        [DllImport("Oleaut32.dll" , PreserveSig = false)]
        private static extern void UnRegisterTypeLibForUser(ref Guid libID, short wVerMajor, short wVerMinor, int lcid, System.Runtime.InteropServices.ComTypes.SYSKIND syskind);

        [DllImport("oleaut32.dll")]
        private static extern void OaEnablePerUserTLibRegistration();

        /// <summary>
        /// registryView is used only in the catch block, to check whether the registry already
        /// points at this file.
        /// </summary>
        private static void RegisterLibrary(string typeLibraryPath, RegistryView registryView,bool perUser)
        {
            LoadTypeLib(typeLibraryPath, out ITypeLib typeLib);

            try
            {
                OaEnablePerUserTLibRegistration();
                if (perUser)
                {
                    RegisterTypeLibForUser(typeLib , typeLibraryPath , null);
                }
                else
                {
                    RegisterTypeLib(typeLib, typeLibraryPath, null);
                }
            }
            catch (COMException ex)
            {
                // A TYPEEREGISTRYACCESS error is ignored only when the view already points at
                // exactly this path (case-sensitive comparison); every other failure is rethrown.
                if (ex.HResult != TYPEEREGISTRYACCESS || GetTypeLibraryPath(registryView) != typeLibraryPath)
                {
                    throw;
                }
            }

            // This message is also logged when the registry-access error was ignored.
            logger.Info($"The type library {typeLibraryPath} is registered.");
        }

        /// <summary>
        /// Unregistration works by the library's GUID, version, locale and system kind read from
        /// the file itself, so the file must still exist at typeLibraryPath.
        /// </summary>
        private static void UnregisterLibrary(string typeLibraryPath, bool perUser)
        {
            LoadTypeLib(typeLibraryPath, out ITypeLib typeLib);
            // libPtr belongs to typeLib and must be handed back through ReleaseTLibAttr, which the
            // finally block does even when unregistration throws.
            typeLib.GetLibAttr(out IntPtr libPtr);
            try
            {
                try
                {
                    var libAttributes = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(libPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                    var libraryGuid = libAttributes.guid;
                    var major = libAttributes.wMajorVerNum;
                    var minor = libAttributes.wMinorVerNum;
                    var locale = libAttributes.lcid;
                    var kind = libAttributes.syskind;
                    OaEnablePerUserTLibRegistration();
                    if (perUser)
                    {
                        UnRegisterTypeLibForUser(ref libraryGuid, major, minor, locale, kind);
                    }
                    else
                    {
                        UnRegisterTypeLib(ref libraryGuid, major, minor, locale, kind);
                    }
                    logger.Info($"The type library {typeLibraryPath} is unregistered.");
                }
                catch (COMException ex)
                {
                    // Here a TYPEEREGISTRYACCESS error is ignored without any path check, and the
                    // success message is then not logged.
                    if (ex.HResult != TYPEEREGISTRYACCESS)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                typeLib.ReleaseTLibAttr(libPtr);
            }
        }

        private static string GetTypeLibraryPath(RegistryView registryView)
        {
            // Example: RegistryView.Registry32 gives the template path followed by "\win32"; any
            // other view gives "\win64".
            var typeLibraryRegistryKey = typeLibraryRegistryKeyTemplate + @"\"+ (registryView == RegistryView.Registry32 ? "win32" : "win64");
            using (var hkcrSubTree = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView))
            {
                // A missing key gives a null key and a null path, and callers treat a null path as
                // not registered.
                using (var typeLibraryRegistryValue = hkcrSubTree.OpenSubKey(typeLibraryRegistryKey))
                {
                    var path = typeLibraryRegistryValue?.GetValue(null) as string;
                    logger.Info($@"The type library for integration for {(registryView == RegistryView.Registry32 ? "x86" : "x64")} is {(!string.IsNullOrEmpty(path) ? $@"registered at {path}" : @"not registered")}");
                    return path;
                }
            }
        }

        #region Private fields

        private const int TYPEEREGISTRYACCESS = unchecked((int)0x8002801C);
        private const string TypeLibraryFileName = @"Uc.tlb";
        private static readonly string TypeLibraryX86PathLastFragment = Path.Combine("TypeLibrary", "x86", TypeLibraryFileName);
        private static readonly string TypeLibraryX64PathLastFragment = Path.Combine("TypeLibrary", "x64", TypeLibraryFileName);
        /// <summary>
        /// Both full paths are fixed once at type initialization from the assembly's folder, for
        /// example &lt;folder&gt;\TypeLibrary\x86\Uc.tlb.
        /// </summary>
        private static readonly string typeLibraryPathX86 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), TypeLibraryX86PathLastFragment);
        private static readonly string typeLibraryPathX64 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), TypeLibraryX64PathLastFragment);
        private static readonly string typeLibraryRegistryKeyTemplate = @"TypeLib\{B9AA1F11-F480-4054-A84E-B5D9277E40A8}\1.0\0";
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
