namespace PDFSigningApp
{
  /// <summary>
  /// Image formats, cast to int for the PDF library.
  /// </summary>
  public enum ImageFormat { IFF_UNKNOWN = 0, IFF_JPEG = 1, IFF_BMP = 2, IFF_TIFF = 3, IFF_PNG = 4 }

  /// <summary>
  /// The hash of a PDF signature.
  /// </summary>
  public enum DigestAlgorithm { SHA1, SHA256, SHA384, SHA512 }

  /// <summary>
  /// Where the client screen is shown: local windows, the tablet, or both.
  /// </summary>
  public enum ClientModeEnum { Local, Tablet, Mixed }

  /// <summary>
  /// Preset zoom levels of the viewer.
  /// </summary>
  public enum ZoomLevel { FitWidth, FitPage, ZoomIn, ZoomOut }
}
