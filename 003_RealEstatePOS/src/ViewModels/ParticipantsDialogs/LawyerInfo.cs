/*
 * Plain data holder for a lawyer's name, license number, address and ID, with no behavior.
 */
namespace RealEstatePOS.ViewModels.ParticipantsDialogs;

public class LawyerInfo
{
    public int Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? LicenseNumber { get; set; }
    public string? Address { get; set; }
}
