/*
 * Declares one operation that takes an optional object, null when omitted, and returns an object.
 */
namespace Torrelia.License.SDK.Interfaces
{
    internal interface ITimerOpertaion
    {
        object Opertaion(object obj = null);
    }
}
