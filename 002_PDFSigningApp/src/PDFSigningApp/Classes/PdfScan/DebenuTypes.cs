using System.Collections.Generic;

namespace PDFSigningApp.Classes.PdfScan
{
  /// <summary>
  /// A form field as PdfServicesDebenu reads it; RelLeft/RelTop/RelWidth/RelHeight are fractions
  /// of the page, top-left origin.
  /// </summary>
  public class DebenuFormFieldData
  {
    public int FieldType { get; set; }
    public int Page { get; set; }
    public int TabIndex { get; set; }
    public bool IsRequired { get; set; }
    public bool IsReadonly { get; set; }
    public bool IsChecked { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Caption { get; set; }
    public string Text { get; set; }
    public string Subname { get; set; }
    public double RelLeft { get; set; }
    public double RelTop { get; set; }
    public double RelWidth { get; set; }
    public double RelHeight { get; set; }
  }

  /// <summary>
  /// A checkbox field with its boxes (the kids, or the field itself).
  /// </summary>
  public class DebenuCheckBoxGroup
  {
    public string Name { get; set; }
    public List<DebenuFormFieldData> Fields { get; set; } = new List<DebenuFormFieldData>();
  }

  /// <summary>
  /// An image found inside a signature field; ImageBytes is null for a field with no image.
  /// </summary>
  public class DebenuImageData
  {
    public byte[] ImageBytes { get; set; }
    public int ImageFormat { get; set; }
    public string SignatureName { get; set; }
  }

  interface IPdfServiceMerge
  {
    byte[] MergeDocuments(List<byte[]> documents);
  }

  /// <summary>
  /// The library's form field types, as GetFormFieldType returns them.
  /// </summary>
  enum FormFieldType { FORM_FIELD_TYPE_TEXT = 1, FORM_FIELD_TYPE_PUSHBUTTON = 2, FORM_FIELD_TYPE_CHECKBOX = 3, FORM_FIELD_TYPE_RADIOBUTTON = 4, FORM_FIELD_TYPE_CHOICE = 5, FORM_FIELD_TYPE_SIGNATURE = 6, FORM_FIELD_TYPE_PARENT = 7 };

  /// <summary>
  /// Order modes of GetFormFieldTabOrderEx.
  /// </summary>
  enum ObjectOrderFields { FORM_FIELD_TAB = 0 };

  /// <summary>
  /// GetFormFieldReadOnly's answer for a read-only field.
  /// </summary>
  enum ObjectAttributes { FORM_FIELD_READONLY = 1 };

  /// <summary>
  /// Dimensions of GetPageBox.
  /// </summary>
  enum DebenuPageBox { kPageBox_Left = 0, kPageBox_Top = 1, kPageBox_Width = 2, kPageBox_Height = 3 };

  /// <summary>
  /// Where GetPageImageList looks for images.
  /// </summary>
  enum DebenuImageLocationTypes { kFromPageContent = 0 };

  /// <summary>
  /// Properties of an image list item.
  /// </summary>
  enum ImageListItemProperties { kType = 1, kResource = 2, kLeft = 3, kTop = 4, kRight = 5, kBottom = 6 };
}
