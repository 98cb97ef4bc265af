/*
 * Exception with a fixed message saying the specified platform is not supported.
 */
namespace Configure.Exception
{
    using System;

    internal class UnsupportedPlatformException : Exception
    {
        public UnsupportedPlatformException()
            : base("The specified platform is not supported.")
        {
        }
    }
}
