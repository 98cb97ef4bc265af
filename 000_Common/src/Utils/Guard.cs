namespace Hosting.Internal.Utils
{
    using System;

    /// <summary>
    /// Argument checks shared by all parts; each throws the matching argument exception.
    /// </summary>
    public static class Guard
    {
        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void Positive(int value, string name, string message)
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(name, value, message);
            }
        }
    }
}
