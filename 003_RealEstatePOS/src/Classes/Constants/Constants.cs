/*
 * Shared constants: Hebrew identification-type labels, the roles a signer can take, and the
 * application's working modes.
 */
namespace RealEstatePOS.Classes.Constants
{
    public static class AuthTypes
    {
        public const string ID_NUMBER = "תעודת זהות";
        public const string OTHER = "אחר";
    }

    public enum SignerType
    {
        BUYER,
        SELLER,
        LAWYER,
        UNKNOWN
    }

    public enum WorkingMode
    {
        MultiTablet,
        MultiDocument,
        SingleTablet
    }
}
