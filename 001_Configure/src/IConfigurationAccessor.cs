/*
 * Declares one generic accessor that takes a default configuration of a type with a parameterless
 * constructor.
 */
namespace Configure
{
    public interface IConfigurationAccessor
    {
        T GetOrSet<T>(T defaultConfiguration) where T : new();
    }
}
