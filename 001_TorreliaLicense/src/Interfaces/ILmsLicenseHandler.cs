/*
 * Declares string deserialization of usage data and deactivation keys, object serialization, and
 * parsing a reset interval into a TimeSpan.
 */
using Torrelia.License.Models;
using Torrelia.License.Models.LMS_DMZ;
using System;

namespace Torrelia.License.Interfaces
{
    internal interface ILmsLicenseHandler
    {
        UsageInformation DeserializeLicenseData(string json);

        DeactivationKeyInfo DeserializeDeactivationKey(string json);

        string Serialize(object obj);

        TimeSpan String2Time(string resetsEvery);
    }
}
