/*
 * Produces a signed copy of a PDF whose CMS signature is computed outside iText. SignPDF opens the
 * bytes in append mode, sets up the appearance and a signature dictionary, and reserves room for
 * the signature. It then hashes the remaining byte ranges, gets the CMS bytes from
 * TorreliaCmsSigner and writes them into the reserved room. A failure in the CMS step is logged
 * and returned as null.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using log4net;
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace RealEstatePOS.Classes
{
    class PdfSigner
    {
        private static readonly ILog log = LogManager.GetLogger("PdfSigner");

        /// <summary>
        /// Signs the PDF through a deferred (external) signature: prepares the signature field,
        /// hashes the byte ranges with SHA-256, gets a CMS signature from TorreliaCmsSigner and embeds
        /// it. Returns null when signing fails. The first of fieldNames is the field signed; one
        /// signature covers all of them. Without field names the signature is invisible.
        /// </summary>
        public static byte[] SignPDF(byte[] pdf, string[] fieldNames, byte[] img, X509Certificate2 signingCertificate, bool includeDescription = false)
        {
            string fieldName = fieldNames.Length > 0 ? fieldNames[0] : null;
            log.Debug($"Signing certificate: {signingCertificate.Subject}");
            using (MemoryStream os = new MemoryStream())
            {
                RandomAccessFileOrArray filereader = new RandomAccessFileOrArray(pdf);
                // Creating the reader and the stamper
                PdfReader reader = new PdfReader(filereader, null);

                log.Debug("Creating signature field");
                // The final true opens the stamper in append mode, so the signature is added as an
                // incremental update and earlier revisions and their signatures are kept byte for
                // byte. '\0' keeps the existing PDF version.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, os, '\0', null, true);
                stamper.AcroFields.GenerateAppearances = true;
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                // The default appearance is empty 1-point text, so only the image shows, if there
                // is one, unless includeDescription replaces the text.
                appearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.NORMAL, 1, 1);
                appearance.Layer2Text = "";
                appearance.SignDate = DateTime.Now;
                appearance.Reason = "";
                appearance.Location = "";
                appearance.Contact = "";
                appearance.Acro6Layers = true;
                string signerName = signingCertificate.GetNameInfo(X509NameType.SimpleName, false);
                if (includeDescription)
                {
                    appearance.Layer2Text = signerName + "\r\n" + string.Format("{0:yyyy.MM.dd HH:mm:ss zzz}", DateTime.Now);
                    appearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 6, iTextSharp.text.Font.NORMAL, new BaseColor(0, 0, 0));
                    appearance.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
                    appearance.Render = iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description;
                }
                // The signature is bound to the named field as a visible signature only when there
                // is something to show: an image or the description.
                if (img != null | includeDescription)
                {
                    log.Debug($"Setting signature on existing field: {fieldName}");
                    appearance.SetVisibleSignature(fieldName);
                }
                #region signature image
                if (img != null)
                {
                    log.Debug("The image is not empty");
                    var image = iTextSharp.text.Image.GetInstance(img);
                    appearance.Image = image;
                    // A negative ImageScale fits the image to the field while keeping its
                    // proportions.
                    appearance.ImageScale = -1;
                }
                #endregion
                // WincerSigned with no keys marks the signature as made outside iText. The crypto
                // dictionary set below names the filter and the CAdES detached subfilter.
                appearance.SetCrypto(null
                , null
                , null
                , PdfSignatureAppearance.WincerSigned);
                log.Debug("Adding signature dictionaory");
                PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, new PdfName("ETSI.CAdES.detached"))
                {
                    Date = new PdfDate(appearance.SignDate),
                    Name = signerName
                };
                if (appearance.Reason != null)
                    dic.Reason = appearance.Reason;
                if (appearance.Location != null)
                    dic.Location = appearance.Location;
                if (appearance.Contact != null)
                    dic.Contact = appearance.Contact;
                appearance.CryptoDictionary = dic;
                HashAlgorithm sha256alg = SHA256.Create();
                // Reserves 15000 bytes for the CMS signature. The placeholder is written in hex,
                // at two characters per byte plus two angle brackets, giving 30002 characters.
                int estimatedSize = 15000;
                var exc = new System.util.NullValueDictionary<PdfName, int>
                {
                    [PdfName.Contents] = estimatedSize * 2 + 2
                };
                //Pre close the document
                if (fieldNames.Length != 0)
                {
                    // PreClose writes the document with the placeholder left open. RangeStream
                    // then yields every byte outside the placeholder, and those bytes are what
                    // gets hashed.
                    appearance.PreClose(exc, fieldNames);
                }
                else
                {
                    appearance.PreClose(exc);
                }
                //Create an input stream from the PreClose stream
                Stream s = appearance.RangeStream;
                //Hash the contents of the PreClose stream
                byte[] hash = sha256alg.ComputeHash(s);

                byte[] pkcs7 = null;

                // сгенерируем подпись
                // создадим структуру от отсоединенной подписи поставщика
                // содержит в себе хеш документа
                log.Debug("Generating pkcs7");
                try
                {
                    // Only the hash goes to the signer, and the CMS result it returns must fit in
                    // the 15000 reserved bytes.
                    pkcs7 = TorreliaCmsSigner.SignHash(hash, signingCertificate);

                    if (pkcs7 == null)
                    {
                        log.Error("Siganture failed");
                        return null;
                    }
                    log.Debug($"Signature successfull, sig size: {pkcs7.Length}");
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    return null;
                }
                //Place the signature in the PDF generate above

                byte[] paddedSig = new byte[estimatedSize];
                PdfDictionary dic2 = new PdfDictionary();
                // The CMS bytes are copied to the start of the reserved array and the rest stays
                // zero, so the Contents string fills the placeholder exactly. A signature longer
                // than 15000 bytes makes Array.Copy throw.
                Array.Copy(pkcs7, 0, paddedSig, 0, pkcs7.Length);
                dic2.Put(PdfName.Contents, new PdfString(paddedSig).SetHexWriting(true));
                //Close the stamper, reader, and file streams
                stamper.Writer.CloseStream = false;
                // CloseStream false leaves os open for the using block. Closing the appearance
                // writes the signature into the placeholder and finishes the output that ToArray
                // returns.
                appearance.Close(dic2);
                return os.ToArray();
            }
        }

    }

}
