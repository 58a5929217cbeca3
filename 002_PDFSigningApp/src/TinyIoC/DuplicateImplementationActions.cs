/*
 * Choices for a repeated registration; RegisterSingle is 0, the default.
 */
namespace TinyIoC
{
    internal enum DuplicateImplementationActions
    {
        RegisterSingle,
        RegisterMultiple,
        Fail
    }
}
