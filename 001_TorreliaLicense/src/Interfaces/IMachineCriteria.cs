/*
 * One machine criterion that reports its value as a string through Get.
 */
using Torrelia.License.SDK.Interfaces;

namespace Torrelia.License.Interfaces
{
    internal interface IMachineCriteria : IReflection
    {
        string Get();
    }
}
