namespace Torrelia.License.SDK.Models.OnlineLicense
{
    /// <summary>
    /// What the periodic licence check needs: where the licence is stored and which server to ask.
    /// </summary>
    internal class CheckValidationLicenseModel
    {
        public string DbPath { get; set; }
        public string DMZBaseUrl { get; set; }
        public string ProductID { get; set; }
    }
}
