namespace Microsoft.Office
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ole32's class table: a local server offers its class objects to COM clients through it.
    /// </summary>
    internal static class Native
    {
        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
            CLSCTX dwClsContext,
            REGCLS flags,
            out uint lpdwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);

        [Flags]
        public enum CLSCTX : uint
        {
            LOCAL_SERVER = 0x4,
        }

        [Flags]
        public enum REGCLS : uint
        {
            MULTIPLEUSE = 1,
        }
    }
}
