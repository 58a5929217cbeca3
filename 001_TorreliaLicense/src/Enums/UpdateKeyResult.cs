namespace Torrelia.License.Enums
{
    /// <summary>
    /// Result of a counter or property update.
    /// </summary>
    public enum UpdateKeyResult
    {
        Success,
        NotAllowed,
        NotAllowedUnlimitedKey,
        InvalidInput,
        NotExists,
        FailedToUpdate
    }
}
