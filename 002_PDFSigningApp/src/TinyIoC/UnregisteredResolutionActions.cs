/*
 * Choices for unregistered types, valued 0 to 2; AttemptResolve is the default.
 */
namespace TinyIoC
{
    internal enum UnregisteredResolutionActions
    {
        AttemptResolve,
        Fail,
        GenericsOnly
    }
}
