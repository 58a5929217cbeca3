/*
 * Choices when a named lookup fails; AttemptUnnamedResolution is 0, the default.
 */
namespace TinyIoC
{
    internal enum NamedResolutionFailureActions
    {
        AttemptUnnamedResolution,
        Fail
    }
}
