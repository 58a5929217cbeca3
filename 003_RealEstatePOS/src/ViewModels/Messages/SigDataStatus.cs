namespace RealEstatePOS.ViewModels.Messages
{
    /// <summary>
    /// What happened to a signature field (SignatureFieldEventMsg), as the Controller reports it.
    /// </summary>
    public enum SigDataStatus
    {
        Signed,
        Added,
        AddCanceled,
        Deleted,
        Cleared
    }
}
