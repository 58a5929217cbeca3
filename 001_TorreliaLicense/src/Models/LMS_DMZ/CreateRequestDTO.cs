/*
 * Request carrying a product id and a string of details, usable wherever an IRequest is expected.
 */
namespace Torrelia.License.Models.LMS_DMZ
{
    using Torrelia.License.Interfaces;

    internal class CreateRequestDTO : IRequest
    {
        public string EncryptDetails { get; set; }
        public string ProductId { get; set; }       
    }
}
