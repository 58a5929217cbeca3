/*
 * Represents one signer for data binding. The toolkit's source generator turns the attributed
 * fields into FullName, IdNumber, ImageSource, TotalSignatures and UnsignedSignatures properties
 * that raise change notices, and the NotifyPropertyChangedFor attributes also raise notices for
 * IsError and SignaturesLeft.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PDFSigningApp.Classes;
using RealEstatePOS.Classes;
using System.Globalization;
using System.Windows.Media.Imaging;
using RealEstatePOS.Classes.Constants;

namespace RealEstatePOS.Models
{
    public partial class SignerInfo : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsError))]
        public string _FullName;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsError))]
        public string _IdNumber;
        public string IdentityType { get; set; }
        public byte[] Certificate { get; set; }
        public bool SignaturesLeft { get { return UnsignedSignatures > 0; } }
        /// <summary>
        /// True when the ID number fails IDValidationRule or the name is null or empty.
        /// </summary>
        public bool IsError
        {
            get { return (!IDValidationRule.Instance.Validate(IdNumber, CultureInfo.InvariantCulture).IsValid) || string.IsNullOrEmpty(FullName); }
        }
        public string AuthType { get; set; } = "תעודת זהות";
        private SignerType _SignerType;
        public SignerType SignerType
        {
            get => _SignerType;
            // Maps BUYER and SELLER to their bracketed titles and any other type to an empty
            // title; a title set directly is overwritten by the next SignerType assignment.
            set
            {
                _SignerType = value;
                SignerTypeTitle = value switch
                {
                    SignerType.BUYER => "[קונה]",
                    SignerType.SELLER => "[מוכר]",
                    _ => "",
                };
            }
        }
        public string SignerTypeTitle { get; set; }
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ImageExists))]
        public BitmapSource _ImageSource;

        public byte[] Image { get; set; }
        /// <summary>
        /// Tests only whether the byte array is non-null, so even an empty array counts as an
        /// image.
        /// </summary>
        public bool ImageExists { get => Image != null; }

        [ObservableProperty]
        private int _TotalSignatures = 0;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SignaturesLeft))]
        private int _UnsignedSignatures = 0;
        public bool AllowAddSignature { get; set; } = true;
        /// <summary>
        /// Joins name and ID with one space, e.g. FullName "A" and IdNumber "123" give "A 123".
        /// </summary>
        public override string ToString()
        {
            return $"{FullName} {IdNumber}";
        }
    }
}
