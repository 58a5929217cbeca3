/*
 * Adds lawyer-identification sections to a PDF, then fills and signs them. AddParts appends A4
 * pages holding blank sections, each made of form fields and a lawyer signature field, and every
 * field name ends with the section index. For a sale agreement, UpdateParts later writes the
 * current date, the lawyer's details and each signed participant's details into the next empty
 * sections. GetUnsignedFields lists the lawyer signature fields of filled sections that carry no
 * signature yet. SignLawyer chains these steps and passes that list to PdfSigner.SignPDF, so the
 * methods depend on one shared field naming scheme and on the participant list held by
 * IAppStateService.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using RealEstatePOS.IOC;
using PDFSigningApp;
using RealEstatePOS.ViewModels.ParticipantsDialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RealEstatePOS.Classes.Constants;

namespace RealEstatePOS.Classes
{
    class PdfIdentificationParts
    {
        #region PDF Part addition
        /// <summary>
        /// Draws the section for index i on page newPage, starting vOffset points below the page
        /// top. Labels are right-to-left ColumnText drawn into content, and fields are annotations
        /// added through stamper with the suffix _i, so that UpdateParts and GetUnsignedFields can
        /// find them by name. A section has six rows 30 points apart, and the last row holds a
        /// 60-point-tall signature field, so a section spans 210 points from its start.
        /// </summary>
        public static void AddIdentificationForm(PdfStamper stamper, PdfContentByte content, Font font, float vOffset, float pageHeight, int newPage, int i)
        {
            // currentX is measured leftward from the page's right edge. Each element spans x from
            // A4.Width - currentX - width to A4.Width - currentX, and currentX then grows by that
            // element's advance plus fieldsMargin, so a row is laid out right to left. To move one
            // element, change its width and its advance together.
            float fieldsMargin = 5;
            float currentX = 15;
            ColumnText column = new ColumnText(content);
            // Example on A4, which is 595 points wide: this label spans x 470 to 580, and its box
            // runs from the row top down 35 points.
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 110, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("הריני מאשר כי ביום", font));
            column.Go();
            currentX += 110 + fieldsMargin;

            // Fields sit 7 to 22 points below the row top and are 15 points tall. With currentX
            // now 130, the day field spans x 435 to 465.
            TextField field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 30, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_day_{i}");
            PdfFormField formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 38, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("בחודש", font));
            column.Go();
            currentX += 35 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 30, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_month_{i}");
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 25 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 25, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("שנת", font));
            column.Go();
            currentX += 25 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 30, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_year_{i}");
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 25 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 30, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("בשעה", font));
            column.Go();
            currentX += 30 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 30, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_time_{i}");
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 20 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 83, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("הופיע בפני עו\"ד", font));
            column.Go();
            currentX += 80 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 150, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_lawyername_{i}");
            field.Alignment = Element.ALIGN_RIGHT;
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            // Start the next row: reset currentX to the right margin and move down 30 points.
            // vOffset is a copy of the argument, so this does not change the caller's offset;
            // AddParts advances its own.
            currentX = 30;
            vOffset += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 20, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("מ.ר", font));
            column.Go();
            currentX += 20 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 50, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_license_{i}");
            field.Alignment = Element.ALIGN_CENTER;
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 50 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 50, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("מהכתובת", font));
            column.Go();
            currentX += 50 + fieldsMargin;
            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 150, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_address_{i}");
            field.Alignment = Element.ALIGN_RIGHT;
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 150 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 35, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("מר/גב'", font));
            column.Go();
            currentX += 35 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 80, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_name_{i}");
            field.Alignment = Element.ALIGN_CENTER;
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX = 25;
            vOffset += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 50, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("הנושא/ת", font));
            column.Go();
            currentX += 50 + fieldsMargin;

            // The identification type is written into two fields, authtype1 here and authtype2
            // further on, and UpdateParts fills both with the same value.
            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 50, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_authtype1_{i}");
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 50 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 80, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_idnumber_{i}");
            field.Alignment = Element.ALIGN_CENTER;
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 80 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 130, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("אשר זוהה על ידי באמצעות", font));
            column.Go();
            currentX += 130 + fieldsMargin;

            field = new TextField(stamper.Writer, new Rectangle(PageSize.A4.Width - currentX - 50, pageHeight - vOffset - 7, PageSize.A4.Width - currentX, pageHeight - vOffset - 22), $"txt_val_authtype2_{i}");
            formField = field.GetTextField();
            stamper.AddAnnotation(formField, newPage);
            currentX += 10 + fieldsMargin;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 200, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("כהגדרתה בחוק מרשם האוכלוסין,", font));
            column.Go();

            // Two rows of static text follow with no fields. The first is 545 points wide, close
            // to the full page width.
            currentX = 24;
            vOffset += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 545, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("תשכ\"ה 1965 כי חתמ\\ה על ההסכם בפני ובנוכחותי המלאה באמצעות התקן אלקטרוני וכי ההסכם אומת על ידי בסמוך", font));
            column.Go();


            currentX = 29;
            vOffset += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 58, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("לחתימתו\\ה.", font));
            column.Go();

            currentX = 25;
            vOffset += 30;

            column = new ColumnText(content);
            column.SetSimpleColumn(PageSize.A4.Width - currentX - 70, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 35);
            column.RunDirection = PdfWriter.RUN_DIRECTION_RTL;
            column.AddElement(new Paragraph("חתימת עוה\"ד", font));
            column.Go();
            currentX += 70 + fieldsMargin;

            // The lawyer signature field lawyer_val_i, 100 wide and 60 tall, is the field that
            // GetUnsignedFields checks and SignLawyer signs.
            PdfFormField signature = stamper.AddSignature($"lawyer_val_{i}", newPage, PageSize.A4.Width - currentX - 100, pageHeight - vOffset, PageSize.A4.Width - currentX, pageHeight - vOffset - 60);
        }

        /// <summary>
        /// Returns the reader's document with partNum blank sections appended on new pages after
        /// its last page, three per page. The stamper writes into a memory stream, and closing it
        /// completes the output that ToArray returns. With partNum 0 no page is added and the
        /// document is only rewritten.
        /// </summary>
        public static byte[] AddParts(PdfReader reader, int partNum)
        {
            MemoryStream ms = new MemoryStream();
            PdfStamper stamper = new PdfStamper(reader, ms);
            Rectangle pageSize = new Rectangle(PageSize.A4.Width, PageSize.A4.Height);
            // The font file is the setting identification.font (Arial by default); it is embedded
            // with IDENTITY_H, which the Hebrew labels need to render.
            BaseFont bf = BaseFont.CreateFont(System.Configuration.ConfigurationManager.AppSettings["identification.font"] ?? @"C:\Windows\Fonts\arial.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

            Font font = new Font(bf, 12f);
            float vOffset = 20;
            // newPage starts at the last existing page, so the first insert lands right after it.
            int newPage = reader.NumberOfPages;
            PdfContentByte content = null;

            for (int i = 0; i < partNum; i++)
            {

                // Every third section opens a new page, and content and vOffset are reset for that
                // page. For partNum 4, sections 0 to 2 go on page N+1 and section 3 on page N+2,
                // where N is the original page count.
                if (i % 3 == 0)
                {
                    newPage++;
                    stamper.InsertPage(newPage, pageSize);
                    content = stamper.GetOverContent(newPage);
                    vOffset = 20;
                }
                AddIdentificationForm(stamper, content, font, vOffset, PageSize.A4.Height, newPage, i);
                // Sections are 250 points apart, which fits the 210-point section height. Starts
                // at 20, 270 and 520 put the bottom of the third section at 730, within the
                // 842-point A4 height.
                vOffset += 250;                
            }

            stamper.Close();
            return ms.ToArray();
        }
        #endregion

        /// <summary>
        /// Fills the next empty sections of a sale agreement, one for each signed non-lawyer
        /// participant not yet recorded, and returns the new bytes. It returns document unchanged
        /// for another file type, a document without a form, no non-lawyer participants, nothing to
        /// add, or SSetTextFieldValues reporting false. totalParticipants bounds how many sections
        /// are read.
        /// </summary>
        public static byte[] UpdateParts(byte[] document, LawyerInfo lawyerInfo, string fileType, int totalParticipants)
        {
            var appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
            // Only non-lawyer participants get a section.
            var participants = appStateService.CurrentParticipants.Participants.Where(p => p.SignerType != SignerType.LAWYER);
            // Only the sale-agreement file type has identification sections; GetUnsignedFields
            // makes the same check.
            if (fileType == "הסכם מכר")
            {
                PdfReader reader = new PdfReader(document);
                if (reader.AcroForm == null) return document;
                if (!participants.Any()) return document;
                // Get all sig names
                var sigNames = reader.AcroFields.GetSignatureNames().OfType<string>().ToList();
                // Get all identification values
                var idNumbers = new List<string>();
                int i = 0;
                // i ends at the count of leading filled sections, because the loop stops at the
                // first empty ID field, and new entries continue from that index. Example:
                // totalParticipants 3 with only section 0 filled gives i = 1, so the next
                // participant goes into section 1.
                for (; i < totalParticipants; i++)
                {
                    var idNumber = reader.AcroFields.GetField($"txt_val_idnumber_{i}");
                    if (string.IsNullOrEmpty(idNumber)) break;
                    idNumbers.Add(idNumber);
                }

                // Filter signature never used
                participants = participants.Where(signer => sigNames.Any(name => name.Contains(signer.IdNumber) && reader.AcroFields.GetSignatureDictionary(name) != null));
                var fields = new List<string>();
                var values = new List<string>();
                // participants is a deferred query and is evaluated here. It keeps a signer only
                // when some signature field name contains that signer's ID and that field has a
                // signature dictionary. Ordering by ID number makes the section each new signer
                // gets independent of the order of the participant list.
                foreach (var participant in participants.OrderBy(d => d.IdNumber))
                {
                    // A signer whose ID already sits in a filled section keeps that section and is
                    // not written again, so repeated calls do not duplicate entries.
                    if (idNumbers.Any(f => f == participant.IdNumber))
                        continue;
                    fields.Add($"txt_val_day_{i}");
                    values.Add($"{DateTime.Now.Day}");
                    fields.Add($"txt_val_month_{i}");
                    values.Add($"{DateTime.Now.Month}");
                    fields.Add($"txt_val_year_{i}");
                    values.Add($"{DateTime.Now.Year}");
                    fields.Add($"txt_val_time_{i}");
                    // Day, month and year are written without padding; the time uses 24-hour
                    // HH:mm.
                    values.Add($"{DateTime.Now:HH:mm}");
                    fields.Add($"txt_val_lawyername_{i}");
                    values.Add($"{lawyerInfo.FirstName} {lawyerInfo.LastName}".Trim());
                    fields.Add($"txt_val_license_{i}");
                    values.Add(lawyerInfo.LicenseNumber);
                    fields.Add($"txt_val_address_{i}");
                    values.Add(lawyerInfo.Address);
                    fields.Add($"txt_val_name_{i}");
                    values.Add($"{participant.FullName ?? ""}");
                    fields.Add($"txt_val_idnumber_{i}");
                    values.Add(participant.IdNumber);
                    fields.Add($"txt_val_authtype1_{i}");
                    values.Add(participant.AuthType);
                    fields.Add($"txt_val_authtype2_{i}");
                    values.Add(participant.AuthType);

                    // Each written participant takes the next section index, so sections fill
                    // consecutively without gaps.
                    i++;
                }

                if (!fields.Any())
                    return document;
                // All fields are written in one call. If it reports failure, control falls through
                // and the unchanged document is returned.
                if (WFController.SSetTextFieldValues(document, fields.ToArray(), values.ToArray(), out byte[] newDocument))
                    return newDocument;
            }

            return document;
        }

        /// <summary>
        /// The lawyer's press: the sections get the lawyer's and the signers' details, then the
        /// lawyer's fields of the filled sections are signed with the certificate.
        /// </summary>
        public static byte[] SignLawyer(byte[] document, LawyerInfo lawyerInfo, string fileType, int totalParticipants, byte[] stamp, X509Certificate2 lawyerCert)
        {
            // This first call is made only for its effect on totalParticipants. When the value is
            // 0 and the document qualifies, it becomes the number of sections in the document, so
            // UpdateParts reads all of them.
            GetUnsignedFields(document, fileType, ref totalParticipants);
            document = UpdateParts(document, lawyerInfo, fileType, totalParticipants);
            // The list is built again after filling, so sections that just received a signer are
            // included.
            var fields = GetUnsignedFields(document, fileType, ref totalParticipants);
            // Nothing is signed when no lawyer field is open. Otherwise the result is whatever
            // SignPDF returns, which is null when signing fails.
            return fields.Length > 0 ? PdfSigner.SignPDF(document, fields, stamp, lawyerCert) : document;
        }

        /// <summary>
        /// Returns the names lawyer_val_i of filled sections whose lawyer signature holds no
        /// signature contents. Sections are scanned from 0, stopping at the first with an empty ID
        /// field. Example: with sections 0 and 1 filled and only section 0 signed, the result is
        /// lawyer_val_1. It returns an empty array for other file types, documents without a form,
        /// or when there is no non-lawyer participant.
        /// </summary>
        public static string[] GetUnsignedFields(byte[] document, string fileType, ref int totalParticipants)
        {
            var appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
            if (fileType != "הסכם מכר")
            {
                return new string[0];
            }
            PdfReader reader = new PdfReader(document);
            if (reader.AcroForm == null) return new string[0];
            if (!appStateService.CurrentParticipants.Participants.Where(p => p.SignerType != SignerType.LAWYER).Any()) return new string[0];

            var names = new List<string>();
            // A count of 0 means unknown. Sections are then counted by probing txt_val_idnumber_0,
            // _1 and so on until a field is missing, and the count is passed back through the ref
            // parameter. A nonzero count is used as given.
            if (totalParticipants == 0)
            {
                while (true)
                {
                    if (reader.AcroForm.GetField($"txt_val_idnumber_{totalParticipants}") == null) break;
                    totalParticipants++;
                }
            }
            for (int i = 0; i < totalParticipants; i++)
            {
                var idNumber = reader.AcroFields.GetField($"txt_val_idnumber_{i}");
                if (string.IsNullOrEmpty(idNumber)) break;
                var sigDict = reader.AcroFields.GetSignatureDictionary($"lawyer_val_{i}");
                // A field counts as unsigned when it has no signature dictionary, or has one
                // without the Contents entry that holds the signature bytes.
                if (sigDict == null || sigDict.Get(PdfName.Contents) == null)
                    names.Add($"lawyer_val_{i}");
            }

            return names.ToArray();
        }
    }
}
