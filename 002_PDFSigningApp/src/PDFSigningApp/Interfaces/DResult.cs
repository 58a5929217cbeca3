namespace PDFSigningApp.Interfaces
{
    /// <summary>
    /// How a dialog was closed.
    /// </summary>
    public enum DResult { OK, CANCEL }
}
