/*
 * Declares reading, replacing, adding and updating the stored lawyers, and finding one by license
 * number, which lawyer signing uses to fill in the address.
 */
using RealEstatePOS.ViewModels.ParticipantsDialogs;

namespace RealEstatePOS.IOC
{
    /// <summary>
    /// The lawyers database.
    /// </summary>
    public interface IDbService
    {
        LawyerInfo[] GetLawyers();
        void SaveLawyers(LawyerInfo[] lawyers);
        LawyerInfo GetLawyerByLicenseNumber(string licenseNumber);
        void AddLawyer(LawyerInfo lawyerInfo);
        void UpdateLawyer(LawyerInfo lawyerInfo);
    }
}
