/*
 * Managed declaration of the standard COM IClassFactory interface, bound by its well-known IID so
 * native class factories can be called through it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NLog;

namespace OfficeIntegrationServer.Uc.Factory
{
    [ComImport, 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
    Guid("00000001-0000-0000-C000-000000000046"), 
    ComVisible(false)]
    interface IClassFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as the int instead of turning failures into exceptions,
        /// so callers must check it themselves.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int LockServer(bool fLock);
    }
}
