/*
 * Offers three PDF operations as static pass-through calls to a single Pdf2Img instance that is
 * created when the class is first used. Arguments go to the service unchanged and its results come
 * back unchanged, so behaviour on empty or invalid PDFs is the service's.
 */
using System;
using System.Collections.Generic;
using PDFSigningApp.Classes;
using PDFSigningApp.Classes.PdfScan;

namespace PDFSigningApp
{
  /// <summary>
  /// Static PDF helpers for hosts that have no Controller, over the same IPdf2Img service.
  /// </summary>
  public static class WFController
  {
    private static readonly IPdf2Img pdf2ImgService = new Pdf2Img();

    public static List<string> SGetSignatureFieldNames(byte[] pdf, bool unsigned) => pdf2ImgService.GetSignatureFieldNames(pdf, unsigned);

    public static byte[] SSetPDFSignaturesFromPlaceholders(byte[] pdf, string[] customKeywords, string[] customPrefixes, string[] customSuffixes, Func<List<FieldPositionBase>, List<FieldPositionBase>> newPositionsCallback)
      => pdf2ImgService.SetPDFFieldsFromPlaceholders(pdf, customKeywords, customPrefixes, customSuffixes, newPositionsCallback);

    public static bool SSetTextFieldValues(byte[] pdf, string[] fields, string[] values, out byte[] resPdf) => pdf2ImgService.SetTextFieldValues(pdf, fields, values, out resPdf);
  }
}
