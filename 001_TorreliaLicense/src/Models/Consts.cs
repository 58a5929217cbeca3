/*
 * Provides string keys as static properties. The first seven properties are get-only. The
 * user-info keys (id, company, email, name, phone) have internal setters, so code in this assembly
 * can change them at run time, and every later read sees the new value.
 */
namespace Torrelia.License.Models
{
    internal static class Consts
    {
        public static string LicenseProperties { get; } = "LicenseProperties";
        public static string LicenseTimes { get; } = "LicenseTimes";
        public static string LicenseSettings { get; } = "LicenseSettings";
        public static string UserMachineLicense { get; } = "UserMachineLicense";
        public static string CreationTime { get; } = "CreationTime";
        public static string ExpirationTime { get; } = "ExpirationTime";
        public static string UserInfo { get; } = "UserInfo";

        //UserInfo
        public static string Id { get; internal set; } = "id";
        public static string Company { get; internal set; } = "company";
        public static string Email { get; internal set; } = "email";
        public static string Name { get; internal set; } = "name";
        public static string Phone { get; internal set; } = "phone";
    }
}
