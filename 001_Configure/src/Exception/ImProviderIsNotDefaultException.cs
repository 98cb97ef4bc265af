/*
 * Exception whose message names both the expected default IM provider and the one that is current
 * now.
 */
namespace Configure.Exception
{
    using System;

    internal class ImProviderIsNotDefaultException : Exception
    {
        public ImProviderIsNotDefaultException(string expectedProvider, string currentProvider)
            : base($"Default Im provider was changed form {expectedProvider} to {currentProvider}.")
        {
        }
    }
}
